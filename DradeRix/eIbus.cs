/*
 * Enumerates device identifiers. The values are implicit, so CdChanger is 0 and LSZ is 13.
 */
namespace DradeRix
{
    public enum eIbus
    {
        CdChanger,
        RAD,
        LCM,
        DIS,
        GEN,
        IKE,
        MID,
        TEL,
        ANZV,
        LOC,
        BMBT,
        SES,
        GPS,
        LSZ
    }
}
