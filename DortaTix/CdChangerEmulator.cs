/*
 * Emulates a CD changer for a radio on an IBus-style bus reached through a TCP relay server.
 * Connect opens the relay's fixed port, sends a hello, reads back a session port and reconnects on
 * it. It then starts an asynchronous receive chain (8-byte header, then body) and a ping timer.
 * Received telegrams go into a locked queue drained by a BackgroundWorker, which answers with
 * Init, State, Alive or fixed replies; all of these go out through DoJob and Send. Two timers, a
 * one-second Init retry and a periodic State resend, are driven by CarIsUnlocked, IgnitionState
 * and CdChangerOnline. Timer threads, socket callbacks, the worker and tasks all read and write
 * the same fields, and Start must run first so that a stream exists before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DradeRix;
using DradeRix.Enum;
using DradeRix.Job;
using Timer = System.Timers.Timer;

namespace DortaTix
{
    /// <summary>
    /// Holds the relay connection, the radio session flags and four timers, and changes to the
    /// public flags drive when Init and State frames are sent.
    /// </summary>
    public class CdChangerEmulator : ConfigBase
    {
        /// <summary>
        /// Read once at construction; Connect parses it with IPAddress.Parse, so it must be a
        /// literal IP address, or the first connect throws and goes into Reconnect.
        /// </summary>
        private readonly string _openBmAdress = Config.OpenBMAddress;
        /// <summary>
        /// Connect sets this to the relay's hello port on every call and then overwrites it with
        /// the session port from the hello reply, so after a successful connect it holds the
        /// session port.
        /// </summary>
        private int _openBmPort = 4287;
        /// <summary>
        /// Interval in milliseconds of the ping timer, which restarts after each ping.
        /// </summary>
        private const int _clientPingTime = 3000;
        /// <summary>
        /// Limit on _clientRetryCounter checked by both Reconnect and the ping timer; once the
        /// counter exceeds it, neither retries nor pings continue.
        /// </summary>
        private const int _clientRetryPing = 3;
        /// <summary>
        /// Connect sets this to 0 on success and Reconnect increments it before each try. From 0,
        /// calls with counter 0, 1, 2 and 3 try again, and the next call sees 4 &gt; 3 and gives
        /// up. From the initial 1 there are three tries.
        /// </summary>
        private int _clientRetryCounter = 1;

        /// <summary>
        /// Replaced on every connect; Send writes to it and the receive chain reads from it.
        /// </summary>
        private NetworkStream _networkStream;
        private Timer _openBmAliveTimer;
        private TcpClient _tcpClient;
        private BackgroundWorker _workerRecieveMessage;
        /// <summary>
        /// Track number placed last in each State frame. Next adds one, Prev subtracts one with
        /// byte wraparound (0 - 1 gives 255), and State resets it to 1 after sending any value of
        /// 0x98 or more.
        /// </summary>
        private byte _trackCounter = 1;

        #region Properties
        
        private bool _piIsPlay;
        public bool PiIsPlay
        {
            get { return _piIsPlay; }

            set
            {
                // Equal values return early, so repeated Play telegrams send no extra State frame.
                if (_piIsPlay == value)
                    return;

                Logger.Log(new LogMessage("old Value: '" + _piIsPlay + "' new value: '" + value + "'", eLogLvl.eDEBUG, CLASS_NAME + ".PropPiIsPlay"));

                _piIsPlay = value;
                RaiseOnPropertyChanged("PiIsPlay");
                // Sends a State frame at once with the new play flag; building it also restarts
                // the periodic resend timer.
                DoJob(State());
            }
        }

        private bool _carIsUnlocked;
        public bool CarIsUnlocked
        {
            get { return _carIsUnlocked; }

            set
            {
                if (_carIsUnlocked == value)
                    return;

                Logger.Log(new LogMessage("old Value: " + _carIsUnlocked + " new value: " + value, eLogLvl.eDEBUG, CLASS_NAME + ".CarIsUnlocked"));

                _carIsUnlocked = value;
                // No change notification is raised here; the lock handler decides whether to start
                // or stop communication.
                OnCarLockStateStateChanged();
            }
        }

        private eIgnition _ignitionState;
        public eIgnition IgnitionState
        {
            get { return _ignitionState; }

            set
            {
                if (_ignitionState == value)
                    return;

                Logger.Log(new LogMessage("old Value: " + _ignitionState + " new value: " + value, eLogLvl.eDEBUG, CLASS_NAME + ".IgnitionState"));

                _ignitionState = value;
                // Only real changes reach the handler, so setting the same ignition value again
                // does not restart the Init retries.
                OnIgnitionStateChanged();
            }
        }

        /// <summary>
        /// Becomes true when the radio requests the state (eRadCdReqState) and false when the car
        /// is locked with ignition off. The Init retry timer stops retrying while it is true.
        /// </summary>
        private bool _cdChangerOnline;
        public bool CdChangerOnline
        {
            get { return _cdChangerOnline; }

            set
            {
                if (_cdChangerOnline == value)
                    return;

                Logger.Log(new LogMessage("old Value: " + _cdChangerOnline + " new value: " + value, eLogLvl.eDEBUG, CLASS_NAME + ".CdChangerOnline"));

                _cdChangerOnline = value;
                RaiseOnPropertyChanged("CdChangerOnline");
            }
        }

        /// <summary>
        /// Number of Init retries sent by the start timer; capped at 5, and reset to 0 on ignition
        /// on and on every state request.
        /// </summary>
        private int _counterInit;

        #endregion

        /// <summary>
        /// Type name used as the prefix of every log sender string.
        /// </summary>
        private readonly string CLASS_NAME;
        /// <summary>
        /// Ticks after 1 s; its handler stops it first and starts it again only when another retry
        /// is due, so ticks never overlap.
        /// </summary>
        private readonly Timer _timerStartCommunication;
        /// <summary>
        /// Interval is 10035 * 2 = 20070 ms between periodic State resends.
        /// </summary>
        private readonly Timer _timerSendResponseToRadio;

        /// <summary>
        /// Only wires handlers; no timer runs and no connection exists until Start is called.
        /// </summary>
        public CdChangerEmulator()
        {
            CLASS_NAME = typeof(CdChangerEmulator).ToString();
            _openBmAliveTimer = new Timer(_clientPingTime);
            _openBmAliveTimer.Elapsed += this._openBMAliveTimer_Elapsed;

            _workerRecieveMessage = new BackgroundWorker();
            _workerRecieveMessage.DoWork += this._workerRecieveMessage_DoWork;

            // Enables progress reports, which _worker_ProgressChanged turns into log entries.
            _workerRecieveMessage.WorkerReportsProgress = true;
            _workerRecieveMessage.ProgressChanged += this._worker_ProgressChanged;
            _workerRecieveMessage.RunWorkerCompleted += this._worker_RunWorkerCompleted;

            _timerStartCommunication = new Timer(1000);
            _timerSendResponseToRadio = new Timer(10035 * 2);
            _timerSendResponseToRadio.Elapsed += this._timerSendResponseToRadio_Elapsed;

            _timerStartCommunication.Elapsed += this._timerStartCommunication_Elapsed;
        }

        /// <summary>
        /// Blocks while Connect runs, including the hello exchange and any 2 s reconnect pauses.
        /// Alive and Init are then sent on the new session, and the one-second retry timer keeps
        /// sending Init until the radio answers.
        /// </summary>
        public void Start()
        {
            string senderInfo = CLASS_NAME + ".Start";

            Logger.Log(new LogMessage("Start CdChanger", eLogLvl.eINFO0, senderInfo));
            Connect();
            DoJob(Alive());
            DoJob(Init());
            _timerStartCommunication.Start();
        }



        private void _timerStartCommunication_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string senderInfo = CLASS_NAME + "._timerStartCommunication_Elapsed";

            // Stopped on entry, so every early return below leaves retrying switched off until
            // something starts the timer again.
            _timerStartCommunication.Stop();

            if (!CarIsUnlocked)
            {
                Logger.Log(new LogMessage("Car Locked --> Stop sending Init", eLogLvl.eINFO0, senderInfo));
                return;
            }

            if (CdChangerOnline)
            {
                Logger.Log(new LogMessage("CdChanger in Session --> Stop sending Init", eLogLvl.eINFO0, senderInfo));
                return;
            }
            
            // Trace with _counterInit at 0: ticks one to five send Init and State with the counter
            // at 1 to 5, and the sixth tick, about 6 s after start, gives up.
            if (_counterInit < 5)
            {
                _counterInit++;
                Logger.Log(new LogMessage("CdChanger not yet in Session --> Send Init " + _counterInit + "th time", eLogLvl.eINFO0, senderInfo));
                DoJob(Init());
                DoJob(State());
            }

            else
            {
                Logger.Log(new LogMessage("No Response --> giving Up", eLogLvl.eINFO0, senderInfo));
                // State restarts the periodic response timer, so giving up has to stop it here, or
                // State frames would keep going out every 20 s.
                _timerSendResponseToRadio.Stop();
                return;
            }

            _timerStartCommunication.Start();

        }

        private void _timerSendResponseToRadio_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            string senderInfo = CLASS_NAME + "._timerSendResponseToRadio_Elapsed";

            // Sending the state below restarts this timer through State, so when the ignition is
            // off the timer is stopped again in the else branch.
            _timerSendResponseToRadio.Stop();
            // Sent with priority byte 1, as DoJob maps highPrio to 1.
            DoJob(State(), true);
            if (this.IgnitionState != eIgnition.Off)
            {
                Logger.Log(new LogMessage("Time to send new Response --> Restart Timer", eLogLvl.eINFO0, senderInfo));
                _timerSendResponseToRadio.Start();
            }
            else
            {
                Logger.Log(new LogMessage(string.Format("Ignition: {0} --> stop Timer", this.IgnitionState), eLogLvl.eINFO0, senderInfo));
                _timerSendResponseToRadio.Stop();
            }
        }

        /// <summary>
        /// Unlocking while offline restarts the Init sequence at once. Locking with ignition Off
        /// stops the periodic State and marks the session offline. With ignition on, locking
        /// changes nothing.
        /// </summary>
        private void OnCarLockStateStateChanged()
        {
            string senderInfo = CLASS_NAME + ".OnCarLockStateStateChanged";

            if (CarIsUnlocked && !CdChangerOnline)
            {
                Logger.Log(new LogMessage("Car Unlocked --> restart Communication", eLogLvl.eINFO0, senderInfo));
                DoJob(Init());
                // _counterInit is not reset here, so the number of further retries depends on how
                // many earlier rounds already ran.
                _timerStartCommunication.Start();
            }

            else if (!CarIsUnlocked && IgnitionState == eIgnition.Off)
            {
                Logger.Log(new LogMessage("Car Locked and Ignition OFF--> stop Communication", eLogLvl.eINFO0, senderInfo));
                _timerSendResponseToRadio.Stop();
                CdChangerOnline = false;
            }
            else if (IgnitionState != eIgnition.Off)
                Logger.Log(new LogMessage("Ignition on --> nothing to do", eLogLvl.eINFO0, senderInfo));
        }

        private void OnIgnitionStateChanged()
        {
            string senderInfo = CLASS_NAME + ".OnIgnitionStateChanged";

            // Ignition Off only stops the periodic resend; the session flag stays as it is.
            if (IgnitionState == eIgnition.Off)
            {
                if (_timerSendResponseToRadio.Enabled)
                {
                    Logger.Log(new LogMessage("Ignition Off --> stop _timerSendResponseToRadio", eLogLvl.eINFO0, senderInfo));
                    _timerSendResponseToRadio.Stop();
                }
            }
            else if (!CdChangerOnline && !_timerStartCommunication.Enabled)
            {
                Logger.Log(new LogMessage("Ignition " + IgnitionState + " --> start TimerRadioRequestTimeOut", eLogLvl.eINFO0, senderInfo));
                // Any ignition value other than Off, while offline and not already retrying,
                // restarts the count so five fresh Init rounds follow. The first round is sent one
                // second later, not at once.
                _counterInit = 0;
                _timerStartCommunication.Start();
            }
        }

        ~CdChangerEmulator()
        {
            string senderInfo = CLASS_NAME + ".dtor";

            Logger.Log(new LogMessage("Quit CdChangerEmulator --> Cancel Thread", eLogLvl.eWARNING, senderInfo));
            // The finalizer runs on the finalizer thread; it sends a disconnect only over a
            // connection that is still open.
            if (_workerRecieveMessage.IsBusy)
                _workerRecieveMessage.CancelAsync();

            // Connected reflects the last socket operation, so a connection that dropped without a
            // failed read or write can still pass this check.
            if (_tcpClient != null && _tcpClient.Connected)
            {
                Logger.Log(new LogMessage("Send DisconnectMessage ", eLogLvl.eINFO0, senderInfo));
                Send(new DisconnectMessage());
            }
        }



        /// <summary>
        /// Hooks and starts mTestTimer, which after 5 s feeds a fixed series of telegrams into the
        /// receive queue as if they came from the relay.
        /// </summary>
        private void TestFunction()
        {
            mTestTimer.Elapsed += mTestTimer_Elapsed;
            mTestTimer.Start();
        }

        private Timer mTestTimer = new Timer(5000);

        /// <summary>
        /// Runs on the timer thread and sleeps between messages, about 95 s in all (5000 + 19000 +
        /// 20500 + 25500 + 25000 ms). Each message takes the same queue-and-worker path as real
        /// traffic.
        /// </summary>
        private void mTestTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            mTestTimer.Stop();
            AddNewRecievedMessage(new IBusMessage(0x80, 0xBF, new[] { (byte)17, Convert.ToByte(1) }.ToList()));
            Thread.Sleep(5000);
            AddNewRecievedMessage(new IBusMessage(0x68, 0x18, new[] { (byte)0x38, Convert.ToByte(0), Convert.ToByte(0) }.ToList()));
            Thread.Sleep(19000);
            AddNewRecievedMessage(new IBusMessage(0x68, 0x18, new[] { (byte)0x38, Convert.ToByte(0), Convert.ToByte(0) }.ToList()));
            Thread.Sleep(19000 + 1500);
            AddNewRecievedMessage(new IBusMessage(0x68, 0x18, new[] { (byte)0x38, Convert.ToByte(0), Convert.ToByte(0) }.ToList()));
            Thread.Sleep(25000 + 500);
            AddNewRecievedMessage(new IBusMessage(0x68, 0x18, new[] { (byte)0x38, Convert.ToByte(0), Convert.ToByte(0) }.ToList()));
            Thread.Sleep(25000);
            AddNewRecievedMessage(new IBusMessage(0x80, 0xBF, new[] { (byte)17, Convert.ToByte(0) }.ToList()));
        }

        #region BackgroundWorker

        private void AddNewRecievedMessage(iIBusMessage tMessage)
        {
            // The queue is filled from the socket callback thread and emptied on the worker
            // thread, under its lock. If the worker is busy, it picks up the new item on its next
            // loop pass, or _worker_RunWorkerCompleted starts it again.
            lock (_recievedIBusMessages)
            {
                _recievedIBusMessages.Enqueue(tMessage);

                // IsBusy is checked under the same lock that _worker_RunWorkerCompleted uses, so
                // RunWorkerAsync, which throws if the worker is already running, is not started
                // twice from these two places.
                if (!_workerRecieveMessage.IsBusy)
                    _workerRecieveMessage.RunWorkerAsync();
            }
        }

        /// <summary>
        /// FIFO, so telegrams are handled in arrival order; every access except the loop's Count
        /// check happens under a lock on the queue itself.
        /// </summary>
        private readonly Queue<iIBusMessage> _recievedIBusMessages = new Queue<iIBusMessage>();

        private void _workerRecieveMessage_DoWork(object sender, DoWorkEventArgs e)
        {
            string senderInfo = CLASS_NAME + "._workerRecieveMessage_DoWork";

            // A single worker run drains every queued message; telegrams that neither switch
            // handles are skipped.
            while (_recievedIBusMessages.Count > 0)
            {
                iIBusMessage msg;
                // Only the dequeue is locked, so handling a telegram (which can send frames and
                // sleep) never blocks the socket callback that enqueues.
                lock (_recievedIBusMessages)
                    msg = _recievedIBusMessages.Dequeue();

                // Only the listed telegrams are logged; all others pass through silently.
                switch (msg.TelegramEnum)
                {
                    case eTelegram.eRadCdStop:
                    case eTelegram.eRadCdPlay:
                    case eTelegram.eRadCdPause:
                    case eTelegram.eRadCdNext:
                    case eTelegram.eRadCdPrev:
                    case eTelegram.eRadCdRegAlive:
                    case eTelegram.eRadCdM7F1:
                    case eTelegram.eRadGtLcdClear_NoDisplayRequired:
                    case eTelegram.eRadCdReqState:
                        Logger.Log(new LogMessage("CDC new Message: " + msg.TelegramEnum + " " + msg.MessageString, msg.TelegramEnum == eTelegram.eNoTelegram ? eLogLvl.eDEBUG : eLogLvl.eINFO0, senderInfo));
                        break;
                }

                switch (msg.TelegramEnum)
                {
                    // A display clear while offline starts the Init sequence again, the same way
                    // an unlock does.
                    case eTelegram.eRadGtLcdClear_NoDisplayRequired:
                        if(!CdChangerOnline)
                        {
                            DoJob(Init());
                            _timerStartCommunication.Start();
                        }
                        break;
                     
                    case eTelegram.eRadCdPause:
                    case eTelegram.eRadCdStop:
                        // Goes through the property, so a State frame goes out only when the play
                        // flag actually changes.
                        PiIsPlay = false;
                        break;
                    case eTelegram.eRadCdPlay:
                        PiIsPlay = true;
                        break;
                    case eTelegram.eRadCdNext:
                        // The delayed task reads _trackCounter about 300 ms later, after the
                        // increment below. With the counter at 5, Next sends track 6.
                        SendStateDelayed();
                        _trackCounter += 1;
                        break;
                    case eTelegram.eRadCdPrev:
                        // Decrements before scheduling; with the counter at 3, Prev sends track 2.
                        _trackCounter -= 1;
                        SendStateDelayed();
                        break;
                    case eTelegram.eRadCdM7F1:
                        DoJob(M7F1Answer());
                        break;
                    case eTelegram.eRadCdRegAlive:
                        DoJob(Alive());
                        break;
                    case eTelegram.eRadCdReqState:
                        // A state request proves the radio is talking, so the retry count restarts
                        // and the next start-timer tick sees CdChangerOnline and stops retrying.
                        _counterInit = 0;
                        // Also restarts the 20070 ms resend timer inside State.
                        DoJob(State(), true);
                        if (!CdChangerOnline)
                        {
                            Logger.Log(new LogMessage("CdChanger in Session", eLogLvl.eINFO0, senderInfo));
                            CdChangerOnline = true;
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private void SendStateDelayed()
        {
            string senderInfo = CLASS_NAME + ".SendStateDelayed";

            // Runs on the thread pool so the worker is not held for the 300 ms sleep. forcePlay
            // makes the frame report playing whatever PiIsPlay holds.
            var t = new Task(() =>
            {
                int timeOut = 300;
                Logger.Log(new LogMessage(string.Format("send play state delayed: '{0}'ms", timeOut), eLogLvl.eINFO0, senderInfo));
                Thread.Sleep(timeOut);
                DoJob(State(true));
                Logger.Log(new LogMessage(string.Format("sent play state delayed: '{0}'ms", timeOut), eLogLvl.eDEBUG, senderInfo));
            });
            t.Start();
            // Runs only when the task faulted and only logs the exception; no retry follows.
            t.ContinueWith((task) =>
            {
                Logger.Log(new LogMessage(string.Format("Error executing sending play state: {0}", task.Exception), eLogLvl.eERROR, senderInfo));
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        private void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Casts with as, so a UserState of any other type is passed on as null.
            Logger.Log(e.UserState as LogMessage);
        }

        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            string senderInfo = CLASS_NAME + ".Worker_RunWorkerCompleted";

            // Cancelled, error and result are mutually exclusive here; each outcome is only
            // logged.
            if (e.Cancelled)
            {
                Logger.Log(new LogMessage("canceled Worker", eLogLvl.eERROR, senderInfo));
            }
            else if (e.Error != null)
            {
                Logger.Log(new LogMessage(sender + " ErrorMessage: " + e.Error.Message + " CallStack: " + e.Error.StackTrace + " Source: " + e.Error.Source + " Methode: " + e.Error.TargetSite + e.Error, eLogLvl.eERROR, senderInfo));
            }
            else if (e.Result != null)
                Logger.Log(new LogMessage(e.Result.ToString(), eLogLvl.eINFO0, senderInfo));

            lock (_recievedIBusMessages)
            {
                // Covers messages enqueued after DoWork's last Count check but before IsBusy went
                // false, which AddNewRecievedMessage skipped because the worker still looked busy.
                if (_recievedIBusMessages.Count > 0 && !_workerRecieveMessage.IsBusy)
                    _workerRecieveMessage.RunWorkerAsync();
            }
        }

        #endregion

        #region connect Open BM server

        public void Stop()
        {
            // Only closes the stream and client; the timers and the worker keep their state.
            if (_networkStream != null)
            {
                _networkStream.Close();
                _networkStream.Flush();
            }

            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
        }

        /// <summary>
        /// Plain bool, not a lock; a call made while it is set returns false at once without
        /// touching the connection.
        /// </summary>
        private bool mSemaphoreReconnect;
        /// <summary>
        /// Closes the current stream and client after a 2 s pause and counts the attempt. It then
        /// calls Connect and reports whether the new client is connected. Because Connect calls
        /// Reconnect again on failure, the tries nest up to the retry limit.
        /// </summary>
        private bool Reconnect()
        {
            string senderInfo = CLASS_NAME + ".Reconnect";
            Logger.Log(new LogMessage("Reconnect", eLogLvl.eWARNING, senderInfo));

            if (mSemaphoreReconnect)
            {
                Logger.Log(new LogMessage("Reconnect in Action --> return", eLogLvl.eWARNING, senderInfo));
                return false;
            }
            mSemaphoreReconnect = true;

            // Waits between tries, so every failed attempt costs at least 2 s on the calling
            // thread, which may be a timer, the worker or Start.
            Thread.Sleep(2000);

            if (_networkStream != null)
            {
                _networkStream.Close();
                _networkStream.Dispose();
            }
            // _tcpClient must already exist, so Reconnect needs Connect to have run at least once.
            _tcpClient.Close();

            if (_clientRetryCounter > _clientRetryPing)
            {

                Logger.Log(new LogMessage(string.Format("Tried to Reconnect {0} times, giving up", _clientRetryCounter), eLogLvl.eWARNING, senderInfo));
                return false;
            }
            _clientRetryCounter++;

            //try a new connection; the flag is cleared first, so a failed Connect can call
            //Reconnect for the next try
            mSemaphoreReconnect = false;
            Connect();
            mSemaphoreReconnect = false;
            // Connect replaced _tcpClient, so this reports the newest client, which may come from
            // a nested retry.
            return _tcpClient.Connected;
        }


        /// <summary>
        /// Two-step handshake: the first socket only carries the hello and its reply, and the
        /// second socket, on the session port, carries all traffic. The receive chain and ping
        /// timer start only after the second connect succeeds.
        /// </summary>
        private void Connect()
        {
            string senderInfo = CLASS_NAME + ".Connect";
            Logger.Log(new LogMessage("Start CdChangerEmulator", eLogLvl.eWARNING, senderInfo));
            // A fresh client per call, because a closed TcpClient cannot be connected again.
            _tcpClient = new TcpClient();
            _openBmPort = 4287;

            Logger.Log(new LogMessage("Try to connect OpenBmServer @ " + _openBmAdress + ":" + _openBmPort, eLogLvl.eWARNING, senderInfo));


            try
            {
                _tcpClient.Connect(IPAddress.Parse(_openBmAdress), _openBmPort);
                _networkStream = _tcpClient.GetStream();

                // Goes through Send, then blocks on a read with a 100 ms timeout; a missing reply
                // throws into the catch below.
                int hiMessagePort = SendHiOpenBM();
                Logger.Log(new LogMessage("Connected to " + _openBmAdress + ":" + _openBmPort + " --> got new Port! Have to Reconnect to Port: " + hiMessagePort, eLogLvl.eWARNING, senderInfo));
                _openBmPort = hiMessagePort;

                // The hello socket is shut down and its stream closed before the session connect,
                // so only one relay socket stays open.
                _tcpClient.Client.Shutdown(SocketShutdown.Both);
                _tcpClient.Client.Disconnect(false);

                _networkStream.Close();
                _networkStream.Dispose();
                //connect
                Logger.Log(new LogMessage("Try to connect @ " + _openBmAdress + ":" + _openBmPort, eLogLvl.eWARNING, senderInfo));


                // This constructor connects at once and, unlike the first connect, also accepts a
                // host name.
                _tcpClient = new TcpClient(_openBmAdress, _openBmPort);
                _networkStream = _tcpClient.GetStream();

                Logger.Log(new LogMessage("CdChangerEmulator Online", eLogLvl.eINFO0, senderInfo));
                // A successful session resets the retry budget for later drops.
                _clientRetryCounter = 0;

                StartRecieve();
                _openBmAliveTimer.Start();
            }
            catch (Exception e)
            {
                Logger.Log(new LogMessage(
                    string.Format("No Server available @ {0}:{1} {2} time; Exception: {3}  + Callstack: {4}"
                    , _openBmAdress, _openBmPort, _clientRetryCounter, e.Message, e.InnerException), eLogLvl.eERROR, senderInfo));
                // Any failure in either step, including the hello read timeout or a bad address,
                // leads into Reconnect, which calls Connect again.
                Reconnect();
                return;
            }
        }

        /// <summary>
        /// Aktives Warten auf neue Nachrichten von der PIB Seite
        /// </summary>
        private void StartRecieve()
        {
            // Starts one asynchronous read of an 8-byte header into a new AsyncIBusMessageResult.
            // The header and body callbacks call this again after each frame, which keeps the
            // receive chain going.
            string senderInfo = CLASS_NAME + ".StartRecive";

            // Returns without a read, so after a disconnect nothing receives until Connect starts
            // a new chain.
            if (!_tcpClient.Connected)
            {
                return;
            }

            try
            {
                // 8 is the header size that GetMessageFromOpenHeader expects.
                var streamObject = new AsyncIBusMessageResult(_networkStream, 8, "");
                _networkStream.BeginRead(streamObject.Buffer, 0, streamObject.NumberOfBytesToRead, new AsyncCallback(HandleRecieveHeader), streamObject);
            }
            catch (Exception e)
            {
                Logger.Log(new LogMessage("Error BeginRead Exception: " + e.Message, eLogLvl.eERROR, senderInfo));
            }
        }

        private void HandleRecieveHeader(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }

            string senderInfo = CLASS_NAME + ".HandleRecieveHeader";

            // The state object carries the buffer, the byte counts and the stream this read was
            // started on.
            var streamObject = (AsyncIBusMessageResult)asyncResult.AsyncState;

            NetworkStream netStream = streamObject.NetworkStream;

            // A short read goes on into the same buffer, so the header is handled once the full 8
            // bytes are in. When the relay closed the session the receive chain ends, and the next
            // ping meets the broken session and reconnects.
            if (!streamObject.EndRead(asyncResult, new AsyncCallback(HandleRecieveHeader)))
            {
                return;
            }
            if (streamObject.BytesRead == streamObject.NumberOfBytesToRead)
            {
                iIBusMessage msg = IBusOpenBMConverter.GetMessageFromOpenHeader(streamObject.Buffer);

                // Control frames are dropped here, and reading goes straight on with the next
                // header.
                if (msg is ControlMessage)
                {
                    StartRecieve();
                }
                else if (msg is IBusMessage)
                {
                    // The body length comes from the decoded message and header byte 2. A length
                    // of -1 means there is no body to read, so the next header is read instead.
                    var streamObjectMessage = new AsyncIBusMessageResult(netStream, msg, streamObject.Buffer[2], "");
                    if (streamObjectMessage.NumberOfBytesToRead == -1)
                    {
                        StartRecieve();
                        return;
                    }

                    // The body is read on the same stream; HandleRecievedData queues it and
                    // restarts the header read.
                    netStream.BeginRead(streamObjectMessage.Buffer, 0, streamObjectMessage.NumberOfBytesToRead, new AsyncCallback(HandleRecievedData), streamObjectMessage);
                }
                else
                {
                    StartRecieve();
                    Logger.Log(new LogMessage("MessageType Unhandled: " + msg.GetType().Name, eLogLvl.eDEBUG, senderInfo));
                }
            }
            else
            {
                // A header that ends short after EndRead is discarded, and a new header read
                // starts.
                StartRecieve();
            }

        }

        private void HandleRecievedData(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }

            var streamObject = (AsyncIBusMessageResult)asyncResult.AsyncState;

            // A partial body goes on into the same buffer; a closed session ends the chain.
            if (!streamObject.EndRead(asyncResult, new AsyncCallback(HandleRecievedData)))
            {
                return;
            }
            if (streamObject.BytesRead == streamObject.NumberOfBytesToRead)
            {
                // Source and destination come from the decoded header and the body bytes become
                // the data. The message is queued for the worker, so nothing bus-related runs on
                // this socket thread.
                AddNewRecievedMessage(new IBusMessage(streamObject.IBusMessage.Src, streamObject.IBusMessage.Dst, streamObject.Buffer.ToList()));
            }

            // Reading restarts here once the body is in; the receive chain ends when the client
            // reports that it is disconnected or a read finds the session closed.
            StartRecieve();
        }

        /// <summary>
        /// Converts the message to a relay frame with the given priority byte and writes it
        /// synchronously on the caller's thread. Timers, the worker, tasks and the finalizer all
        /// call this.
        /// </summary>
        private void Send(iIBusMessage tMsg, byte prio = 0)
        {
            string senderInfo = CLASS_NAME + ".Send";

            try
            {
                Logger.Log(new LogMessage("Try to Send Message: " + tMsg.MessageString, tMsg is PingMessage ? eLogLvl.eDEBUG1 : eLogLvl.eDEBUG, senderInfo));

                byte[] msg = IBusOpenBMConverter.ToOpenBMMessage(tMsg, prio);
                // Checks the current client and stream, which Reconnect or Connect may be
                // replacing on another thread.
                if (_tcpClient.Connected && _networkStream != null)
                {
                    _networkStream.Write(msg, 0, msg.Length);
                }
                else
                {
                    Logger.Log(new LogMessage("Stream closed! Error sending Message: " + tMsg.MessageString, eLogLvl.eERROR, senderInfo));
                    if (Reconnect())
                    {
                        Logger.Log(new LogMessage("Resend Message: " + tMsg.MessageString, eLogLvl.eERROR, senderInfo));
                        // The resend goes back through DoJob and Send with priority byte 1, so it
                        // uses the new stream.
                        DoJob(new List<JobSendMessage> { new JobSendMessage(tMsg, String.Empty, String.Empty, ePrio.eHigh) }, true);
                    }
                }

                Logger.Log(new LogMessage(string.Format("Sent Prio: {0} Message: {1}", prio, tMsg.MessageString), tMsg is PingMessage ? eLogLvl.eDEBUG1 : eLogLvl.eDEBUG, senderInfo));
            }
            catch (Exception e)
            {
                Logger.Log(new LogMessage("Error sending Message: " + tMsg.MessageString + "Exception: " + e.Message + "Callstack: " + e.InnerException, eLogLvl.eERROR, senderInfo));
                if (Reconnect())
                {
                    Logger.Log(new LogMessage("Resend Message: " + tMsg.MessageString, eLogLvl.eERROR, senderInfo));
                    DoJob(new List<JobSendMessage> { new JobSendMessage(tMsg, String.Empty, String.Empty, ePrio.eHigh) }, true);
                }
            }
        }

        private int SendHiOpenBM()
        {
            string senderInfo = CLASS_NAME + ".SendHiOpenBM";
            byte[] responseRaw = new byte[8];

            Logger.Log(new LogMessage("Send HiOpenBM", eLogLvl.eINFO0, senderInfo));

            // Send needs _tcpClient and _networkStream to be set; Connect sets both before calling
            // this.
            Send(new HiMessage());

            _networkStream.ReadTimeout = 100;
            int count = 0;
            int read;
            // A read that returns 0 (the relay closed) ends the loop early, and the bytes not
            // filled stay 0.
            while (count < responseRaw.Length && (read = _networkStream.Read(responseRaw, count, responseRaw.Length - count)) > 0)
            {
                count += read;
            }
            // The relay replies to the hello with an 8-byte frame whose bytes 4 and 5 hold the
            // session port, low byte first; e.g. bytes 0x90, 0x10 give 16*256 + 144 = 4240. A reply
            // in pieces is read until all 8 bytes are in; each read waits at most 100 ms, and a
            // reply later than that throws and the connect fails.
            return responseRaw[5] * 256 + responseRaw[4];
        }

        /// <summary>
        /// Stops while it works and starts again only after the ping, so pings never overlap. Once
        /// the retry budget is used up the timer stays stopped. A failing ping triggers Reconnect
        /// through Send.
        /// </summary>
        private void _openBMAliveTimer_Elapsed(object tSender, System.Timers.ElapsedEventArgs e)
        {
            _openBmAliveTimer.Stop();
            string senderInfo = CLASS_NAME + "._openBMAliveTimer_Elapsed";

            if (_clientRetryCounter > _clientRetryPing)
            {
                Logger.Log(new LogMessage("openBm Server is dead --> giving up ", eLogLvl.eERROR, senderInfo));
                return;
            }

            Logger.Log(new LogMessage("Send PingMessage ", eLogLvl.eDEBUG1, senderInfo));
            Send(new PingMessage());
            _openBmAliveTimer.Start();
        }

        #endregion
        
        #region Jobs

        /// <summary>
        /// Builds one Alive frame (data 2, 0) from the CD changer address to itself, in answer to
        /// the radio's alive request and once at Start.
        /// </summary>
        private List<JobSendMessage> Alive()
        {
            string senderInfo = CLASS_NAME + ".Alive";
            var listRet = new List<JobSendMessage>();

            var msg = new IBusMessage(eIbusController.CdChanger, eIbusController.CdChanger, new List<byte> { 2, 0 });
            listRet.Add(new JobSendMessage(msg, "Alive", senderInfo));

            return listRet;
        }

        /// <summary>
        /// Builds a fixed eight-byte reply to the radio, sent when an eRadCdM7F1 telegram arrives.
        /// </summary>
        private List<JobSendMessage> M7F1Answer()
        {
            string senderInfo = CLASS_NAME + ".M7F1Answer";
            var listRet = new List<JobSendMessage>();

            var data = new List<byte>();
            data.Add(0x39);
            data.Add(0x07);
            data.Add(0x98);
            data.Add(0x00);
            data.Add(0x40);
            data.Add(0x00);
            data.Add(0x07);
            data.Add(0x99);

            var msg = new IBusMessage(eIbusController.CdChanger, eIbusController.RAD, data);
            listRet.Add(new JobSendMessage(msg, "M7F1 answer", senderInfo));

            return listRet;
        }

        /// <summary>
        /// Builds the status frame: 0x39, two bytes chosen by the play flag or forcePlay, four
        /// fixed bytes, then the current track number. As a side effect it restarts the 20070 ms
        /// resend timer, so every State sent for any reason pushes the next periodic resend back by
        /// a full interval.
        /// </summary>
        private List<JobSendMessage> State(bool forcePlay = false)
        {
            string senderInfo = CLASS_NAME + ".State";
            string remark = "";
            var listRet = new List<JobSendMessage>();

            var data = new List<byte>();
            data.Add(0x39);
            // forcePlay lets SendStateDelayed report play after Next or Prev without changing
            // PiIsPlay.
            if (_piIsPlay || forcePlay)
            {
                data.Add(2);
                data.Add(9);
                remark = "play";
            }
            else
            {
                data.Add(0);
                data.Add(2);
                remark = "not playing";
            }

            data.Add(0);
            data.Add(0x80);
            data.Add(0);
            data.Add(0x06);
            data.Add(_trackCounter);//track

            // Checked after the track byte is added: a counter of 0x98 is still sent once and
            // becomes 1 for the next frame.
            if (_trackCounter >= 0x98)
                _trackCounter = 1;

            var msg = new IBusMessage(eIbusController.CdChanger, eIbusController.RAD, data);
            listRet.Add(new JobSendMessage(msg, remark, senderInfo));
            _timerSendResponseToRadio.Stop();
            _timerSendResponseToRadio.Start();

            return listRet;
        }

        /// <summary>
        /// Builds the two-byte Init frame to the radio, sent at Start, on unlock, on display clear
        /// and by each retry tick.
        /// </summary>
        private List<JobSendMessage> Init()
        {
            string senderInfo = CLASS_NAME + ".Init";
            var listRet = new List<JobSendMessage>();

            var msg = new IBusMessage(eIbusController.CdChanger, eIbusController.RAD, new List<byte> { 0x02, 0x01 });
            listRet.Add(new JobSendMessage(msg, "Init CdChanger", senderInfo));

            return listRet;
        }

        #endregion

        #region Prcesss Message

        /// <summary>
        /// Begin to process a new message
        /// </summary>
        private void DoJob(List<JobSendMessage> tJobList, bool highPrio = false)
        {
            // Jobs are logged and sent in list order; highPrio becomes priority byte 1 for every
            // job in the list, otherwise 0.
            foreach (var message in tJobList)
            {
                Logger.Log(new LogMessage(message.WorkingInfo, eLogLvl.eWARNING, message.GeneralInfo));

                Send(message.IBusMessage, Convert.ToByte(highPrio ? 1 : 0));
            }
        }

        #endregion
    }
}
