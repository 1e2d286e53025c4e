/*
 * Message with no payload that carries only a source and a destination byte. TelegramEnum is
 * always eControlMessage, and Data gives a new empty list on each read, so changes to that list
 * are lost.
 */
using System;
using System.Collections.Generic;
using DradeRix.Enum;

namespace DradeRix
{

    public class ControlMessage : iIBusMessage
    {
        private readonly byte mDst;
        private readonly byte mSrc;

        public ControlMessage(char tFirstChar, char tSecondChar)
            : this(Convert.ToByte(tFirstChar), Convert.ToByte(tSecondChar))
        {
        }
        
        public ControlMessage(byte tFirstChar, byte tSecondChar)
        {
            mSrc = tFirstChar;
            mDst = tSecondChar;
        }

        #region iIBusMessage

        public string CustomName => "ControlMessage";

        /// <summary>
        /// Prints two hex bytes around a literal 0, so bytes 0x68 and 0x69 give "68 0 69".
        /// </summary>
        public string MessageString => $"{mSrc:X02} 0 {mDst:X02}";

        public byte Src => mSrc;

        public byte Dst => mDst;

        public List<byte> Data => new List<byte>();

        #endregion

        public eTelegram TelegramEnum => eTelegram.eControlMessage;
    }
}
