/*
 * Defines the job types that BMWe39 returns. Job holds a working-info text, a general-info text
 * and a priority. The subclasses add a control to execute, a bus message to send, or a wait time.
 * Only the priority can change after construction.
 */
using DradeRix.Enum;

namespace DradeRix.Job
{
    public class JobExecuteControl : Job
    {
        /// <summary>
        /// An empty workingInfo becomes "send " plus the control's name.
        /// </summary>
        public JobExecuteControl(eControls surfaceControl, string workingInfo = "", string generalInfo = "", ePrio prio = ePrio.eLow) : base(workingInfo == "" ? ($"send {surfaceControl}") : workingInfo, generalInfo, prio)
        {
            SurfaceControl = surfaceControl;
        }
        public eControls SurfaceControl { get; private set; }

    }

    public class Job : iJob
    {
        public Job(string workinginfo = "", string generalInfo = "", ePrio prio = ePrio.eLow)
        {
            WorkingInfo = workinginfo;
            GeneralInfo = generalInfo;
            Prio = prio;
        }

        public ePrio Prio { get; set; }
        public string WorkingInfo { get; private set; }
        public string GeneralInfo { get; private set; }
    }


    public class JobSendMessage : Job
    {
        /// <summary>
        /// An empty workingInfo becomes "send " plus the message's CustomName, so the message must
        /// not be null in that case.
        /// </summary>
        public JobSendMessage(iIBusMessage iBusMessage, string workingInfo = "", string generalInfo = "", ePrio prio = ePrio.eLow) : base(workingInfo == "" ? ($"send {iBusMessage.CustomName}") : workingInfo, generalInfo, prio)
        {
            IBusMessage = iBusMessage;
        }
        public iIBusMessage IBusMessage { get; private set; }
    }
    public class JobWait : Job
    {
        /// <summary>
        /// Priority is always low, and the working info states the wait, e.g. "Wait:600ms".
        /// </summary>
        public JobWait(string generalInfo, int timeToWait = 0) : base($"Wait:{timeToWait}ms", generalInfo, ePrio.eLow)
        {
            TimeToWait = timeToWait;
        }
        public int TimeToWait { get; private set; }
    }
}
