/*
 * Plays a light-show job sequence from the car model on remote unlock or lock telegrams and
 * cancels it when the ignition comes on. When on-open mode is set, the constructor starts a run
 * straight away: the background worker begins with a 1000 wait job, and the light-show jobs are
 * appended to its job list. CheckCondition uses the telegram and the unlocked flag to decide
 * whether to start. It either appends a new sequence to a busy worker or starts the worker with
 * that sequence. Ignition telegrams clear Enabled and push the lights-off send-message jobs
 * directly to the job queue.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DradeRix.Enum;
using DradeRix.Interface;
using DradeRix.Job;

namespace DradeRix.Action
{
    public class ActionLightShow : ActionBase, iAction
    {
        #region private Variables

        private readonly iCarModel _carModel;
        private readonly bool _onCarClose;
        private readonly bool _onCarOpen;
        /// <summary>
        /// Passed to LightShow each time a sequence is built; the constructor overwrites this
        /// default with its own argument.
        /// </summary>
        private readonly int _enableTimeFactor = 1;
        private bool _carIsUnlocked;

        #endregion

        /// <summary>
        /// Decides which remote telegram may start a show. The setter returns early on an unchanged
        /// value, so the log records only real transitions.
        /// </summary>
        public bool CarIsUnlocked
        {
            get { return _carIsUnlocked; }
            set
            {
                if (_carIsUnlocked == value) return;
                Logger.Log(new LogMessage("old Value: '" + _carIsUnlocked + "' new value: '" + value + "'", eLogLvl.eINFO2, CLASS_NAME + ".PropCarIsUnlocked"));
                _carIsUnlocked = value;
            }
        }

        private BackgroundWorker _worker = new BackgroundWorker();

        #region .CTor

        public ActionLightShow(Action<iJob> addJobToQueue, iCarModel carModel, int enableTimeFactor = 1, bool onCarOpen = true, bool onCarClose = false)
            : base(addJobToQueue, typeof(ActionLightShow).ToString())
        {
            // Thrown before any worker handler is attached, so a failed construction leaves no
            // running worker.
            if (carModel == null) throw new ArgumentNullException("CarModel");
            _carModel = carModel;

            _worker.DoWork += WorkerJobListOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.WorkerReportsProgress = true;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

            _enableTimeFactor = enableTimeFactor;
            _onCarClose = onCarClose;
            _onCarOpen = onCarOpen;


            var methodName = CLASS_NAME + ".ctor";

            // The worker is already busy with the wait job when the light show is built, so the
            // sequence goes through AppendToWorkerJobList rather than a second RunWorkerAsync.
            if (_onCarOpen)
            {
                Logger.Log(new LogMessage("Startup --> Do Action'", eLogLvl.eINFO0, methodName));
                Enabled = true;
                _worker.RunWorkerAsync(new List<iJob> {new JobWait("Wait for complete Start", 1000)});
                AppendToWorkerJobList(_carModel.LightShow(_enableTimeFactor));
            }

            Logger.Log(new LogMessage(CLASS_NAME + " Instance", eLogLvl.eINFO0, methodName));
        }

        #endregion .CTor

        #region Methodes

        /// <summary>
        /// Sets newState only for a remote telegram that matches the current lock state and the
        /// configured mode; any other telegram type leaves the worker alone.
        /// </summary>
        public void CheckCondition(iIBusMessage iBusMessage)
        {
            var methodName = CLASS_NAME + ".CheckCondition";

            var newState = false;

            switch ((eTelegram)iBusMessage.TelegramEnum)
            {
                case eTelegram.eRemoteUnlockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}'", iBusMessage.TelegramEnum, CarIsUnlocked), eLogLvl.eINFO1, methodName));
                    // Example: the car is recorded as locked (CarIsUnlocked false) and onCarOpen
                    // is true, so an unlock press starts a show; a second unlock while already
                    // unlocked does nothing.
                    if (!CarIsUnlocked && _onCarOpen)
                    {
                        newState = true;
                    }
                    break;
                case eTelegram.eRemoteLockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}'", iBusMessage.TelegramEnum, CarIsUnlocked), eLogLvl.eINFO1, methodName));
                    if (CarIsUnlocked && _onCarClose)
                    {
                        newState = true;
                    }
                    break;
                // All three ignition states cancel the same way, and only while Enabled, so
                // repeated ignition telegrams push no extra lights-off jobs.
                case eTelegram.eIgnitionAcc:
                case eTelegram.eIgnitionOn:
                case eTelegram.eIgnitionStart:
                    if (Enabled)
                    {
                        Logger.Log(new LogMessage(string.Format("got Disable Condition! Enum: '{0}' --> Cancel Action", iBusMessage.TelegramEnum), eLogLvl.eINFO1, methodName));
                        Enabled = false;
                        // Only JobSendMessage entries of the lights-off sequence are forwarded;
                        // other job types in that list are dropped here.
                        foreach (JobSendMessage job in _carModel.LightsOff().Where(x => x is JobSendMessage))
                        {
                            if (AddJobToQueue != null)
                            {
                                AddJobToQueue((job));
                            }
                        }
                    }
                    break;
            }
            if (newState)
            {
                Enabled = true;

                // BackgroundWorker.RunWorkerAsync throws if the worker is still running, so a busy
                // worker gets the new sequence appended instead.
                if (_worker.IsBusy)
                {
                    AppendToWorkerJobList(_carModel.LightShow(_enableTimeFactor));
                }
                else
                {
                    _worker.RunWorkerAsync(_carModel.LightShow(_enableTimeFactor));
                }
            }
            else
            {
                // Reached for non-triggering telegrams too, so this log appears whenever a show is
                // active.
                if (Enabled)
                {
                    Logger.Log(new LogMessage("already in Progress --> Nothing to start", eLogLvl.eINFO1, methodName));
                }
            }
        }

        #endregion
    }
}
