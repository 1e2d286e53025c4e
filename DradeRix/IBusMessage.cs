/*
 * General bus message built either from source and destination bytes or from controller enums
 * converted through Converter, plus a list of data bytes. MessageString formats the frame on first
 * read and caches it. Nothing in this class moves mTelegramEnum away from eInit, so TelegramEnum
 * asks IBusMessageHelper to classify the message on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRix.Enum;
using DradeRix.Message;

namespace DradeRix
{

    public class IBusMessage : iIBusMessage
    {
        private readonly byte mSrc;
        private readonly byte mDst;

        public IBusMessage(eIbusController tSrc, eIbusController tDst, List<byte> tData, string tCustomName = "")
            : this(Converter.IBusControllerToByte(tSrc), Converter.IBusControllerToByte(tDst), tData, tCustomName)
        {
        }

        private string mCustomName = string.Empty;

        private eTelegram mTelegramEnum = eTelegram.eInit;

        /// <summary>
        /// Sentinel value meaning MessageString has not been built yet.
        /// </summary>
        private string mMessageString = @"NOPE";

        private List<byte> mData = new List<byte>();

        public IBusMessage(byte tSrc, byte tDst, List<byte> tData, string tCustomName = "")
        {
            mSrc = tSrc;
            mDst = tDst;
            mData = tData;
            mCustomName = tCustomName;
        }

        #region iIBusMessage

        public string CustomName => mCustomName;

        public eTelegram TelegramEnum => mTelegramEnum == eTelegram.eInit
            ? IBusMessageHelper.GetEnum(this)
            : mTelegramEnum;

        public string MessageString
        {
            get
            {
                if (mMessageString == @"NOPE")
                {
                    // The length byte is Data.Count + 2, and the text ends with a literal CK: Src
                    // 0x68, Dst 0x18 and data [0x01] give "68 03 18 01 CK". Because the string is
                    // cached, it keeps the data seen on first read even if Data is replaced later.
                    mMessageString = string.Format("{0:X02} {1:X02} {2:X02} ", mSrc, mData.Count + 2, mDst) +
                                     mData.Aggregate(string.Empty, (current, aByte) => current + string.Format("{0:X02} ", aByte)) + @"CK";
                }
                return mMessageString;
            }
        }

        public byte Src => mSrc;

        public byte Dst => mDst;

        public List<byte> Data
        {
            get { return mData; }
            set { mData = value; }
        }

        #endregion iIBusMessage
    }
}
