/*
 * Holds two shared static values: the configuration file path and a fixed number.
 */
namespace DradeRix.CommonStrings
{
    public static class Texts
    {
        public static readonly string ConfigFilePath = "/home/GarravanInterface/Config/helgeinterface.xml";
        public static readonly int StartUpDate = 1989;
    }
}
