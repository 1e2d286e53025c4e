/*
 * Pairs a message with a settable flag that starts false; the message reference is fixed after
 * construction.
 */
namespace DradeRix
{
    public class Condition
    {
        public bool ConditionIsTrue { get; set; }

        public iIBusMessage IBusMessage { get; private set; }

        public Condition(iIBusMessage tIBusMessage)
        {
            ConditionIsTrue = false;
            IBusMessage = tIBusMessage;
        }
    }
}
