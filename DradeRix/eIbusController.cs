namespace DradeRix
{
    /// <summary>
    /// Bus controller identifiers, valued from 0 in declaration order.
    /// </summary>
    public enum eIbusController
    {
        CdChanger, RAD, LCM, DIS, GEN, IKE, MID,
         TEL, ANZV, LOC, BMBT, SES, GPS, LSZ
    }
}
