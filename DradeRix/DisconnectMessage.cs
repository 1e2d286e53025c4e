/*
 * Control message whose source and destination bytes are both zero.
 */
namespace DradeRix
{
    public class DisconnectMessage : ControlMessage
    {
        public DisconnectMessage()
            : base(0x00, 0x00)
        {
        }
    }
}
