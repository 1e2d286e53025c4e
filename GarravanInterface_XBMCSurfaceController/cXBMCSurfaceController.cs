/*
 * Turns controls into Kodi built-in actions and runs each one on the Pi over SSH. Controls come
 * from the logic's OnSurfaceControl event or from AddSurfaceControlToQueue, and both go into one
 * queue guarded by its own lock. A single BackgroundWorker drains that queue: it maps each control
 * to an action, opens the SSH session on first use or after it dropped, and runs an xbmc-send
 * command. The worker is started when something is queued while it is idle, and its completion
 * handler starts it again if controls arrived while it was finishing. The constructor creates and
 * starts the logic, so a new instance begins taking controls at once.
 */
using System.Collections.Generic;
using System.ComponentModel;
using BravaTia;
using BravaTia.Interface;
using DradeRix;
using DradeRix.Enum;
using DradeRix.Events;
using DradeRix.Interface;
using Renci.SshNet;

namespace GarravanInterface_XBMCSurfaceController
{
    /// <summary>
    /// Starts the logic and sends every control it fires to Kodi on the Pi, as an xbmc-send
    /// command over the Pi's SSH user session.
    /// </summary>
    public class cXBMCSurfaceController : iSurfaceController
    {
        private readonly string CLASS_NAME = typeof(cXBMCSurfaceController).ToString();
        private readonly iLogic _logic;
        private readonly Queue<ControlEventArgs> _controlQueue = new Queue<ControlEventArgs>();
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Only Worker_DoWork reads or sets this, and the worker never runs twice at once, so it
        /// needs no lock; it is replaced whenever it is null or not connected.
        /// </summary>
        private SshClient _sshUser;

        public cXBMCSurfaceController()
        {
            _worker.DoWork += Worker_DoWork;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            _logic = new Logic();
            // The sender is dropped; only the event args are queued.
            _logic.OnSurfaceControl += (tSender, tArgs) => AddToQueue(tArgs);
            _logic.Start();
            Logger.Log(new LogMessage("SurfaceController Online", eLogLvl.eINFO0, CLASS_NAME + ".ctor"));
        }

        public void AddSurfaceControlToQueue(eControls tSurfaceControl)
        {
            AddToQueue(new ControlEventArgs(tSurfaceControl));
        }

        private void AddToQueue(ControlEventArgs tArgs)
        {
            lock (_controlQueue)
            {
                _controlQueue.Enqueue(tArgs);
                // RunWorkerAsync throws while the worker is running, so it is started only when
                // idle; a running worker picks the new item up on its next pass of the loop.
                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// The Kodi built-in for a control, or null for a control that names none.
        /// </summary>
        private static string KodiAction(ControlEventArgs tArgs)
        {
            switch (tArgs.Control)
            {
                case eControls.ePlay: return "Action(Play)";
                case eControls.eStop: return "Action(Stop)";
                case eControls.ePause: return "Action(Pause)";
                case eControls.eNext: return "Action(SkipNext)";
                case eControls.ePrev: return "Action(SkipPrevious)";
                case eControls.eUp: return "Action(Up)";
                case eControls.eDown: return "Action(Down)";
                case eControls.eLeft: return "Action(Left)";
                case eControls.eRight: return "Action(Right)";
                case eControls.eSelect: return "Action(Select)";
                case eControls.eHome: return "ActivateWindow(Home)";
                case eControls.eBack: return "Action(Back)";
                case eControls.eContextMenu: return "Action(ContextMenu)";
                case eControls.eUserInfo:
                    // The fields go in as given, e.g. title Hi, info Msg and timeout 5000 give
                    // Notification(Hi,Msg,5000).
                    return string.Format("Notification({0},{1},{2})", tArgs.UserInfo.Title, tArgs.UserInfo.Info, tArgs.UserInfo.TimeOutTime);
                // A null makes the worker log a warning and skip the control, so the queue keeps
                // draining.
                default: return null;
            }
        }

        private void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            string senderInfo = CLASS_NAME + ".Worker_DoWork";
            while (true)
            {
                ControlEventArgs tArgs;
                lock (_controlQueue)
                {
                    // Returning here ends the run. A control queued after this check but while
                    // IsBusy is still true does not start the worker, which is why the completion
                    // handler looks at the queue again.
                    if (_controlQueue.Count == 0) return;
                    tArgs = _controlQueue.Dequeue();
                }
                string tAction = KodiAction(tArgs);
                if (tAction == null)
                {
                    Logger.Log(new LogMessage("no Kodi action for control: " + tArgs.Control, eLogLvl.eWARNING, senderInfo));
                    continue;
                }
                if (_sshUser == null || !_sshUser.IsConnected)
                {
                    _sshUser = new SshClient(Config.SSHAddress, Config.PiUser, Config.PiPassword);
                    // If Connect or RunCommand throws, DoWork ends. The dequeued control is lost,
                    // the error reaches e.Error in the completion handler, and any controls still
                    // queued start a new run there.
                    _sshUser.Connect();
                }
                string tCommand = string.Format("xbmc-send --host={0} --port=9777 --action=\"{1}\"", _sshUser.ConnectionInfo.Host, tAction);
                Logger.Log(new LogMessage(tCommand, eLogLvl.eINFO1, senderInfo));
                // RunCommand waits for the remote command to end, so commands run one after
                // another in queue order; its result is not read.
                _sshUser.RunCommand(tCommand);
            }
        }

        private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Logger.Log(new LogMessage("Error sending control: " + e.Error, eLogLvl.eERROR, CLASS_NAME + ".Worker_RunWorkerCompleted"));
            }
            // A control queued while the worker was finishing starts the next run.
            lock (_controlQueue)
            {
                if (_controlQueue.Count > 0 && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }
    }
}
