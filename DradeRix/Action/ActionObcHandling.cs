/*
 * Keeps on-board computer sensor readings taken from bus telegrams and pushes them over SSH to a
 * media center as xbmc-send SetProperty calls; it also turns named "Refresh" and "Reset" commands
 * into bus request jobs. CheckCondition decodes incoming telegrams into the car model's ObcSensor
 * list, flags them as changed and arms a 500 ms timer that sets Enabled. The _worker background
 * task connects the SshClient, waits until Enabled is true and some sensor is flagged, then sends
 * the flagged values in batches. ExecuteMethode routes to RefreshObcValues or ResetObcValues,
 * which queue single JobSendMessage jobs directly or hand a whole job sequence to _workerJson.
 * Twenty seconds after construction, a one-shot timer waits for the SSH link, requests all values
 * and publishes the assembly version as VER_HI.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using DradeRix.Enum;
using DradeRix.Interface;
using DradeRix.Job;
using DradeRix.Message;
using DradeRix.Sensors;
using Renci.SshNet;
using Timer = System.Timers.Timer;

namespace DradeRix.Action {
    public class ActionObcHandling : ActionBase, iAction {
        #region fields

        private readonly iCarModel _carModel;
        /// <summary>
        /// Runs _workerOnDoWork. One pass either connects or pushes the sensor values flagged at
        /// that moment, then ends; CheckCondition has to start it again.
        /// </summary>
        private readonly BackgroundWorker _worker = new BackgroundWorker();
        /// <summary>
        /// Runs WorkerJobListOnDoWork with a job list as its argument. The "ALL" paths of
        /// RefreshObcValues and ResetObcValues start it, or append to its list while it is busy.
        /// </summary>
        private readonly BackgroundWorker _workerJson = new BackgroundWorker();
        /// <summary>
        /// Debounce timer, started by the first new value while it is stopped. Its Elapsed handler
        /// sets Enabled after 500 ms, so values that arrive close together go out in one pass.
        /// </summary>
        private readonly Timer _newValuesDelayTimer = new Timer(500);
        /// <summary>
        /// The empty list from this initializer is replaced in the constructor by the car model's
        /// ObcSensorList, and every lookup in this class runs against that list.
        /// </summary>
        private readonly List<ObcSensor> _obcSensorList = new List<ObcSensor>();
        /// <summary>
        /// Not readonly, because CheckConnectionAndConnect builds a new client when this is null.
        /// </summary>
        private SshClient _sshUser;
        /// <summary>
        /// Address and credentials are kept so that CheckConnectionAndConnect can rebuild the
        /// client.
        /// </summary>
        private readonly string _sshAddress;
        private readonly string _sshUserName;
        private readonly string _sshPassword;

        #endregion //fields

        /// <summary>
        /// Only gates the start of _worker at the end of CheckCondition. The start in the
        /// constructor and the reconnect start at the top of CheckCondition ignore it.
        /// </summary>
        public bool PiIsActive { get; set; }

        #region Constructors

        public ActionObcHandling(System.Action<iJob> addJobToQueue, iCarModel carModel, string sSHAddress, string sSHUser,
            string sSHPassword)
            : base(addJobToQueue, typeof(ActionObcHandling).ToString()) {
            // These checks run after the base constructor. A null string raises
            // ArgumentNullException, and an empty or white-space string raises ArgumentException.
            if (carModel == null) {
                throw new ArgumentNullException("carModel");
            }

            if (addJobToQueue == null) {
                throw new ArgumentNullException("addJobToQueue");
            }

            if (sSHAddress == null) {
                throw new ArgumentNullException("sSHAddress");
            }

            if (string.IsNullOrWhiteSpace(sSHAddress)) {
                throw new ArgumentException("Value must not be white space.", "sSHAddress");
            }

            if (sSHPassword == null) {
                throw new ArgumentNullException("sSHPassword");
            }

            if (string.IsNullOrWhiteSpace(sSHPassword)) {
                throw new ArgumentException("Value must not be white space.", "sSHPassword");
            }

            if (sSHUser == null) {
                throw new ArgumentNullException("sSHUser");
            }

            if (string.IsNullOrWhiteSpace(sSHUser)) {
                throw new ArgumentException("Value must not be white space.", "sSHUser");
            }

            _carModel = carModel;
            _sshAddress = sSHAddress;
            _sshPassword = sSHPassword;
            _sshUserName = sSHUser;
            string senderInfo = CLASS_NAME + ".ctor";
            // Both workers share the progress and completion handlers, so log messages from either
            // one pass through Worker_ProgressChanged.
            _worker.DoWork += _workerOnDoWork;
            _worker.ProgressChanged += Worker_ProgressChanged;
            _worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _worker.WorkerReportsProgress = true;

            _workerJson.DoWork += WorkerJobListOnDoWork;
            _workerJson.ProgressChanged += Worker_ProgressChanged;
            _workerJson.RunWorkerCompleted += Worker_RunWorkerCompleted;
            _workerJson.WorkerReportsProgress = true;

            _obcSensorList = _carModel.ObcSensorList;
            // The client is only created here. The _worker pass started just below is what first
            // connects it.
            _sshUser = new SshClient(sSHAddress, sSHUser, sSHPassword);
            _newValuesDelayTimer.Elapsed += _newValuesDelayTimer_Elapsed;
            // The first pass connects through CheckConnectionAndConnect. It then waits until
            // Enabled is set and some sensor is flagged.
            _worker.RunWorkerAsync();
            Logger.Log(new LogMessage(CLASS_NAME + " Instance", eLogLvl.eINFO0, senderInfo));
            // One-shot startup task: the handler stops the timer first, so the 20000 ms interval
            // does not fire it again.
            Timer timerSetHiVersionAndUpdateObc = new Timer(20000);
            timerSetHiVersionAndUpdateObc.Elapsed += (o, i) => {
                                                         timerSetHiVersionAndUpdateObc.Stop();
                                                         Logger.Log(new LogMessage("" +
                                                                                   " Time to write Hi Version to Skin and Update OBC Values",
                                                             eLogLvl.eINFO0, senderInfo));
                                                         // Polls every 5 s on the timer's thread and does not
                                                         // connect by itself; it relies on a _worker pass to
                                                         // bring the link up. Each loop sleeps before it
                                                         // logs, so any wait logs at least one warning.
                                                         while (!_sshUser.IsConnected) {
                                                             Thread.Sleep(5000);
                                                             Logger.Log(new LogMessage(" sshUser not Connected --> have to wait", eLogLvl.eWARNING, senderInfo));
                                                         }
                                                         // Queues requests for every value before the version
                                                         // is written. The replies arrive later as telegrams
                                                         // through CheckCondition.
                                                         RefreshObcValues("ALL");
                                                         // Sets VER_HI to the executing assembly's version on
                                                         // the host that the SSH client connects to.
                                                         _sshUser.RunCommand(
                                                             string.Format("xbmc-send --host={0} --port=9777  --action=\"SetProperty(VER_HI,{1},10000)\"",
                                                                 _sshUser.ConnectionInfo.Host,
                                                                 Assembly.GetExecutingAssembly().GetName().Version));
                                                     };
            timerSetHiVersionAndUpdateObc.Start();
        }

        /// <summary>
        /// Fires only once per start, because it stops the timer. The Enabled value set here
        /// releases the waiting loop in _workerOnDoWork.
        /// </summary>
        private void _newValuesDelayTimer_Elapsed(object sender, ElapsedEventArgs e) {
            if (_newValuesDelayTimer.Enabled) {
                _newValuesDelayTimer.Stop();
            }
            Enabled = true;
        }

        #endregion //Constructors

        #region Methods

        /// <summary>
        /// Creates the client only when it is null, and calls Connect whenever it is null or not
        /// connected. Nothing happens when the link is already up.
        /// </summary>
        private void CheckConnectionAndConnect() {
            string senderInfo = CLASS_NAME + ".CheckConnectionAndConnect";
            Logger.Log(new LogMessage(string.Format("Check Connection _sshUser: '{0}' is connected: '{1}'", _sshUser, _sshUser != null ? _sshUser.IsConnected.ToString() : "object is null"), eLogLvl.eINFO1, senderInfo));
            if (_sshUser == null || !_sshUser.IsConnected) {
                Logger.Log(new LogMessage(string.Format("SSh {0} --> reconnect", _sshUser == null ? "NULL" : "not connected"), eLogLvl.eWARNING, senderInfo));
                if (_sshUser == null) {
                    _sshUser = new SshClient(_sshAddress, _sshUserName, _sshPassword);
                }
                _sshUser.Connect();
            }
        }

        /// <summary>
        /// Called for each bus message. It decodes OBC-related telegrams into the matching sensor,
        /// arms the debounce timer and starts a send pass when values have changed.
        /// </summary>
        public void CheckCondition(iIBusMessage tIBusMessage) {
            string senderInfo = CLASS_NAME + ".CheckCondition";

            // Restarts the worker so it can reconnect when the SSH link is down and no pass is
            // running. This happens before the telegram is decoded.
            if (!_worker.IsBusy && !_sshUser.IsConnected) {
                _worker.RunWorkerAsync();
            }
            switch (tIBusMessage.TelegramEnum) {
                case eTelegram.eObcOutsideTemp:
                case eTelegram.eObcCons1:
                case eTelegram.eObcCons2:
                case eTelegram.eObcRange:
                case eTelegram.eObcAvgSpeed:
                case eTelegram.eObcDistance:
                case eTelegram.eObcArrival:
                case eTelegram.eObcLimit:
                case eTelegram.eObcStopWatch:
                case eTelegram.eObcTimer1:
                case eTelegram.eObcTimer2:
                    Logger.Log(new LogMessage(
                        string.Format("Check Condition --> got Enum: '{0}'",
                            tIBusMessage.TelegramEnum), eLogLvl.eINFO1, senderInfo));
                    // First throws InvalidOperationException if no sensor in the list carries this
                    // telegram type.
                    ObcSensor foundSensor =
                        _obcSensorList.First(x => x.TelegramEnum == tIBusMessage.TelegramEnum);

                    // Payload text starts after two leading data bytes, so the bytes left after
                    // those two must hold the sensor's length. For example, a sensor length of 8
                    // needs a message of at least 10 bytes, and a 9-byte message is logged and
                    // dropped.
                    if ((tIBusMessage.Data.Count - 2) < foundSensor.ArrayLengthInTelegram) {
                        Logger.Log(new LogMessage(
                            string.Format(
                                "Messagelength is incompatible to ObcLength! Telegram: {0}, Message: {1} OBC Sensor: {2} LengthInTelegram: {3}",
                                tIBusMessage.TelegramEnum, tIBusMessage.MessageString, foundSensor.Name,
                                foundSensor.ArrayLengthInTelegram), eLogLvl.eERROR, senderInfo));
                        break;
                    }
                    // Decodes exactly ArrayLengthInTelegram ASCII bytes and strips NUL padding
                    // from both ends; for example, payload bytes "\0\012.5\0" become "12.5".
                    // Spaces are not trimmed.
                    foundSensor.Value =
                        Encoding.ASCII.GetString(tIBusMessage.Data.ToArray(), 2, foundSensor.ArrayLengthInTelegram)
                                .TrimStart('\0')
                                .TrimEnd('\0');
                    Logger.Log(new LogMessage(string.Format("Check Condition --> got Enum: '{0}' --> got new OBC Info. Value: {1}", tIBusMessage.TelegramEnum, foundSensor.Value), eLogLvl.eINFO2, senderInfo));
                    // The timer only starts when it is stopped, so later values cannot push the
                    // 500 ms deadline back, and a steady stream still sends about every half
                    // second.
                    if (!_newValuesDelayTimer.Enabled) {
                        _newValuesDelayTimer.Start();
                    }
                    break;
                case eTelegram.eSpeedAndRpm:
                    // Both values come from the byte Data[1]: speed is Data[1]*2 and RPM is
                    // Data[1]*200, so a byte of 30 gives "60" and "6000". Each needs a sensor
                    // whose name contains the given text, or First throws.
                    _obcSensorList.First(x => x.TelegramEnum == tIBusMessage.TelegramEnum && x.Name.Contains("OBC_RPM")).Value = Convert.ToString(tIBusMessage.Data[1] * 2 * 100);
                    _obcSensorList.First(x => x.TelegramEnum == tIBusMessage.TelegramEnum && x.Name.Contains("OBC_SPEED_KMH")).Value = Convert.ToString(tIBusMessage.Data[1] * 2);
                    if (!_newValuesDelayTimer.Enabled) {
                        _newValuesDelayTimer.Start();
                    }
                    break;
                case eTelegram.eObcCoollantTemp:
                    // The value is read from Data[2], so a message shorter than three bytes is
                    // logged and dropped. The byte is stored as a plain decimal string; for
                    // example, 0x5A becomes "90".
                    if (tIBusMessage.Data.Count < 3) {
                        Logger.Log(new LogMessage(
                            string.Format(
                                "Messagelength is incompatible to ObcLength! Telegram: {0}, Message: {1}",
                                tIBusMessage.TelegramEnum, tIBusMessage.MessageString), eLogLvl.eERROR, senderInfo));
                        break;
                    }
                    _obcSensorList.First(x => x.TelegramEnum == tIBusMessage.TelegramEnum && x.Name.Contains("OBC_COOLANTTEMP")).Value = Convert.ToString(tIBusMessage.Data[2]);
                    Logger.Log(new LogMessage(string.Format("Check Condition --> got Enum: '{0}' --> got new OBC Info. Value: {1}", tIBusMessage.TelegramEnum, tIBusMessage.Data[2]), eLogLvl.eINFO2, senderInfo));
                    if (!_newValuesDelayTimer.Enabled) {
                        _newValuesDelayTimer.Start();
                    }
                    break;
            }

            // Starts a pass only when the worker is idle, at least one sensor is flagged and
            // PiIsActive is set. Otherwise the flags stay set until a later call finds these
            // conditions.
            if (!_worker.IsBusy) {
                if (_obcSensorList.FirstOrDefault(x => x.ValueChanged) != null &&
                    PiIsActive) {
                    _worker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// One pass: make sure there is a connection, wait until Enabled is set and a sensor is
        /// flagged, then send all flagged values and end. Nothing in here restarts the worker.
        /// </summary>
        private void _workerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs) {
            if (sender == null) throw new ArgumentNullException("sender");
            string senderInfo = CLASS_NAME + ".WorkerOnDoWork";
            CheckConnectionAndConnect();
            // If the link is still down after CheckConnectionAndConnect, the pass tries Connect
            // once more and ends, so values are only sent by a later pass.
            if (!_sshUser.IsConnected) {
                (sender as BackgroundWorker).ReportProgress(0,
                    new LogMessage(
                        string.Format("SSH Session not yet Online --> Try to connect to {0}",
                            _sshUser.ConnectionInfo.Host),
                        eLogLvl.eERROR, senderInfo));
                _sshUser.Connect();
                (sender as BackgroundWorker).ReportProgress(0,
                    new LogMessage("Connected OBC SSH Session",
                        eLogLvl.eINFO1, senderInfo));
                return;
            }

            while (Enabled == false || _obcSensorList.FirstOrDefault(x => x.ValueChanged) == null) Thread.Sleep(100);

            (sender as BackgroundWorker).ReportProgress(0,
                new LogMessage("Got Enable Condition --> Start Action", eLogLvl.eINFO1, senderInfo));
            // Each batch is one xbmc-send command to the SSH host on port 9777, with one --action
            // per sensor.
            string action = string.Format("xbmc-send --host={0} --port=9777 ", _sshUser.ConnectionInfo.Host);
            int i = 0;
            foreach (ObcSensor obcSensor in _obcSensorList.FindAll(x => x.ValueChanged)) {
                // The flag is cleared before the value is read, so a value that a new telegram
                // sets meanwhile flags the sensor again and is sent on the next pass.
                obcSensor.ValueChanged = false;
                // Name and value are escaped because they sit inside double quotes on a shell
                // command line.
                action += string.Format(" --action=\"SetProperty({0},{1},10000)\"", EscapeForShell(obcSensor.Name),
                    EscapeForShell(obcSensor.Value), obcSensor.Unit);
                // i is checked before it is incremented, so the first command carries seven
                // actions and each later one carries six. With 13 flagged sensors, this check
                // sends one command of 7 and then one of 6.
                if (i >= 6) {
                    _sshUser.RunCommand(action);
                    action = string.Format("xbmc-send --host={0} --port=9777 ", _sshUser.ConnectionInfo.Host);
                    i = 0;
                }
                i++;
            }
            // Sends the actions left over after the last full batch.
            _sshUser.RunCommand(action);
            (sender as BackgroundWorker).ReportProgress(0,
                new LogMessage(action, eLogLvl.eINFO1, senderInfo));
            // The result goes to the shared completion handler.
            doWorkEventArgs.Result = "done --> Ready to start over";
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for the other characters are not
        /// escaped again; for example, a"$b becomes a\"\$b. Null stays null and is formatted as
        /// empty text.
        /// </summary>
        private static string EscapeForShell(string value) {
            if (value == null) {
                return null;
            }
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        /// <summary>
        /// Entry point for named commands. "Refresh" and "Reset" take a sensor name or "ALL" as
        /// paramz, which is trimmed first; any other method name returns "ERROR".
        /// </summary>
        public string ExecuteMethode(string methodeName, string paramz) {
            string senderInfo = CLASS_NAME + ".ExecuteMethode";
            paramz = paramz.Trim();
            Logger.Log(new LogMessage(
                string.Format("got Methode: '{0}' param: '{1}'", methodeName, paramz), eLogLvl.eINFO2, senderInfo));
            // The match is exact and case-sensitive, so "refresh" falls through to "ERROR".
            switch (methodeName) {
                case "Refresh":
                    return RefreshObcValues(paramz);
                case "Reset":
                    return ResetObcValues(paramz);
            }
            return "ERROR";
        }

        /// <summary>
        /// Maps a sensor name to its bus reset telegram. It returns "OK" in every case, including
        /// unknown names, which are only logged.
        /// </summary>
        private string ResetObcValues(string obcValue) {
            string senderInfo = CLASS_NAME + ".ResetObcValues";
            switch (obcValue) {
                case "OBC_CONS1":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetConsumption1),
                            "",
                            ""));
                    break;
                case "OBC_CONS2":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetConsumption2),
                            "",
                            ""));
                    break;
                case "OBC_AVGSPEED":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetAvgSpeed),
                            "", ""));
                    break;
                case "OBC_DIST":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetDistance),
                            "",
                            ""));
                    break;
                // The stopwatch entry queues the stopwatch request telegram, the same one the
                // "ALL" list ends with.
                case "OBC_STPWTCH":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqStopWatch),
                        "", ""));
                    break;
                case "OBC_TIMER1":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetTimer1),
                            "", ""));
                    break;
                case "OBC_TIMER2":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetTimer2),
                            "", ""));
                    break;
                // Seven telegrams with a 300 JobWait between each pair. They run in this order on
                // _workerJson rather than through the shared job queue.
                case "ALL":
                    List<iJob> allJobList = new List<iJob> {
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetConsumption1),
                            "",
                            ""),
                        new JobWait("wait to send OBC_CONS2", 300),
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetConsumption2),
                            "",
                            ""),
                        new JobWait("wait to send OBC_AVGSPEED", 300),
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetAvgSpeed),
                            "",
                            ""),
                        new JobWait("wait to send OBC_DIST", 300),

                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetDistance),
                            "",
                            ""),
                        new JobWait("wait to send PBC_TIMER1", 300),
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetTimer1),
                            "",
                            ""),
                        new JobWait("wait to send PBC_TIMER2", 300),
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcResetTimer2),
                            "",
                            ""),

                        new JobWait("wait to send OBC_STPWTCH", 300),
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(eTelegram.eObcReqStopWatch),
                            "", "")
                    };
                    // Enabled is set before the list starts, which also lets a waiting _worker
                    // pass go on once a sensor is flagged. While _workerJson is busy, the list is
                    // appended instead of starting a second run.
                    if (!_workerJson.IsBusy) {
                        Enabled = true;
                        _workerJson.RunWorkerAsync(allJobList);
                    } else {
                        AppendToWorkerJobList(allJobList);
                    }

                    break;
                default:
                    Logger.Log(new LogMessage("cant handle param: '" + obcValue + "'",
                        eLogLvl.eWARNING, senderInfo));
                    break;
            }
            return "OK";
        }

        /// <summary>
        /// For an exact, case-sensitive name match, returns the cached value plus unit, read before
        /// the request is queued, so the reply only shows up in a later call. With no match, it
        /// returns "OK".
        /// </summary>
        private string RefreshObcValues(string obcValue) {
            string senderInfo = CLASS_NAME + ".ResetObcValues";
            string returnValue = "OK";
            ObcSensor foundObcSensor = _obcSensorList.FirstOrDefault(x => x.Name == obcValue);
            if (foundObcSensor != null) {
                returnValue = (foundObcSensor.Value + foundObcSensor.Unit);
            }
            switch (obcValue) {
                case "OBC_CONS1":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcReqConsumption1),
                            "",
                            ""));
                    break;
                case "OBC_CONS2":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcReqConsumption2),
                            "",
                            ""));
                    break;
                case "OBC_RANGE":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcReqRange),
                            "", ""));
                    break;
                case "OBC_DIST":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcReqDistance),
                            "",
                            ""));
                    break;
                case "OBC_ARRIV":
                    AddJobToQueue(
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(
                                eTelegram.eObcReqArrivalTime),
                            "",
                            ""));
                    break;
                case "OBC_AVGSPEED":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqAvgSpeed),
                        "", ""));
                    break;
                case "OBC_LIMIT":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqLimit),
                        "",
                        ""));
                    break;
                case "OBC_OUTTEMP":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqOutSideTemp),
                        "",
                        ""));
                    break;
                case "OBC_DATE":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqDate),
                        "",
                        ""));
                    break;
				case "OBC_FUELLEVEL":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqFuelLevel),
                        "",
                        ""));
                    break;
				case "OBC_COOLANTTEMP":
                    AddJobToQueue(new JobSendMessage(
                        IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqCoollantTemp),
                        "",
                        ""));
                    break;
                // Eleven requests separated by ten 300 JobWait entries, run by _workerJson. The
                // list is started or appended the same way as in ResetObcValues.
                case "ALL":
                    List<iJob> allJobList = new List<iJob> {
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqDate),
                            "",
                            ""),
                        new JobWait("wait to send OBC_DATE", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqOutSideTemp),
                            "",
                            ""),
                        new JobWait("wait to send OBC_CONS1", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqConsumption1),
                            "",
                            ""),
                        new JobWait("wait to send OBC_CONS2", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqConsumption2),
                            "",
                            ""),
                        new JobWait("wait to send OBC_RANGE", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqRange),
                            "",
                            ""),
                        new JobWait("wait to send OBC_DIST", 300),
                        new JobSendMessage(
                            IBusMessageHelper.GetTelegram(eTelegram.eObcReqDistance),
                            "",
                            ""),
                        new JobWait("wait to send OBC_ARRIV", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqArrivalTime),
                            "",
                            ""),
                        new JobWait("wait to send OBC_AVG_SPEED", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqAvgSpeed),
                            "",
                            ""),
                        new JobWait("wait to send OBC_LIMIT", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqLimit),
                            "",
                            ""),
                        new JobWait("wait to send OBC_FUELLEVEL", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqFuelLevel),
                            "",
                            ""),
                        new JobWait("wait to send OBC_COOLANTTEMP", 300),
                        new JobSendMessage(IBusMessageHelper.GetTelegram(
                            eTelegram.eObcReqCoollantTemp),
                            "",
                            "")
                    };
                    if (!_workerJson.IsBusy) {
                        Logger.Log(new LogMessage("Start Worker", eLogLvl.eINFO2, senderInfo));
                        Enabled = true;
                        _workerJson.RunWorkerAsync(allJobList);
                    }
                    else {
                        Logger.Log(new LogMessage("Worker is busy --> append Joblist", eLogLvl.eINFO2, senderInfo));
                        AppendToWorkerJobList(allJobList);
                    }
                    break;
                // Unknown names are only logged; the call still returns returnValue, which stays
                // "OK" unless a sensor has that name.
                default:
                    Logger.Log(new LogMessage("cant handle param: '" + obcValue + "'",
                        eLogLvl.eWARNING, senderInfo));
                    break;
            }
            return returnValue;
        }
        #endregion
    }
}
