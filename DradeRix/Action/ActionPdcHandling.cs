/*
 * Shows a parking-distance display on a remote host by running xbmc-send commands over an SSH
 * session, driven by PDC telegrams and vehicle state. _worker drains a locked queue of Control
 * steps (connect, show, send data), while _reqWorker loops and posts a PDC request telegram
 * whenever _sendNewRequest is set. A PdcStart telegram queues ShowPDC, which sets Enabled, starts
 * the cancel timer, marks every sensor for sending and starts the request loop. Each valid PdcData
 * telegram copies sensor bytes and queues SendDataToKodi, which sends only changed sensors and
 * re-arms both timers. DisablePdc ends the display on speed at or above the threshold, ignition
 * off, or cancel-timer expiry; the 3 s data timer asks for fresh data when none arrives.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using DradeRix.Enum;
using DradeRix.Job;
using DradeRix.Message;
using DradeRix.Sensors;
using Renci.SshNet;
using System.Timers;
using Timer = System.Timers.Timer;


namespace DradeRix.Action
{
    public class ActionPdcHandling : ActionBase, iAction
    {
        #region private Variables

        /// <summary>
        /// Steps _worker runs in queue order; Connect is queued by the constructor and re-queued
        /// ahead of a retried step whenever the session is down.
        /// </summary>
        private enum Control
        {
            ShowPDC,
            SendDataToKodi,
            Connect
        }

        /// <summary>
        /// Shared between the telegram thread and _worker; every enqueue and dequeue happens under
        /// a lock on this queue.
        /// </summary>
        private Queue<Control> _controlQueue = new Queue<Control>();
        private BackgroundWorker _worker = new BackgroundWorker();
        private BackgroundWorker _reqWorker = new BackgroundWorker();
        private SshClient _sshUser;
        /// <summary>
        /// Polled by _reqWorker every 50 ms; set by ShowPDC, SendDataToKodi and the data timeout,
        /// and cleared once a request is sent.
        /// </summary>
        private bool _sendNewRequest = true;
        /// <summary>
        /// Fixed 3000 ms; restarted after each data send while Enabled, and on expiry it flags a
        /// new request.
        /// </summary>
        private Timer _pdcDataTimeOutTimer = new Timer(3000);
        /// <summary>
        /// Interval comes from the constructor timeout; its expiry calls DisablePdc, so the display
        /// closes if it counts down fully.
        /// </summary>
        private Timer _pdcCancelTimer;
        private List<PdcSensor> _pdcSensorList = new List<PdcSensor>();
        private int _speed;
        private bool _piIsActive;
        /// <summary>
        /// Records that a PdcStart turned PiIsActive on, so DisablePdc turns it off only in that
        /// case and leaves it alone when it was set elsewhere.
        /// </summary>
        private bool _piIsActiveByPdc = false;
        private eIgnition _ignitionState;

        #endregion

        #region constants

        private readonly string _sshAddress;
        private readonly string _sshUserName;
        private readonly string _sshPassword;
        private readonly int _threshold;

        #endregion

        /// <summary>
        /// Disables only on a change to a value at or above the threshold while Enabled; with
        /// threshold 30, going from 29 to 30 disables the display.
        /// </summary>
        public int Speed
        {
            get { return _speed;         }
            set
            {
                if (_speed == value) return;
                _speed = value;
                if (_speed >= _threshold && Enabled)
                {
                    Logger.Log(new LogMessage(string.Format("Speed above '{0}' km/h", _threshold), eLogLvl.eINFO1, CLASS_NAME + ".Speed"));
                    DisablePdc();
                }
            }
        }

        public eIgnition IgnitionState
        {
            get { return _ignitionState; }
            set
            {
                if (_ignitionState == value) return;
                Logger.Log(new LogMessage("old Value: '" + _ignitionState + "' new value: '" + value + "'", eLogLvl.eINFO2, CLASS_NAME + ".PropIgnitionState"));
                _ignitionState = value;

                // Off calls DisablePdc even when not Enabled, which still cancels the request loop
                // and releases PiIsActive if this class set it.
                if (_ignitionState == eIgnition.Off)
                {
                    DisablePdc();
                }
            }
        }

        public bool PiIsActive
        {
            get { return _piIsActive; }
            set
            {
                if (_piIsActive == value) return;
                Logger.Log(new LogMessage("old Value: '" + _piIsActive + "' new value: '" + value + "'", eLogLvl.eINFO2, CLASS_NAME + ".PropPiIsActive"));
                _piIsActive = value;
                // Raised only on a real change, because equal values return early.
                RaiseOnPropertyChanged("PiIsActive");
            }
        }


        #region .CTor

        public ActionPdcHandling(Action<iJob> addJobToQueue, string tSSHAddress, string tSSHUser, string tSSHPassword, int tThreshold = 30, int tTimeOut = 20000)
            : base(addJobToQueue, typeof(ActionPdcHandling).ToString())
        {
            if (tSSHAddress == null) throw new ArgumentNullException("tSSHAddress");
            if (string.IsNullOrWhiteSpace(tSSHAddress)) throw new ArgumentException("Value must not be white space.", "tSSHAddress");
            if (tSSHPassword == null) throw new ArgumentNullException("tSSHPassword");
            if (string.IsNullOrWhiteSpace(tSSHPassword)) throw new ArgumentException("Value must not be white space.", "tSSHPassword");
            if (tSSHUser == null) throw new ArgumentNullException("tSSHUser");
            if (string.IsNullOrWhiteSpace(tSSHUser)) throw new ArgumentException("Value must not be white space.", "tSSHUser");

            _sshAddress = tSSHAddress;
            _sshPassword = tSSHPassword;
            _sshUserName = tSSHUser;

            if (addJobToQueue == null) throw new ArgumentNullException("addJobToQueue");

            var methodName = CLASS_NAME + ".ctor";

            Logger.Log(new LogMessage("'Startup'", eLogLvl.eINFO0, methodName));

            _worker.DoWork += WorkerOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _worker.RunWorkerCompleted += RestartWorkerIfQueued;
            _worker.WorkerReportsProgress = true;

            _reqWorker.DoWork += _reqWorker_DoWork;
            _reqWorker.ProgressChanged += Worker_ProgressChanged;
            _reqWorker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _reqWorker.WorkerReportsProgress = true;
            _reqWorker.WorkerSupportsCancellation = true;

            // The client is only constructed here; the connection is made later on _worker, so the
            // constructor does not block on the network.
            _sshUser = new SshClient(tSSHAddress, tSSHUser, tSSHPassword);

            // Each sensor's ArrayIndex selects its byte in the telegram data, and its name is the
            // property set on the display (plus an _IMG variant for the picture value).
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_RLS", "cm", 2, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_RRS", "cm", 3, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_RLC", "cm", 4, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_RRC", "cm", 5, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_FLS", "cm", 6, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_FRS", "cm", 7, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_FLC", "cm", 8, 0xFF));
            _pdcSensorList.Add(new PdcSensor("IBUS_PDC_FRC", "cm", 9, 0xFF));

            // A negative threshold falls back to 30; zero is kept, so any speed change while
            // Enabled disables the display.
            _threshold = tThreshold < 0 ? 30 : tThreshold;

            // Example: -5 becomes 30000 ms (not the 20000 parameter default), 150000 becomes
            // 100000 ms, and values in between are used unchanged.
            if (tTimeOut < 0)
            {
                tTimeOut = 30000;
                Logger.Log(new LogMessage(string.Format("TimeOut smaller 0 --> take defauldvalue: {0}ms", tTimeOut), eLogLvl.eERROR, methodName));
            }
            else if (tTimeOut > 100000)
            {
                tTimeOut = 100000;
                Logger.Log(new LogMessage(string.Format("TimeOut greater 100s --> take defauldvalue: {0}ms", tTimeOut), eLogLvl.eERROR, methodName));
            }

            Logger.Log(new LogMessage(string.Format("Thresold: {0}km/h Timeout: {1}ms", _threshold, tTimeOut), eLogLvl.eINFO0, methodName));

            _pdcCancelTimer = new Timer(tTimeOut);
            _pdcCancelTimer.Elapsed += PdcCancelTimer_Elapsed;

            _pdcDataTimeOutTimer.Elapsed += _pdcDataTimeOutTimer_Elapsed;

            // Queues Connect and starts the worker immediately, so the constructor returns while
            // the SSH session is still opening.
            _controlQueue.Enqueue(Control.Connect);
            _worker.RunWorkerAsync(); //don't use AddWorkerJob!! this is initial to connect SSH Session

            Logger.Log(new LogMessage(CLASS_NAME + ".Instance", eLogLvl.eINFO0,  methodName));
        }



        #endregion

        #region Methods

        /// <summary>
        /// System.Timers.Timer repeats by default, so it is stopped before disabling to prevent
        /// further expiries.
        /// </summary>
        private void PdcCancelTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var methodName = CLASS_NAME + ".PdcCancelTimer_Elapsed";

            Logger.Log(new LogMessage("PdcCancelTimer elapsed", eLogLvl.eWARNING, methodName));

            _pdcCancelTimer.Stop();
            DisablePdc();
        }
        
        /// <summary>
        /// Cancelling the request loop and releasing PiIsActive happen on every call. Timers and
        /// the hide command are handled only when Enabled.
        /// </summary>
        private void DisablePdc()
        {
            var methodName = CLASS_NAME + ".DisablePDC";
            // Connects before anything else, so a disable can still send the hide command after a
            // dropped session. A failed connect is logged and the disable goes on without it.
            try
            {
                CheckConnectionAndConnect();
            }
            catch (Exception ex)
            {
                Logger.Log(new LogMessage("SSH connect failed: " + ex.Message, eLogLvl.eWARNING, methodName));
            }
            if (_reqWorker.IsBusy)
            {
                // CancelAsync sets CancellationPending, which the request loop checks on each
                // pass.
                _reqWorker.CancelAsync();
            }
            if (PiIsActive && _piIsActiveByPdc)
            {
                _piIsActiveByPdc = false;
                PiIsActive = false;
            }
            // Returning here makes repeated calls skip the timers and the hide command.
            if (!Enabled) return;
            Logger.Log(new LogMessage("Disable PDC", eLogLvl.eINFO1, methodName));
            Enabled = false;
            if (_pdcDataTimeOutTimer.Enabled)
            {
                _pdcDataTimeOutTimer.Stop();
            }
            if (_pdcCancelTimer.Enabled)
            {
                _pdcCancelTimer.Stop();
            }
            // The hide command is sent only on a live session; otherwise it is just logged and not
            // queued for later.
            if (_sshUser.IsConnected)
            {
                // kodi command "xbmc-send --host=$HOST --port=9777 --action="SetProperty(IBUS_PDC_SHOW,0,10000)"
                _sshUser.RunCommand(string.Format("xbmc-send --host={0} --port=9777 --action=\"SetProperty(IBUS_PDC_SHOW,0,10000)\"", _sshUser.ConnectionInfo.Host));
            }
            else
            {
                Logger.Log(new LogMessage("SSH Session not yet online --> Have to Wait", eLogLvl.eWARNING, methodName));
            }
            
        }

        /// <summary>
        /// Only PdcStart and PdcData are handled; other telegrams fall through without effect.
        /// </summary>
        public void CheckCondition(iIBusMessage iBusMessage)
        {
            var methodName = CLASS_NAME + ".CheckCondition";
            switch ((eTelegram)iBusMessage.TelegramEnum)
            {
                case eTelegram.ePdcStart:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}'", iBusMessage.TelegramEnum), eLogLvl.eINFO1, methodName));
                    // The enqueue and the IsBusy check share one lock with RestartWorkerIfQueued,
                    // so only one of them starts the worker for a given item.
                    lock (_controlQueue)
                    {
                        _controlQueue.Enqueue(Control.ShowPDC);
                        if (!_worker.IsBusy && _controlQueue.Count >= 0)
                        {
                            _worker.RunWorkerAsync();
                        }
                    }
                    // Marks PiIsActive as owned by this class only when it was off, so DisablePdc
                    // later turns off only what it turned on.
                    if (!PiIsActive)
                    {
                        _piIsActiveByPdc = true;
                        PiIsActive = true;
                    }
                    break;
                case eTelegram.ePdcData:
                    Logger.Log(new LogMessage(string.Format("got Enum: '{0}' --> new PDC Data", iBusMessage.TelegramEnum), eLogLvl.eINFO1, methodName));
                    // Telegrams with ten or fewer data bytes are dropped without touching sensor
                    // values.
                    if (iBusMessage.Data.Count <= 9)
                    {
                        Logger.Log(new LogMessage(string.Format("Message seems to be the worng. --> break {0}", iBusMessage.MessageString), eLogLvl.eINFO1, methodName));
                        break;
                    }
                    // Data arriving while the worker runs is dropped rather than queued; the next
                    // telegram carries a fresh reading.
                    if (_worker.IsBusy)
                    {
                        Logger.Log(new LogMessage("Worker is busy. --> break", eLogLvl.eINFO1, methodName));
                        break;
                    }
                    foreach (var pdcSensor in _pdcSensorList)
                    {
                        if (iBusMessage.Data.Count <= pdcSensor.ArrayIndex)
                        {
                            throw new ArgumentOutOfRangeException(string.Concat("MessageData < Arrayindex: ", iBusMessage.MessageString, " index: ", pdcSensor.ArrayIndex));
                        }
                        pdcSensor.Value = iBusMessage.Data[pdcSensor.ArrayIndex];
                        // 0xFF counts as no reading (it is shown as "---"). Stopping here and then
                        // restarting in SendDataToKodi resets the countdown, so the display stays
                        // open while real distances keep arriving.
                        if (_pdcCancelTimer.Enabled && pdcSensor.Value < 0xFF)
                        {
                            Logger.Log(new LogMessage("got Value < 0xFF --> Stop CancelTimer", eLogLvl.eINFO2, methodName));
                            _pdcCancelTimer.Stop();
                        }
                    }
                    lock (_controlQueue)
                    {
                        _controlQueue.Enqueue(Control.SendDataToKodi);
                        if (!_worker.IsBusy)
                        {
                            _worker.RunWorkerAsync();
                        }
                    }
                    break;
            }
        }

        #endregion Methods

        /// <summary>
        /// Recreates the client only when it is null and connects only when it is not connected; an
        /// exception from Connect reaches the caller.
        /// </summary>
        private void CheckConnectionAndConnect()
        {
            var methodName = CLASS_NAME + ".CheckConnectionAndConnect";
            Logger.Log(new LogMessage(string.Format("Check Connection _sshUser: '{0}' is connected: '{1}'", _sshUser, _sshUser != null ? _sshUser.IsConnected.ToString() : "object is null"), eLogLvl.eINFO1, methodName));
            if (_sshUser == null || !_sshUser.IsConnected)
            {
                Logger.Log(new LogMessage(string.Format("SSh {0} --> reconnect", _sshUser == null ? "NULL" : "not connected"), eLogLvl.eWARNING, methodName));

                if (_sshUser == null)
                {
                    _sshUser = new SshClient(_sshAddress, _sshUserName, _sshPassword);
                }
                _sshUser.Connect();
            }
        }

        #region Events

        /// <summary>
        /// Runs on a pool thread and reports log messages through ReportProgress. The loop ends
        /// when the queue is empty, and Count is read outside the lock.
        /// </summary>
        private void WorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            var methodName = CLASS_NAME + ".WorkerOnDoWork";
            (sender as BackgroundWorker).ReportProgress(0, new LogMessage("Got Enable Condition --> Start Action", eLogLvl.eINFO1, methodName));

            CheckConnectionAndConnect();

            // The queue is read here and written by telegram handling on another thread, both
            // under its lock.
            while (_controlQueue.Count > 0)
            {
                Control ctrl;
                lock (_controlQueue)
                    ctrl = _controlQueue.Dequeue();

                (sender as BackgroundWorker).ReportProgress(0, new LogMessage(string.Format("Do Control: {0}", ctrl), eLogLvl.eINFO1, methodName));
                switch (ctrl)
                {
                    case Control.Connect:
                        if (!_sshUser.IsConnected)
                        {
                            (sender as BackgroundWorker).ReportProgress(0, new LogMessage(string.Format("SSH Session not yet Online --> Try to connect to {0}", _sshUser.ConnectionInfo.Host), eLogLvl.eWARNING, methodName));
                            if (!_sshUser.IsConnected)
                            {
                                _sshUser.Connect();
                                (sender as BackgroundWorker).ReportProgress(0, new LogMessage("Connected PDC SSH Session", eLogLvl.eINFO1, methodName));
                            }
                        }
                        break;
                    // Enabled is set before the connection check. When the session is down,
                    // Connect and then ShowPDC are re-queued so this same loop retries them.
                    case Control.ShowPDC:
                        Enabled = true;
                        if (!_sshUser.IsConnected)
                        {
                            (sender as BackgroundWorker).ReportProgress(0, new LogMessage("SSH Session not yet online --> Have to Wait", eLogLvl.eERROR, methodName));
                            lock (_controlQueue)
                            {
                                _controlQueue.Enqueue(Control.Connect);
                                _controlQueue.Enqueue(Control.ShowPDC);
                            }
                        }
                        else
                        {
                            (sender as BackgroundWorker).ReportProgress(0, new LogMessage("Set PdcSkin active, Start CancelTimer, Enable Worker", eLogLvl.eINFO2, methodName));

                            // Started only when stopped, so a repeated PdcStart does not reset a
                            // running countdown.
                            if (!_pdcCancelTimer.Enabled)
                            {
                                _pdcCancelTimer.Start();
                            }

                            // kodi command "xbmc-send --host=$HOST --port=9777 --action="SetProperty(IBUS_PDC_SHOW,1,10000)"
                            _sshUser.RunCommand(string.Format("xbmc-send --host={0} --port=9777 --action=\"SetProperty(IBUS_PDC_SHOW,1,10000)\"", _sshUser.ConnectionInfo.Host));

                            foreach (var pdc in _pdcSensorList)
                            {
                                pdc.ValueChanged = true; //force every sensor to set
                            }

                            // Makes the request loop send at once, starting it if it is idle or
                            // was cancelled.
                            _sendNewRequest = true;
                            if (!_reqWorker.IsBusy)
                            {
                                _reqWorker.RunWorkerAsync();
                            }
                        }

                        break;
                    case Control.SendDataToKodi:
                        if (!_sshUser.IsConnected)
                        {
                            lock (_controlQueue)
                            {
                                _controlQueue.Enqueue(Control.Connect);
                                _controlQueue.Enqueue(Control.SendDataToKodi);
                            }
                        }
                        else
                        {
                            // Builds one command with two actions per changed sensor: its value
                            // ("---" for 0xFF) and its _IMG picture value, so two changed sensors
                            // give four actions.
                            var command = string.Format("xbmc-send --host={0} --port=9777 ", _sshUser.ConnectionInfo.Host);
                            var retVal = "Set PdcValues: ";
                            (sender as BackgroundWorker).ReportProgress(0, new LogMessage("Set PdcData, Start CancelTimer, Restart TimeOutTimer", eLogLvl.eINFO2, methodName));
                            foreach (var newSensor in _pdcSensorList.FindAll(x => x.ValueChanged))
                            {
                                if (newSensor.ValueChanged)
                                {
                                    retVal += string.Format("Sensor: {0} Value: {1} PicValue: {2} | ", newSensor.Name, newSensor.Value < 0xFF ? newSensor.Value.ToString() : "---", newSensor.PicValue);
                                    // kodi command "xbmc-send --host=$HOST --port=9777 --action="SetProperty(IBUS_PDC_FLS,22,10000)"
                                    command += string.Format(" --action=\"SetProperty({0},{1},10000)\"", newSensor.Name, newSensor.Value < 0xFF ? newSensor.Value.ToString() : "---");
                                    command += string.Format(" --action=\"SetProperty({0},{1},10000)\"", newSensor.Name + "_IMG", newSensor.PicValue);

                                    newSensor.ValueChanged = false;
                                }
                            }
                            // The log text still equal to its prefix means no sensor had changed,
                            // so no command is run.
                            if (retVal != "Set PdcValues: ")
                            {
                                _sshUser.RunCommand(command);
                                (sender as BackgroundWorker).ReportProgress(0, new LogMessage(command, eLogLvl.eINFO2, methodName));
                            }
                            else
                            {
                                (sender as BackgroundWorker).ReportProgress(0, new LogMessage("done --> nothing new, nothing to do", eLogLvl.eINFO1, methodName));
                            }

                            // Re-arms only while Enabled: a new request is flagged, the 3 s data
                            // timer restarts from zero, and the cancel timer starts if it was
                            // stopped.
                            if (Enabled)
                            {
                                _sendNewRequest = true;

                                if (_pdcDataTimeOutTimer.Enabled)
                                {
                                    _pdcDataTimeOutTimer.Stop();
                                }
                                _pdcDataTimeOutTimer.Start();

                                if (!_pdcCancelTimer.Enabled)
                                {
                                    _pdcCancelTimer.Start();
                                }
                            }
                        }
                        break;
                }
            }
            doWorkEventArgs.Result = "Worker: Ready to start over";
        }

        /// <summary>
        /// Handles steps queued after the loop's last empty check but before the worker finished;
        /// IsBusy is already false when RunWorkerCompleted fires.
        /// </summary>
        private void RestartWorkerIfQueued(object sender, RunWorkerCompletedEventArgs e)
        {
            lock (_controlQueue)
            {
                if (_controlQueue.Count > 0 && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Each pass sleeps 50 ms. When flagged, it waits 300 ms, posts a low-priority request
        /// telegram, clears the flag and starts the data timer if it is idle. The loop runs until
        /// DisablePdc cancels it.
        /// </summary>
        private void _reqWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var methodName = CLASS_NAME + ".ReqWorker_DoWork";
            while (!_reqWorker.CancellationPending)
            {
                if (_sendNewRequest)
                {
                    Thread.Sleep(300);
                    AddJobToQueue(new JobSendMessage(IBusMessageHelper.GetTelegram(eTelegram.ePdcReguest), "", "", ePrio.eLow));
                    (sender as BackgroundWorker).ReportProgress(0, new LogMessage("send Pdc Info Request", eLogLvl.eINFO2, methodName));
                    _sendNewRequest = false;
                    if (!_pdcDataTimeOutTimer.Enabled)
                    {
                        _pdcDataTimeOutTimer.Start();
                    }
                }
                Thread.Sleep(50);
            }
            e.Result = "ReqWorker: stop sending Pdc Requests";
        }

        /// <summary>
        /// Ignored once disabled. Otherwise it flags a new request and restarts the request worker
        /// if it had been cancelled; the timer keeps repeating every 3 s until it is restarted or
        /// stopped.
        /// </summary>
        private void _pdcDataTimeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!Enabled) return;

            var methodName = CLASS_NAME + "._pdcDataTimeOutTimer_Elapsed";

            Logger.Log(new LogMessage("PdcDataTimeout Timer Elapsed --> send new Request", eLogLvl.eINFO1, methodName));
            _sendNewRequest = true;
            if (!_reqWorker.IsBusy)
            {
                _reqWorker.RunWorkerAsync();
            }
        }

        #endregion
    }
}
