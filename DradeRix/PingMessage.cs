namespace DradeRix
{
    public class PingMessage : ControlMessage
    {
        /// <summary>
        /// Default telegram used when no telegram is given; both bytes are 0xAA.
        /// </summary>
        public PingMessage()
            : base(0xAA, 0xAA)
        {
        }
    }
}
