using DradeRix.Enum;

namespace DradeRix.Interface
{
    /// <summary>
    /// Single-method contract that accepts eControls commands for queueing.
    /// </summary>
    public interface iSurfaceController
    {
        void AddSurfaceControlToQueue(eControls tSurfaceControl);
    }
}
