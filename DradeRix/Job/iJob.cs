using DradeRix.Enum;

namespace DradeRix.Job
{
    /// <summary>
    /// Job contract: a priority plus two info strings that CustomAction writes to its log.
    /// </summary>
    public interface iJob
    {
        ePrio Prio { get; }
        string WorkingInfo { get; }
        string GeneralInfo { get; }
    }
}
