/*
 * Process-wide file logger, created lazily with double-checked locking on first use. Log hands
 * each message to a task that queues it. Once the queue holds more than a threshold that depends
 * on the level, the whole batch is taken and written by another task under its own lock. At most
 * once per timer period, the main log's contents are first moved onto the end of a backup file.
 * That backup is renamed to the startup time once it is known and split into _PartN files above 5
 * MiB.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DradeRix.CommonStrings;
using DradeRix.Enum;
using System.IO;

namespace DradeRix
{
    public class Logger
    {
        private static readonly object _SyncRoot=new object();
        private static readonly object _SyncLogMessageRoot = new object();
        private static readonly object _SyncWriteLogMessageRoot = new object();
        /// <summary>
        /// A write happens only when the queue size exceeds this value, so the default 5 flushes on
        /// the sixth message, and queued messages wait until more arrive.
        /// </summary>
        private int _logMessagesToQueue = 5;
        private int _logBackupCounter = 1;
        private readonly string _logFilePath;
        private readonly string _logFileName;
        private bool _logFileNameChanged;
        private eLogLvl mLogLvl = eLogLvl.eDEBUG1;
        /// <summary>
        /// While this timer is enabled, WriteToFile skips copying the main log to the backup.
        /// Elapsed first fires after 3 seconds, stops the timer and sets it to 10 seconds; the next
        /// write then copies and restarts it.
        /// </summary>
        private System.Timers.Timer _timerSaveFile = new System.Timers.Timer(3000);
        private string _pathLogBackUp = string.Empty;
        private DateTime _startUpDateTime = DateTime.Now;

        private static volatile Logger _instance;

        private readonly Queue<LogMessage> _logMessagesQueue = new Queue<LogMessage>();

        private Logger()
        {
            _logFilePath = @"/home/GarravanInterface/Log/";
            _logFileName = $"{_logFilePath}GarravanInterface.log";
            
            _timerSaveFile.Elapsed += _timerSaveFile_Elapsed;
            _timerSaveFile.Start();

            // With more than ten .log files, all but the ten most recently accessed are deleted,
            // and _pathLogBackUp is left as the last deleted path. Otherwise it becomes the first
            // free HiN.log, checked from Hi0 up to HiN for N files. The count includes the main
            // log and openbm-gateway.log if present, since they also match *.log.
            var directoryInfo = new DirectoryInfo(_logFilePath);
            var logFileInfos = directoryInfo.GetFiles("*.log");
            var numberOfLogFiles = logFileInfos.Count();
            var numberOfLogFilestoKeep = 10;
            if (numberOfLogFiles > numberOfLogFilestoKeep)
            {
                var sortedByAccessTime = logFileInfos.OrderByDescending(fi => fi.LastAccessTime);
                for (var i = numberOfLogFilestoKeep; i < numberOfLogFiles; i++)
                {
                       _pathLogBackUp =sortedByAccessTime.ElementAt(i).FullName;
                        File.Delete(_pathLogBackUp);
                }
            }
            else
            {
                for (var i = 0; i <= numberOfLogFiles; i++)
                {
                    if (!File.Exists($"{_logFilePath}Hi{i}.log"))
                    {
                        _pathLogBackUp = $"{_logFilePath}Hi{i}.log";
                        break;
                    }
                }
                if (_pathLogBackUp==string.Empty)
                {
                    _pathLogBackUp = directoryInfo.GetFiles("*.log").OrderBy(fi => fi.LastAccessTime).First().FullName;
                }
            }
           
            // The main log starts empty on each run; earlier lines survive only if a previous
            // write already copied them into a backup.
            if (File.Exists(_logFileName))
            {
                File.Delete(_logFileName);
            }
            
            AddlogMessage(new LogMessage("Start Logger --> new Thread", eLogLvl.eINFO0,
                "BravaTia.cLog.const"));

            //External Files openbm-gateway.log

            var openbmlogfile = String.Concat(_logFilePath, "openbm-gateway.log");
            // openbm-gateway.log is truncated by deleting and recreating it once it passes 2 MiB
            // (2097152 bytes); otherwise it is left alone.
            if (File.Exists(openbmlogfile))
            {
                FileInfo objFile = new FileInfo(openbmlogfile);
                if (objFile.Length > 2097152)  // in byte
                {
                    objFile.Delete();
                    File.Create(openbmlogfile).Dispose();
                }
            }

            AddlogMessage(new LogMessage("Logger Online", eLogLvl.eINFO0,
                "BravaTia.cLog.const"));
            
        }

        /// <summary>
        /// Also sets the batch threshold: eDEBUG 5, eDEBUG1 1, eINFO0 15, eINFO1 and eINFO2 10.
        /// Other levels keep the previous threshold.
        /// </summary>
        public static void SetLogLevel(eLogLvl logLevel)
        {
            Instance.mLogLvl = logLevel;

            switch (logLevel)
            {
                case eLogLvl.eDEBUG:
                    Instance._logMessagesToQueue = 5;
                    break;
                case eLogLvl.eDEBUG1:
                    Instance._logMessagesToQueue = 1;
                    break;
                case eLogLvl.eINFO0:
                    Instance._logMessagesToQueue = 15;
                    break;
                case eLogLvl.eINFO1:
                case eLogLvl.eINFO2:
                    Instance._logMessagesToQueue = 10;
                    break;
            }
        }

        private static Logger Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new Logger();                            
                        }
                    }
                }

                return _instance;
            }
        }


        public static void Log(LogMessage logMessage)
        {
            Instance.AddlogMessage(logMessage);
        }
        

        /// <summary>
        /// Each message is queued from its own task, so queue order follows task scheduling, not
        /// call order. Copy and clear share the queue lock with Enqueue, so each queued message
        /// lands in exactly one batch.
        /// </summary>
        private void AddlogMessage(LogMessage logMessage)
        {
            new Task(() =>
            {
                lock (_SyncLogMessageRoot)
                {
                    _logMessagesQueue.Enqueue(logMessage);
                }
                if (_logMessagesQueue.Count > _logMessagesToQueue)
                {
                    lock (_SyncLogMessageRoot)
                    {
                        var logMessages = new Queue<LogMessage>(_logMessagesQueue);
                        _logMessagesQueue.Clear();
                        if (logMessages.Count > 0)
                            new Task(() =>
                            {
                                lock (_SyncWriteLogMessageRoot)
                                {
                                    WriteToFile(logMessages);
                                }
                            }).StartWaitAsync();
                    }
                }

            }).StartWaitAsync();
           
        }

        private void _timerSaveFile_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timerSaveFile.Stop();
            if (_timerSaveFile.Interval != 10*1000)
            {
                _timerSaveFile.Interval = 10*1000;
            }
        }

        private void WriteToFile(Queue<LogMessage> logMessages)
        {
            if (!_timerSaveFile.Enabled)
            {
                if (File.Exists(_logFileName))
                {
                    if (!_logFileNameChanged)
                    {
                        // The rename happens once per run: the backup moves to a name built from
                        // the startup time, so a first message stamped 14:05:09 gives a name
                        // ending _140509.log, and later copies append there.
                        if (StartUpTimeAvailabe(logMessages))
                        {
                            var newLogFileName =
                                $"{_logFilePath}{_startUpDateTime.ToString("yyyyMMdd_HHmmss")}.log";
                            if (File.Exists(_pathLogBackUp))
                            {
                                File.Move(_pathLogBackUp, newLogFileName);
                            }
                            _pathLogBackUp = newLogFileName;
                            _logFileNameChanged = true;
                        }
                    }

                    // Main log content is appended to the backup before the main log is emptied,
                    // so the lines are never held only in memory between the two steps.
                    File.AppendAllText(_pathLogBackUp, File.ReadAllText(_logFileName));
                    File.WriteAllText(_logFileName, string.Empty);
                   _timerSaveFile.Start();
                }
            }

            using (var sw = File.AppendText(_logFileName))
            {
                foreach (var logMessage in logMessages)
                {
                    // Null entries, empty text and levels whose enum value exceeds mLogLvl are
                    // skipped. The filter runs at write time, so SetLogLevel also affects messages
                    // already queued.
                    if (logMessage != null && mLogLvl >= logMessage.LogLvl && !string.IsNullOrEmpty(logMessage.LogText))
                    {
                        // The thread id is that of the writing task, not of the caller of Log;
                        // milliseconds appear padded and plain, e.g. .007 (7).
                        sw.WriteLine(
                            $"l:\\{logMessage.LogLvl}\\{logMessage.SenderInfo}(0): {logMessage.DateTime:G}.{logMessage.DateTime.Millisecond:D3} ({logMessage.DateTime.Millisecond}) Thread-ID={Thread.CurrentThread.ManagedThreadId} {logMessage.LogText}");
                    }
                }
                logMessages.Clear();
            }
            if (File.Exists(_pathLogBackUp))
            {
               // Add an Size if
                var fi = new System.IO.FileInfo(_pathLogBackUp);
                // Over 5 MiB (5242880 bytes), the backup is renamed with the first free _PartN
                // suffix; the path is unchanged, so the next copy starts a fresh file.
                if (fi.Length > 5242880)
                {
                    while (File.Exists(System.IO.Path.ChangeExtension(_pathLogBackUp, null) + "_Part" + _logBackupCounter + ".log"))
                    {
                        _logBackupCounter = _logBackupCounter + 1;
                    }
                    File.Move(_pathLogBackUp,
                        System.IO.Path.ChangeExtension(_pathLogBackUp, null) + "_Part" + _logBackupCounter + ".log");
                    _logBackupCounter = _logBackupCounter + 1;
                }
            }
        }

        /// <summary>
        /// Takes the timestamp of the first message whose year differs from Texts.StartUpDate as
        /// the startup time and reports whether one was found; if none is found, the rename waits
        /// for a later batch.
        /// </summary>
        private bool StartUpTimeAvailabe(IEnumerable<LogMessage> logMessages)
        {
            var logMessage = logMessages.FirstOrDefault(l => l.DateTime.Year != Texts.StartUpDate);
            if (logMessage != null)
            {
                _startUpDateTime = logMessage.DateTime;
            }
            return logMessage != null;
        }
    }
}
