/*
 * Defines a fixed message from RAD to IKE, built from a constant byte body and given an empty
 * custom name.
 */
using DradeRix.Enum;
using System.Collections.Generic;

namespace DradeRix.Message
{
    public class WelcomeUserMessage : IBusMessage
    {
        public WelcomeUserMessage() : base(eIbusController.RAD, eIbusController.IKE, new List<byte>() { 0x23, 0x62, 0x30, 0x07, 0x42, 0x4d, 0x57, 0x52, 0x61, 0x73, 0x70, 0x43, 0x6f, 0x6e, 0x74, 0x72, 0x6f, 0x6c, 0x20, 0x72, 0x64, 0x79 }, string.Empty)
        {
        }
    }
}
