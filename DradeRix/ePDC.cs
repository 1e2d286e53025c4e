namespace DradeRix
{
    /// <summary>
    /// Nine PDC identifiers, valued 0 to 8 in declaration order.
    /// </summary>
    public enum ePDC
    {
        PDC_FLS, PDC_FLC,
        PDC_FLR, PDC_FRC, PDC_FRS, PDC_RLS, PDC_RLC, PDC_RRC, PDC_RRS
    }
}
