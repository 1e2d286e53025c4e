using System;
namespace DradeRix.Events
{
    /// <summary>
    /// encapsulates information for the Log Event's Argument. Encapsulates the <see cref="LogMessage"/> Instance with all information from a specific Class/Method which is raising the Logging Event and its Message. See also <seealso cref="LogMessage"/>
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        /// <summary>
        /// LogEventArgs Constructor. Instantiates a <see cref="LogEventArgs"/> Object.
        /// </summary>
        /// <param name="logMessage"><see cref="LogMessage"/> Instance with all information of LogMessage, which shell be encapsulated. See also <seealso cref="LogMessage"/></param>
        public LogEventArgs(LogMessage logMessage)
        {
            LogMessage = logMessage;
        }
        /// <summary>
        /// encapsulates the LogMessage Object. See also <see cref="LogMessage"/>
        /// </summary>
        public LogMessage LogMessage { get; private set; }
    }
}
