/*
 * Expands the mirrors in response to remote lock or unlock telegrams, using the car model's expand
 * job list and a background worker. Unlike the collapse action, it defaults to the unlock trigger
 * and keeps unlock when both triggers are requested. That default means building it with default
 * arguments starts a run straight away. Later telegrams go through CheckCondition, which compares
 * them with CarIsUnlocked, a flag only changed from outside. CheckCondition then launches the
 * worker or appends to its running list.
 */
using DradeRix.Enum;
using DradeRix.Job;
using DradeRix.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DradeRix.Action
{
    public class ActionExpandMirrors : ActionBase, iAction
    {
        private readonly iCarModel _carModel;
        private bool _onCarClose;
        private bool _onCarOpen;
        private bool _carIsUnlocked = false;
        /// <summary>
        /// The setter ignores an unchanged value, so setting the same state repeatedly logs
        /// nothing.
        /// </summary>
        public bool CarIsUnlocked
        {
            get
            {
                return _carIsUnlocked;
            }
            set
            {
                if (_carIsUnlocked == value)
                {
                    return;
                }
                Logger.Log(new LogMessage("old Value: '" + _carIsUnlocked + "' new value: '" + value + "'", eLogLvl.eINFO2, CLASS_NAME + ".PropCarIsUnlocked"));
                _carIsUnlocked = value;
            }
        }

        private readonly BackgroundWorker _worker = new BackgroundWorker();

        public ActionExpandMirrors(Action<iJob> addJobToQueue, iCarModel carModel, bool onCarOpen = true, bool onCarClose = false)
            : base(addJobToQueue, typeof(ActionExpandMirrors).ToString())
        {
            if (carModel == null)
            {
                throw new ArgumentNullException("carModel");
            }
            _carModel = carModel;

            // Every run goes through the base-class handlers. WorkerReportsProgress is enabled
            // here, before the first RunWorkerAsync below.
            _worker.DoWork += WorkerJobListOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.WorkerReportsProgress = true;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            _onCarClose = onCarClose;
            _onCarOpen = onCarOpen;

            string strLogLocation = CLASS_NAME + ".ctor";

            // If both flags are true, onCarClose is cleared, so unlock presses alone decide.
            if (_onCarClose && _onCarOpen)
            {
                Logger.Log(new LogMessage("You have to decide OnCarClose OR onCarOpen!! --> disable OnCarClose'", eLogLvl.eERROR, strLogLocation));
                _onCarClose = false;
            }

            if (_onCarOpen)
            {
                Logger.Log(new LogMessage("Startup --> Do Action'", eLogLvl.eINFO0, strLogLocation));
                Enabled = true;
                // Runs by default because onCarOpen defaults to true. The 1000 ms wait runs first,
                // and the expand jobs appended afterwards follow it.
                _worker.RunWorkerAsync(new List<iJob> { new JobWait("Wait for complete Start",1000)});
                AppendToWorkerJobList(_carModel.ExpandMirrors());
            }
            Logger.Log(new LogMessage(CLASS_NAME + " Instance", eLogLvl.eINFO0, strLogLocation));

        }

        public void CheckCondition(iIBusMessage iBusMessage)
        {
            string strLogLocation = CLASS_NAME + ".CheckCondition";

            bool hasToStart = false;
            switch (iBusMessage.TelegramEnum)
            {
                case eTelegram.eRemoteUnlockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}'", iBusMessage.TelegramEnum, CarIsUnlocked), eLogLvl.eINFO1, strLogLocation));
                    if ((!CarIsUnlocked) && _onCarOpen)
                    {
                        hasToStart = true;
                    }
                    break;
                case eTelegram.eRemoteLockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}'", iBusMessage.TelegramEnum, CarIsUnlocked), eLogLvl.eINFO1, strLogLocation));
                    // Lock can trigger only if onCarClose was passed as true and the flag says
                    // unlocked.
                    if (CarIsUnlocked && _onCarClose)
                    {
                        hasToStart = true;
                    }
                    break;
            }
            if (hasToStart)
            {
                Enabled = true;
                // A second RunWorkerAsync on a busy BackgroundWorker throws, so the list is
                // appended to the current run instead.
                if (_worker.IsBusy)
                {
                    AppendToWorkerJobList(_carModel.ExpandMirrors());
                }
                else
                {
                    _worker.RunWorkerAsync(_carModel.ExpandMirrors());
                }
            }
            else if (Enabled)
            {
                // Logged only when no trigger matched and Enabled is already set from an earlier
                // start.
                Logger.Log(new LogMessage("already in Progress --> Nothing to start", eLogLvl.eINFO1, strLogLocation));
            }
        }
    }
}
