/*
 * Three direction states valued 0 to 2; eOff is the last.
 */
namespace DradeRix.Enum
{
    public enum eDirection
    {
        eLeft, eRight, eOff
    }
}
