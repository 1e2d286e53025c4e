/*
 * Immutable log entry. DateTime takes the local time at construction, so an entry shows when it
 * was created, not when it was written.
 */
using DradeRix.Enum;
using System;

namespace DradeRix
{
    public class LogMessage
    {
        public LogMessage(string logText, eLogLvl logLvl, string senderinfo)
        {
            LogLvl = logLvl;
            LogText = logText;
            SenderInfo = senderinfo;
            DateTime = DateTime.Now;
        }

        public string LogText { get; private set; }
        public eLogLvl LogLvl { get; private set; }
        public string SenderInfo { get; private set; }
        public DateTime DateTime { get; private set; }
    }
}
