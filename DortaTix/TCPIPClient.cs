/*
 * Keeps one TCP session with an OpenBM server and carries IBus messages both ways over it. Start
 * creates the two job queues, the ping timer and a BackgroundWorker, and then Connect performs a
 * handshake on a fixed port whose reply names a second port for the real session. Outgoing
 * messages enter through AddJob, and the worker drains high-priority jobs before low ones, writing
 * each one through Send. Incoming data is read as an 8-byte header plus a payload in a chain of
 * asynchronous reads and raised through OnNewIBusMessage. A ping every three seconds exposes a
 * broken session; Send then drives Reconnect, which restarts the server through the caller's
 * action and retries a limited number of times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.ComponentModel;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using DradeRix;
using DradeRix.Enum;
using DradeRix.Events;
using DradeRix.Job;
using Timer = System.Timers.Timer;


namespace DortaTix
{
    class TCPIPClient
    {
        #region Propertys

        /// <summary>
        /// Any job here is taken before any low-priority job. Both queues are guarded by _syncQueue
        /// and are created by Start.
        /// </summary>
        private Queue<JobSendMessage> _jobQueueHighPrio;
        private Queue<JobSendMessage> _jobQueueLowPrio;
        private NetworkStream _networkStream;
        private Timer _openBMAliveTimer;
        /// <summary>
        /// Caller-supplied action that Reconnect runs on every pass, including the pass that gives
        /// up, before the retry count is checked.
        /// </summary>
        private Action _restartOpenBMServer;
        private TcpClient _tcpClient;
        private TcpListener _tcpListener;
        private BackgroundWorker _worker;
        private string CLASS_NAME;

        #endregion

        #region private Fields

        /// <summary>
        /// Read from Config once, when the client is built. Connect parses it with IPAddress.Parse,
        /// so it must be a literal IP address, or every connect throws and falls into Reconnect.
        /// </summary>
        private readonly string _openBMAdress = Config.OpenBMAddress;
        /// <summary>
        /// Handshake port. Connect replaces it with the session port from the reply and sets it
        /// back to 4287 on every attempt.
        /// </summary>
        private int _openBMPort = 4287;

        #endregion

        #region privates

        /// <summary>
        /// Ping interval in milliseconds for the alive timer.
        /// </summary>
        private const int _clientPingTime = 3000;
        /// <summary>
        /// Highest retry count still allowed. Once _clientRetryCounter is above this, Reconnect
        /// gives up, Send drops messages instead of requeueing them, and the timer stops pinging.
        /// </summary>
        private const int _clientRetryPing = 3;
        /// <summary>
        /// Starts at 1 and is set to 0 by each successful Connect. After a dropped session,
        /// Reconnect tries four times (0→1→2→3→4) before the check 4 &gt; 3 gives up. The first
        /// Start, which begins at 1, gets three retries after its first attempt.
        /// </summary>
        private int _clientRetryCounter = 1;
        /// <summary>
        /// _sync serialises writes in Send. Monitor locks are re-entrant, which matters because
        /// Send can reach Reconnect, Connect and the handshake's Send again on the same thread.
        /// </summary>
        private object _sync = new object();
        private object _syncReconnect = new object();
        private object _syncQueue = new object();
        /// <summary>
        /// Set while a Reconnect is running; a call that finds it set returns at once.
        /// </summary>
        private bool mSemaphoreReconnect;

        #endregion

        #region Constructor

        public TCPIPClient()
        {
            // Prefix of every log source name built in this class.
            CLASS_NAME = typeof (TCPIPClient).ToString();
        }

        #endregion

        #region Destructor

        /// <summary>
        /// Runs on the finalizer thread; it sends a disconnect only over a connection that is
        /// still open, and does nothing for a client that was never started.
        /// </summary>
        ~TCPIPClient()
        {
            var cMethodeName = CLASS_NAME + ".dtor";
            Logger.Log(new LogMessage("Quit TCPIPClient --> Cancel Thread", eLogLvl.eDEBUG, cMethodeName));

            if (_worker != null && _worker.IsBusy)
            {
                _worker.CancelAsync();
            }
            if (_tcpClient != null && _tcpClient.Connected)
            {
                Logger.Log(new LogMessage("Send DisconnectMessage ", eLogLvl.eINFO1, cMethodeName));
                Send(new DisconnectMessage());
            }
        }

        #endregion

        #region Public Methodes

        /// <summary>
        /// Start must run first, since it creates both queues and the worker. A job whose priority
        /// is neither eLow nor eHigh is not queued, but the worker is still started.
        /// </summary>
        public void AddJob(JobSendMessage tJob)
        {
            lock (_syncQueue)
            {
                if (tJob.Prio == ePrio.eLow)
                {
                    _jobQueueLowPrio.Enqueue(tJob);
                }
                else if (tJob.Prio == ePrio.eHigh)
                {
                    _jobQueueHighPrio.Enqueue(tJob);
                }
                // A job queued while the worker is still busy is picked up by its running loop, or
                // by the restart in _worker_RunWorkerCompleted once the loop has ended.
                if (!_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        #endregion

        #region private Methodes

        #region Worker

        /// <summary>
        /// Runs on a pool thread and loops until both queues are empty. It takes from the high
        /// queue whenever that queue has a job, so low jobs wait while high jobs keep arriving.
        /// Each Send runs on this thread, so a Send that reconnects holds up the queue for the
        /// whole retry chain, including its 300 ms pauses.
        /// </summary>
        private void mWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var cMethodeName = CLASS_NAME + ".mWorker_DoWork";
            while ((0 < _jobQueueLowPrio.Count) ||
                   (0 < _jobQueueHighPrio.Count))
            {
                JobSendMessage cJob;
                lock (_syncQueue)
                {
                    if (0 < _jobQueueHighPrio.Count)
                    {
                        cJob = _jobQueueHighPrio.Dequeue();
                    }
                    else
                    {
                        cJob = _jobQueueLowPrio.Dequeue();
                    }
                }
                // A failing job is logged, and the loop goes on with the next one.
                try
                {
                    Send(cJob.IBusMessage);
                }
                catch (Exception ex)
                {
                    Logger.Log(new LogMessage("Error doing Job: " + cJob.GeneralInfo + "Exception: " + ex.Message,
                                              eLogLvl.eERROR, cMethodeName));
                }
            }
        }

        #endregion

        /// <summary>
        /// Creates fresh queues, a timer and a worker, so jobs queued before this call are
        /// discarded. It then blocks in Connect through the handshake and any retries.
        /// </summary>
        public void Start(Action tmRestartOpenBMServer)
        {
            _jobQueueLowPrio = new Queue<JobSendMessage>();
            _jobQueueHighPrio = new Queue<JobSendMessage>();

            _openBMAliveTimer = new Timer(_clientPingTime);
            _openBMAliveTimer.Elapsed += mOpenBMAliveTimer_Elapsed;

            _worker = new BackgroundWorker();
            _worker.WorkerSupportsCancellation = true;
            _worker.DoWork += mWorker_DoWork;
            _worker.RunWorkerCompleted += _worker_RunWorkerCompleted;
            _restartOpenBMServer = tmRestartOpenBMServer;
            Connect();
        }

        /// <summary>
        /// Closes the stream and the client but leaves the worker and the queues as they are.
        /// </summary>
        public void Stop()
        {
            // No more pings after Stop; Connect starts the timer again.
            if (_openBMAliveTimer != null)
            {
                _openBMAliveTimer.Stop();
            }
            if(_networkStream!=null)
            {
                _networkStream.Close();
                _networkStream.Flush();
            }
            if(_tcpClient != null)
            {
                _tcpClient.Close();
            }
        }

        #region Connection

        /// <summary>
        /// Closes the current stream and client, runs the caller's restart action, pauses 300 ms
        /// and calls Connect again. A failing Connect comes back here, so the retries are recursion
        /// on the calling thread until Connect succeeds or the counter passes _clientRetryPing.
        /// </summary>
        private void Reconnect()
        {
            var cMethodeName = CLASS_NAME + ".Reconnect";
            // A call arriving while a reconnect is under way logs and returns without waiting for
            // it to finish.
            if (mSemaphoreReconnect)
            {
                Logger.Log(new LogMessage("Reconnect in Action --> return",
                                      eLogLvl.eERROR, cMethodeName));
                return;
            }
            mSemaphoreReconnect = true;
            lock (_syncReconnect)
            {
                if (_networkStream != null)
                {
                    _networkStream.Close();
                    _networkStream.Dispose();
                }
                _tcpClient.Close();
                Logger.Log(new LogMessage("Start OpenBMServer",
                                          eLogLvl.eINFO0, cMethodeName));
                _restartOpenBMServer();
                Logger.Log(new LogMessage("done OpenBMServerstart",
                                          eLogLvl.eINFO0, cMethodeName));
                // Returning here leaves mSemaphoreReconnect set, so later calls return at the
                // first check. The ping timer also stops at this same count.
                if (_clientRetryCounter > _clientRetryPing)
                {
                    Logger.Log(
                        new LogMessage(
                            string.Format("Tried to Reconnect {0} times, giving up", _clientRetryCounter),
                            eLogLvl.eERROR, cMethodeName));
                    return;
                }
                // The pause happens on the caller's thread, which may be the worker, a callback or
                // Start.
                Thread.Sleep(300);
                _clientRetryCounter++;
                // Cleared before Connect, so a failed Connect can call Reconnect for the next try.
                mSemaphoreReconnect = false;
                Connect();
            }
            mSemaphoreReconnect = false;
        }

        /// <summary>
        /// Connects in two steps. A first session on port 4287 carries only the Hi handshake, whose
        /// reply names the session port; that session is then shut down, and a new client connects
        /// to the named port. Any exception in either step goes to Reconnect.
        /// </summary>
        private void Connect()
        {
            var cMethodeName = CLASS_NAME + ".Connect";
            Logger.Log(new LogMessage("Start TcpIPClient", eLogLvl.eDEBUG, cMethodeName));
            _tcpClient = new TcpClient();
            // Reset on every try, so each retry goes through the handshake port again rather than
            // the last session port.
            _openBMPort = 4287;

            Logger.Log(new LogMessage("Try to connect OpenBmServer @ " + _openBMAdress + ":" + _openBMPort,
                                      eLogLvl.eDEBUG, cMethodeName));
            try
            {
                _tcpClient.Connect(IPAddress.Parse(_openBMAdress), _openBMPort);
                _networkStream = _tcpClient.GetStream();
                // Throws, and lands in the catch below, if the reply does not arrive within the
                // read timeout.
                var cPort = SendHiOpenBM();

                Logger.Log(new LogMessage("Connected to " + _openBMAdress + ":" + _openBMPort + " --> got new Port! Have to Reconnect to Port: " + cPort,
                                      eLogLvl.eDEBUG, cMethodeName));
                _openBMPort = cPort;
                _tcpClient.Client.Shutdown(SocketShutdown.Both);
                _tcpClient.Client.Disconnect(false);
                _networkStream.Close();
                _networkStream.Dispose();
                Logger.Log(new LogMessage("Try to connect @ " + _openBMAdress + ":" + _openBMPort,
                                          eLogLvl.eDEBUG, cMethodeName));
                _tcpClient = new TcpClient(_openBMAdress, _openBMPort);

                _networkStream = _tcpClient.GetStream();
                Logger.Log(new LogMessage("TcpIPClient Online", eLogLvl.eINFO1, cMethodeName));

                // Success sets the retry count to 0, which lets Send requeue messages and the
                // timer ping again.
                _clientRetryCounter = 0;
                // Starts a header read on the new stream. Reads still pending on the closed stream
                // end with it.
                StartRecieve();
                _openBMAliveTimer.Start();
            }
            catch (Exception ex)
            {
                Logger.Log(
                    new LogMessage(string.Format("No Server available @ {0}:{1} {2} time --> Reconnect, Ex: {3}",
                                                 _openBMAdress, _openBMPort, _clientRetryCounter, ex),
                                   eLogLvl.eERROR, cMethodeName));
                Reconnect();
            }
        }

        #endregion

        #region Recieve

        /// <summary>
        /// Starts one 8-byte header read. The callbacks call this again after each message, so a
        /// single read is pending at a time. If the client is disconnected or BeginRead throws, the
        /// chain stops until a later successful Connect starts it again.
        /// </summary>
        private void StartRecieve()
        {
            var cMethodeName = CLASS_NAME + ".StartRecive";

            if (!_tcpClient.Connected)
            {
                return;
            }
            try
            {
                var cAsyncIBusMessageResult = new AsyncIBusMessageResult(_networkStream, 8, "");
                _networkStream.BeginRead(cAsyncIBusMessageResult.Buffer, 0, cAsyncIBusMessageResult.Buffer.Length,
                                         HandleRecieveHeader, cAsyncIBusMessageResult);
            }
            catch (Exception ex)
            {
                Logger.Log(new LogMessage("Error BeginRead Exception: " + ex.Message,
                                          eLogLvl.eERROR, cMethodeName));
            }
        }

        private void HandleRecieveHeader(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }
            var cMethodeName = CLASS_NAME + ".HandleRecievedHeader";
            var cAsyncIBusMessageResult = (AsyncIBusMessageResult) (asyncResult.AsyncState);
            var cNetworkStream = cAsyncIBusMessageResult.NetworkStream;

            // A short read goes on into the same buffer, so the header is handled once all 8 bytes
            // are in. A closed session ends the receive chain, and the next ping meets the broken
            // session and reconnects; a stream that Reconnect or Stop closed while the read was
            // pending ends the old chain.
            if (!cAsyncIBusMessageResult.EndRead(asyncResult, HandleRecieveHeader))
            {
                return;
            }
            if (cAsyncIBusMessageResult.BytesRead == cAsyncIBusMessageResult.NumberOfBytesToRead)
            {
                // The parsed header decides what follows: a control message has nothing more, an
                // IBus message is followed by a payload, and anything else is skipped.
                var cIBusMessage = IBusOpenBMConverter.GetMessageFromOpenHeader(cAsyncIBusMessageResult.Buffer);

                if (cIBusMessage is ControlMessage)
                {
                    StartRecieve();
                    return;
                }
                else if (cIBusMessage is IBusMessage)
                {
                    // Byte 2 of the header goes to the payload result, which works out how many
                    // bytes to read. A value of -1 there skips the payload read and reads the next
                    // header instead.
                    var cAsync = new AsyncIBusMessageResult(cNetworkStream, cIBusMessage,
                                                           cAsyncIBusMessageResult.Buffer[2 ], "");
                    if (cAsync.NumberOfBytesToRead == -1)
                    {
                        StartRecieve();
                        return;
                    }
                    // This is the only branch that does not call StartRecieve; HandleRecievedData
                    // restarts the header read once the payload is done.
                    cNetworkStream.BeginRead(cAsync.Buffer, 0, cAsync.NumberOfBytesToRead, HandleRecievedData, cAsync);
                    return;
                }
                else
                {
                    StartRecieve();
                    Logger.Log(new LogMessage("MessageType Unhandled: " + cIBusMessage.GetType().Name,
                                              eLogLvl.eDEBUG1, cMethodeName));
                    return;
                }
            }
            // Reached when EndRead reports completion with a count other than 8. The header is
            // dropped, and a new header read starts.
            StartRecieve();
        }

        /// <summary>
        /// Raises the payload as a new IBusMessage built from the header's Src and Dst and the
        /// payload bytes. Handlers run on this callback thread before the next header read starts,
        /// so a slow handler holds up reception.
        /// </summary>
        private void HandleRecievedData(IAsyncResult asyncResult)
        {
            if (!_tcpClient.Connected)
            {
                return;
            }
            var cAsyncIBusMessageResult = (AsyncIBusMessageResult) (asyncResult.AsyncState);
            // A partial payload goes on into the same buffer, and the event fires once the whole
            // payload is in.
            if (!cAsyncIBusMessageResult.EndRead(asyncResult, HandleRecievedData))
            {
                return;
            }
            iIBusMessage cIBusMEssage = cAsyncIBusMessageResult.IBusMessage;
            if (cAsyncIBusMessageResult.BytesRead == cAsyncIBusMessageResult.NumberOfBytesToRead)
            {
                FireOnNewIbusMessage(new IBusMessageEventArgs(new IBusMessage(cIBusMEssage.Src, cIBusMEssage.Dst,
                                                                              cAsyncIBusMessageResult.Buffer.ToList(), "")));
            }
            // A short payload is dropped, and reading resumes at a new header.
            StartRecieve();
        }

        #endregion

        #region Send

        /// <summary>
        /// Writes under _sync so frames from the worker, the timer and the handshake never
        /// interleave. If the socket is down or the write throws, the client reconnects and the
        /// message is queued again at low priority, unless the reconnect has given up.
        /// </summary>
        private void Send(iIBusMessage tMsg)
        {
            var cMethodeName = CLASS_NAME + ".Send";
            lock (_sync)
            {
                try
                {
                    Logger.Log(new LogMessage("Try to Send Message: " + tMsg.MessageString,
                                              tMsg is PingMessage ? eLogLvl.eDEBUG : eLogLvl.eDEBUG1,
                                              cMethodeName));
                    byte[] cMessagearray = IBusOpenBMConverter.ToOpenBMMessage(tMsg, 0, 0);
                    // Write is skipped while the client is disconnected; the message is resent
                    // through the queue after the reconnect, and dropped once retries are used up.
                    if (_tcpClient.Connected)
                    {
                        _networkStream.Write(cMessagearray, 0, cMessagearray.Length);
                    }
                    else
                    {
                        Logger.Log(new LogMessage("Stream closed! Error sending Message: " + tMsg.MessageString,
                                                  eLogLvl.eERROR, cMethodeName));
                        Reconnect();
                        // A count of 3 or less means the reconnect succeeded, since Connect set it
                        // to 0; above that, the message is dropped. Requeueing at low priority
                        // puts the message behind any pending high-priority job, such as a ping.
                        if (_clientRetryCounter <= _clientRetryPing)
                        {
                            Logger.Log(new LogMessage("Enqueue Message: " + tMsg.MessageString,
                                                      eLogLvl.eINFO0, cMethodeName));
                            AddJob(new JobSendMessage(tMsg,"","",ePrio.eLow));
                        }
                    }
                    Logger.Log(new LogMessage("Sent Message: " + tMsg.MessageString,
                                              tMsg is PingMessage ? eLogLvl.eDEBUG : eLogLvl.eDEBUG1,
                                              cMethodeName));
                }
                catch (Exception ex)
                {
                    Logger.Log(new LogMessage("Error sending Message: " + tMsg.MessageString + 
                                              "Exception: " + ex.Message + "Inner: " + ex.InnerException + "Stack: " + ex.StackTrace,
                                              eLogLvl.eERROR, cMethodeName));
                    // Same recovery as for a closed socket: reconnect, then requeue the message
                    // unless the retries are used up.
                    Reconnect();
                    if (_clientRetryCounter <= _clientRetryPing)
                    {
                        Logger.Log(new LogMessage("Enqueue Message: " + tMsg.MessageString,
                                                  eLogLvl.eINFO0, cMethodeName));
                        AddJob(new JobSendMessage(tMsg,"","",ePrio.eLow));
                    }
                }
            }
        }

        /// <summary>
        /// Runs before the receive chain exists, so the reply is read synchronously here.
        /// </summary>
        private int SendHiOpenBM()
        {
            var cMethodeName = CLASS_NAME + ".SendHiOpenBM";

            var cBuffer = new byte[8];
            Logger.Log(new LogMessage("Send HiOpenBM ", eLogLvl.eINFO1, cMethodeName));
            Send(new HiMessage());

            // Each read of the reply must arrive within 100 ms, and the timeout stays set on this
            // stream, which is closed right after the handshake. A reply in pieces is read until
            // all 8 bytes are in.
            _networkStream.ReadTimeout = 100;
            var cCount = 0;
            int cRead;
            // A read timeout throws out of Read into Connect's catch. If the server closes early,
            // the bytes not yet read stay 0.
            while (cCount < cBuffer.Length && (cRead = _networkStream.Read(cBuffer, cCount, cBuffer.Length - cCount)) > 0)
            {
                cCount += cRead;
            }
            // The session port is little-endian in bytes 4 and 5. For example, byte 4 = 0x2A and
            // byte 5 = 0x10 give 0x10*0x100 + 0x2A = 4138.
            return cBuffer[5]*0x100 + cBuffer[4];
        }

        #endregion

        #region Helpers

        /// <summary>
        /// A cancelled or failed run returns without a restart, so queued jobs wait until the next
        /// AddJob starts the worker. Otherwise, under _syncQueue, it restarts the worker for jobs
        /// that arrived after the loop last found both queues empty, which AddJob skipped because
        /// the worker was still busy.
        /// </summary>
        private void _worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var cMethodeName = CLASS_NAME + ".Worker_RunWorkerCompleted";
            if (e.Cancelled)
            {
                Logger.Log(new LogMessage("canceled Worker",
                                          eLogLvl.eINFO0, cMethodeName));
                return;
            }
            if (e.Error != null)
            {
                Logger.Log(new LogMessage(sender + " ErrorMessage: " + e.Error.Message + " CallStack: " +
                                          e.Error.StackTrace
                                          + " Source: " + e.Error.Source + " Methode: " + e.Error.TargetSite + e.Error,
                                          eLogLvl.eERROR, cMethodeName));
                return;
            }
            if (e.Result != null)
            {
                Logger.Log(new LogMessage(e.Result.ToString(),
                                          eLogLvl.eINFO1, cMethodeName));
            }
            lock (_syncQueue)
            {
                if ((0 < _jobQueueLowPrio.Count || 0 < _jobQueueHighPrio.Count) && !_worker.IsBusy)
                {
                    _worker.RunWorkerAsync();
                }
            }
        }

        #region Ping

        /// <summary>
        /// Stops itself while it runs, so ticks never overlap. Once retries are past
        /// _clientRetryPing, it stays stopped until a later Connect starts it. The ping only queues
        /// a high-priority job, so a broken session is found when the worker's Send fails.
        /// </summary>
        private void mOpenBMAliveTimer_Elapsed(object tSender, ElapsedEventArgs e)
        {
            _openBMAliveTimer.Stop();
            var cMethodeName = CLASS_NAME + "._openBMAliveTimer_Elapsed";
            if (_clientRetryCounter>_clientRetryPing)
            {
                Logger.Log(new LogMessage("openBm Server is dead --> giving up ",
                                          eLogLvl.eERROR, cMethodeName));
                return;
            }
            Logger.Log(new LogMessage("Send PingMessage ", eLogLvl.eDEBUG, cMethodeName));
            AddJob(new JobSendMessage(new PingMessage(),"","",ePrio.eHigh));
            _openBMAliveTimer.Start();
        }
        #endregion
        #endregion

        /// <summary>
        /// Raised on the receive callback thread, not on the thread that called Start.
        /// </summary>
        public event IBusMessageEventHandler OnNewIBusMessage;

        private void FireOnNewIbusMessage(IBusMessageEventArgs tArgs)
        {
            if (OnNewIBusMessage != null)
            {
                OnNewIBusMessage(this, tArgs);
            }
        }

        #endregion
    }
}
