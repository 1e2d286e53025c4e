/*
 * Exposes one fixed, absolute path to an XML configuration file.
 */
using System;

namespace DradeRix.CommonStrings
{
    public static class cStrings
    {
        /// <summary>
        /// Readonly rather than const, so it cannot be reassigned.
        /// </summary>
        public static readonly String ConfigFilePath = @"/home/GarravanInterface/Config/helgeinterface.xml";
    }
}
