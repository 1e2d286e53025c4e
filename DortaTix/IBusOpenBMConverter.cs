/*
 * Converts between IBus messages and OpenBM frames. An outgoing frame is an 8-byte header followed
 * by the payload. The header holds source, destination, payload length, a zero, two caller-given
 * priority bytes and two zeros. Incoming headers with length zero and certain source/destination
 * pairs are turned into control messages (hi, disconnect, ping). Any other header becomes a plain
 * IBus message with empty data.
 */
namespace DortaTix
{
    using System;
    using System.Collections.Generic;

    using DradeRix;

    internal static class IBusOpenBMConverter
    {
        #region Static Methods

        public static Byte[] ToOpenBMMessage(iIBusMessage tIBusMessage, Byte prioByte5 = 0, Byte prioByte6 = 0)
        {
            var retval = new List<Byte>();

            Byte length;
            Byte src = tIBusMessage.Src;
            Byte dst = tIBusMessage.Dst;
            List<Byte> data = tIBusMessage.Data;

            // Convert.ToByte throws OverflowException for a payload longer than 255 bytes, so such
            // messages cannot be framed.
            length = Convert.ToByte(data.Count);

            retval.Add(src);
            retval.Add(dst);
            retval.Add(length);
            retval.Add(0);
            retval.Add(prioByte5); 
            retval.Add(prioByte6);
            retval.Add(0);
            retval.Add(0);

            retval.AddRange(data);

            return retval.ToArray();
        }

        public static iIBusMessage GetMessageFromOpenHeader(Byte[] tOpenBMHeader)
        {
            Byte src = tOpenBMHeader[0];
            Byte dst = tOpenBMHeader[1];

            // The control messages are recognised only when the length byte is zero. With any
            // other length, the same pair is treated as ordinary source and destination.
            if (tOpenBMHeader[2] == 0)
            {
                // For example, the header bytes 'h','i',0 give a HiMessage, and 'c','t',0 give a
                // DisconnectMessage.
                if (src == Convert.ToByte('h') && dst == Convert.ToByte('i'))
                {
                    return new HiMessage();
                }


                if (src == Convert.ToByte('c') && dst == Convert.ToByte('t'))
                {
                    return new DisconnectMessage();
                }


                if (src == 0xAA && dst == 0xAA)
                {
                    return new PingMessage();
                }
            }

            // Only source and destination are copied; the length in byte 2 is not used here, and
            // the data list starts empty.
            return new IBusMessage(tOpenBMHeader[0], tOpenBMHeader[1], new List<Byte>(), "");
        }

        /// <summary>
        /// Accepts exactly 8 bytes with bytes 3 to 7 all zero. A header written by ToOpenBMMessage
        /// with a nonzero priority byte at index 4 or 5 does not pass this check.
        /// </summary>
        public static bool HeaderIsWellFormed(Byte[] buffer)
        {
            if (buffer.Length != 8)
            {
                return false;
            }

            if (buffer[3] != 0x00 || buffer[4] != 0x00 || buffer[5] != 0x00 || buffer[6] != 0x00 || buffer[7] != 0x00)
            {
                return false;
            }

            return true;
        }

        #endregion
    }
}
