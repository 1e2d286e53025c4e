/*
 * Job priority read through iJob.Prio; eHigh is 0, which makes it the default.
 */
namespace DradeRix.Enum
{
    public enum ePrio
    {
        eHigh,eLow
    }
}
