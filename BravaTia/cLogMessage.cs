/*
 * A log entry holding text, level and sender info, which are set only by the constructor.
 */
using DradeRix;
using DradeRix.Enum;

namespace BravaTia {
    class cLogMessage {
        /// <summary>
        /// The arguments come in the order text, level, sender.
        /// </summary>
        public cLogMessage(string tLogText, eLogLvl tLogLvl, string tSenderinfo) {
            this.LogLvl = tLogLvl;
            this.LogText = tLogText;
            this.SenderInfo = tSenderinfo;
        }

        public string LogText { get; private set; }
        public eLogLvl LogLvl { get; private set;  }
        public string SenderInfo { get; private set; }
    }

}
