/*
 * Car model identifiers, valued from 0 in declaration order, with e39 as 0.
 */
namespace DradeRix.Enum
{
    public enum eCarModel
    {
        e39,
        e38,
        e46,
        e53,
        e83
    }
}
