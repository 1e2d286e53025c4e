/*
 * Collapses the mirrors when the remote lock or unlock button is pressed, running the car model's
 * collapse job list on a background worker. The constructor keeps only one trigger: lock wins if
 * both are asked for. When the trigger is unlock, the constructor also starts a delayed run at
 * once. CheckCondition checks each telegram against the CarIsUnlocked flag, which this class reads
 * but never sets itself. A match either starts the worker or adds its jobs to the list the worker
 * is already running.
 */
using DradeRix.Enum;
using DradeRix.Job;
using DradeRix.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DradeRix.Action
{
    public class ActionCollapseMirrors : ActionBase, iAction
    {
        private readonly iCarModel _carModel;
        private bool _onCarClose;
        private bool _onCarOpen;
        private bool _carIsUnlocked = false;
        /// <summary>
        /// Holds the lock state that CheckCondition tests. The setter returns early on an equal
        /// value, so only real changes are logged.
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

        private BackgroundWorker _worker = new BackgroundWorker();

        public ActionCollapseMirrors(Action<iJob> addJobToQueue, iCarModel carModel, bool onCarOpen = false, bool onCarClose = true)
            : base(addJobToQueue, typeof(ActionCollapseMirrors).ToString())
        {
            if (carModel == null)
            {
                throw new ArgumentNullException("CarModel");
            }
            _carModel = carModel;

            // Connects the worker to the base-class handlers. Progress reporting has to be
            // switched on before any run starts, or BackgroundWorker rejects progress reports.
            _worker.DoWork += WorkerJobListOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.WorkerReportsProgress = true;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            _onCarClose = onCarClose;
            _onCarOpen = onCarOpen;

            string strLogLocation = CLASS_NAME + ".ctor";

            // With the defaults (open false, close true) this is skipped. If both are true,
            // onCarOpen is cleared, so only lock presses can trigger the collapse.
            if (_onCarClose && _onCarOpen)
            {
                Logger.Log(new LogMessage("You have to decide OnCarClose OR onCarOpen!! --> disable OnCarOpen'", eLogLvl.eERROR, strLogLocation));
                _onCarOpen = false;
            }

            if (_onCarOpen)
            {
                Logger.Log(new LogMessage("Startup --> Do Action'", eLogLvl.eERROR, strLogLocation));
                Enabled = true;
                // The worker starts with a single 1000 ms wait, and the collapse jobs are appended
                // behind it, so they run after that pause rather than the moment the object is
                // built.
                _worker.RunWorkerAsync(new List<iJob> { new JobWait("Wait for complete Start", 1000) });
                AppendToWorkerJobList(_carModel.CollapseMirrors());
            }

            Logger.Log(new LogMessage(CLASS_NAME + " Instance", eLogLvl.eINFO0, strLogLocation));
            
        }

        public void CheckCondition(iIBusMessage tIBusMessage)
        {
            string strLogLocation = CLASS_NAME + ".CheckCondition";

            bool hasToStart = false;
            switch (tIBusMessage.TelegramEnum)
            {
                case eTelegram.eRemoteUnlockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}'", tIBusMessage.TelegramEnum, CarIsUnlocked), eLogLvl.eINFO1, strLogLocation));
                    // Unlock triggers only while the flag says locked, so an unlock press on an
                    // already unlocked car starts nothing.
                    if ((!CarIsUnlocked) && _onCarOpen)
                    {
                        hasToStart = true;
                    }
                    break;
                case eTelegram.eRemoteLockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}'", tIBusMessage.TelegramEnum, CarIsUnlocked), eLogLvl.eINFO1, strLogLocation));
                    if (CarIsUnlocked && _onCarClose)
                    {
                        hasToStart = true;
                    }
                    break;
            }
            if (hasToStart)
            {
                Enabled = true;
                // While busy, the new list is appended, because BackgroundWorker throws if
                // RunWorkerAsync is called again during a run.
                if (_worker.IsBusy)
                {
                    AppendToWorkerJobList(_carModel.CollapseMirrors());
                }
                else
                {
                    _worker.RunWorkerAsync(_carModel.CollapseMirrors());
                }
            }
            else if (Enabled)
            {
                // Reached when the telegram matched no trigger but an earlier run has set Enabled.
                Logger.Log(new LogMessage("already in Process --> Nothing to start", eLogLvl.eINFO1, strLogLocation));
            }
        }
    }
}
