/*
 * Control message built from 'h' and 'i', that is bytes 0x68 and 0x69.
 */
namespace DradeRix
{
    public class HiMessage : ControlMessage
    {
        public HiMessage()
            : base('h', 'i')
        {
        }
    }
}
