/*
 * Starts a heater sequence when the remote lock button is pressed twice within five seconds while
 * CarIsUnlocked is false. The first press starts a five-second timer. Its Elapsed handler stops
 * it, which makes it a one-shot window. A second press while the timer is still enabled builds a
 * job list and runs it on the background worker. The list holds the car model's lights-off jobs
 * followed by fixed bus messages, with a timed pause between the blinker messages. A press that
 * arrives while the worker is busy is only logged.
 */
using DradeRix.Enum;
using DradeRix.Job;
using DradeRix.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Timers;

namespace DradeRix.Action
{
    public class ActionPreHeaterHandling : ActionBase, iAction
    {
        private readonly iCarModel _carModel;
        private bool _carIsUnlocked = false;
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
        /// <summary>
        /// 5000 ms is the window for the second lock press. It is not stopped when the sequence
        /// starts, so it runs out on its own.
        /// </summary>
        private Timer _timerStartHeater = new Timer(5000);

        public ActionPreHeaterHandling(Action<iJob> addJobToQueue, iCarModel carModel)
            : base(addJobToQueue, typeof(ActionPreHeaterHandling).ToString())
        {
            if (carModel == null)
            {
                throw new ArgumentNullException("CarModel");
            }
            _carModel = carModel;

            _worker.DoWork += WorkerJobListOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.WorkerReportsProgress = true;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _timerStartHeater.Elapsed += _timerStartHeater_Elapsed;

            {
                string strLogLocation = CLASS_NAME + ".ctor";
                Logger.Log(new LogMessage(CLASS_NAME + " Instance", eLogLvl.eINFO0, strLogLocation));
            }
        }

        /// <summary>
        /// Stopping here keeps the timer from repeating, so its Enabled state shows whether the
        /// window is still open.
        /// </summary>
        private void _timerStartHeater_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timerStartHeater.Stop();
        }

        public void CheckCondition(iIBusMessage tIBusMessage)
        {
            string strLogLocation = CLASS_NAME + ".CheckCondition";

            bool hasToStart = false;
            switch (tIBusMessage.TelegramEnum)
            {
                case eTelegram.eRemoteLockPressed:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' car is unlocked: '{1}' timer enabled: {2}", tIBusMessage.TelegramEnum, CarIsUnlocked,_timerStartHeater.Enabled), eLogLvl.eINFO1, strLogLocation));
                    // Both branches need the car to be locked. A lock press with the timer already
                    // running counts as the second press.
                    if ((!CarIsUnlocked) && _timerStartHeater.Enabled)
                    {
                        hasToStart = true;
                    }
                    else if (!CarIsUnlocked)
                    {
                        // First press: opens the window, and nothing else happens yet.
                        _timerStartHeater.Start();
                    }
                    break;
            }
            // A second press while a sequence is still running is not queued. It falls through to
            // the log below.
            if (hasToStart && (!_worker.IsBusy))
            {
                Enabled = true;
                var lstJobs = new List<iJob>();

                Logger.Log(new LogMessage("activate Heater", eLogLvl.eINFO1, strLogLocation));
                // The lights-off jobs run before the fixed messages.
                lstJobs.AddRange(_carModel.LightsOff());
                lstJobs.Add(new JobSendMessage(new IBusMessage(0x3B, 0x80, new List<byte> { 0x41, 0x12 }),"", "", ePrio.eLow));
                lstJobs.Add(new JobSendMessage(new IBusMessage(0x00, 0xBF, new List<byte> { 0x76, 0x02 }),"activate blinker","",ePrio.eLow));
                // The blinker stays in its activated state for 3000 ms before the deactivate
                // message is sent.
                lstJobs.Add(new JobWait("Wait for Blink off",3000));
                lstJobs.Add(new JobSendMessage(new IBusMessage(0x00, 0xBF, new List<byte> { 0x76, 0x00 }),"deactivate blinker","", ePrio.eLow));
                _worker.RunWorkerAsync(lstJobs);
            }
            else if (Enabled & hasToStart)
            {
                // Only reached when a second press came while the worker was busy and Enabled was
                // set.
                Logger.Log(new LogMessage("already in Process --> Nothing to start", eLogLvl.eINFO1, strLogLocation));
            }
        }
    }
}
