/*
 * Log levels valued 0 to 6, from eERROR through eDEBUG1.
 */
using System;

namespace DradeRix.Enum
{
    public enum eLogLvl
    {
        eERROR, eWARNING, eINFO0, eINFO1, eINFO2, eDEBUG, eDEBUG1
    }
}
