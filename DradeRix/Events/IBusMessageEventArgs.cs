/*
 * Carries one bus message to event handlers in a read-only field.
 */
using DradeRix.Message;
using System;

namespace DradeRix.Events
{
    public class IBusMessageEventArgs : EventArgs
    {
        public readonly iIBusMessage IBusMessage;
        public IBusMessageEventArgs(iIBusMessage tMessage)
        {
            IBusMessage = tMessage;
        }
    }
}
