/*
 * Maps between eTelegram values and raw bus messages, each made of a source byte, a destination
 * byte and a payload byte list. GetTelegram is an extension method on eTelegram. It builds a new
 * IBusMessage for a fixed set of known telegrams and returns null for any other value. GetEnum
 * goes the other way: it routes an incoming message by its source and destination bytes to one
 * block of payload rules, tests those rules in order and returns the first match, or eNoTelegram.
 * The two methods share no state. Some built telegrams, such as the key, steering wheel and remote
 * ones, decode back to the same value, while every eObcReq telegram has no decoding rule and comes
 * back as eNoTelegram.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DradeRix.Enum;

namespace DradeRix.Message
{
    /// <summary>
    /// Class for all well-known messages (e.g. Remote lock button pressed)
    /// </summary>
    public static class IBusMessageHelper
    {
        #region messages

        /// <summary>
        /// Builds a new message on every call. Each handled case sets both address bytes and
        /// appends its payload, and the message name is the enum value's ToString. Values without a
        /// case return null, so callers must check the result before using it. These include
        /// receive-only values such as eBMRotatorKnobPressedLong, eRadCdPlay or eNoTelegram.
        /// </summary>
        public static IBusMessage GetTelegram(this eTelegram telegramEnum)
        {
            // Zero is only a starting value. Every case that reaches the final return assigns both
            // bytes, and the remote key cases set the source to zero explicitly.
            Byte src = 0;
            Byte dst = 0;
            // A fresh list is made per call, so no two messages built here are handed the same
            // list instance. The order of the Add calls in a case is the order of the payload
            // bytes.
            List<byte> data = new List<byte>();
            switch (telegramEnum)
            {
                // Bord monitor key cases send from 0xF0 to 0x3B with command byte 0x48 followed by
                // one key byte. For the arrow, clock, Dolby and reverse keys, the long and
                // released forms add 0x40 and 0x80 to the pressed key byte. For example, left
                // arrow is 0x10 pressed, 0x50 long and 0x90 released.
                case eTelegram.eBMArrowLeftPressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x10);
                    break;
                case eTelegram.eBMArrowLeftPressedLong:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x50);
                    break;
                case eTelegram.eBMArrowLeftReleased:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x90);
                    break;
                case eTelegram.eBMArrowRightPressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x00);
                    break;
                // Right arrow follows the same scheme starting from 0x00, giving 0x40 for the long
                // press and 0x80 for the release.
                case eTelegram.eBMArrowRightPressedLong:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x40);
                    break;
                case eTelegram.eBMArrowRightReleased:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x80);
                    break;
                // Knob turns use command 0x49 instead of 0x48. The second byte is 0x01 for left
                // and 0x81 for right, the lowest value of each range that GetEnum maps back to a
                // turn.
                case eTelegram.eBMRotatorKnobTurnedLeft:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x49);
                    data.Add(0x01);
                    break;
                case eTelegram.eBMRotatorKnobTurnedRight:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x49);
                    data.Add(0x81);
                    break;
                // Clock keys use key byte 0x07, so the long press is 0x47 and the release is 0x87.
                // The decoder tests these three in a different order, but each byte is distinct,
                // so the order does not matter.
                case eTelegram.eBMClockPressedLong:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x47);
                    break;
                case eTelegram.eBMClockPressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x07);
                    break;
                case eTelegram.eBMClockReleased:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x87);
                    break;
                case eTelegram.eBMDolbyPressedLong:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x73);
                    break;
                case eTelegram.eBMDolbyPressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x33);
                    break;
                case eTelegram.eBMDolbyReleased:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0xB3);
                    break;
                case eTelegram.eBMReversePressedLong:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x54);
                    break;
                case eTelegram.eBMReversePressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x14);
                    break;
                case eTelegram.eBMReverseReleased:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x94);
                    break;
                // The 4:3 select is an ordinary two-byte key telegram with key byte 0x20. The 16:9
                // form below is not a variant of it.
                case eTelegram.eBMSelectPressed_4_3:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x20);
                    break;
                // This is the only key telegram with command 0x47 and three payload bytes. GetEnum
                // matches it with a length check of its own, because the other key rules only
                // guarantee two bytes.
                case eTelegram.eBMSelectPressed_16_9:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x47);
                    data.Add(0x00);
                    data.Add(0x0F);
                    break;
                case eTelegram.eBMChangePressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x30);
                    break;
                case eTelegram.eBMMenuPressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x34);
                    break;
                case eTelegram.eBMModePressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x23);
                    break;
                case eTelegram.eBMTonePressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x04);
                    break;
                // Only the plain knob press is built here. GetEnum also decodes long and released
                // knob forms, 0x45 and 0x85, which no case in this method produces.
                case eTelegram.eBMRotatorKnobPressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x3B;//eIbusController.BordMonitor
                    data.Add(0x48);
                    data.Add(0x05);          
                    break;
                // The numbered buttons go to 0x68 instead of 0x3B. The GetEnum rule for source
                // 0xF0 accepts 0x3B, 0x68 and 0xFF as destinations, so these still decode to the
                // same values.
                case eTelegram.eBMButton1Pressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x48);
                    data.Add(0x11);
                    break;
                // Button key bytes alternate between two sets: buttons 1, 3 and 5 use 0x11, 0x12
                // and 0x13, and buttons 2, 4 and 6 use 0x01, 0x02 and 0x03.
                case eTelegram.eBMButton2Pressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x48);
                    data.Add(0x01);
                    break;
                case eTelegram.eBMButton3Pressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x48);
                    data.Add(0x12);
                    break;
                case eTelegram.eBMButton4Pressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x48);
                    data.Add(0x02);
                    break;
                case eTelegram.eBMButton5Pressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x48);
                    data.Add(0x13);
                    break;
                case eTelegram.eBMButton6Pressed:
                    src = 0xF0;//eIbusController.LCM
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x48);
                    data.Add(0x03);
                    break;
                // Sent from 0x50 to 0x68 with command 0x3B. GetEnum decodes exactly this pair and
                // only the second bytes 0x01 and 0x08, so both steering wheel telegrams
                // round-trip.
                case eTelegram.eSteerWheelNext:
                    src = 0x50;//eIbusController.SteeringWheelHottons
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x3B);
                    data.Add(0x01);
                    break;
                case eTelegram.eSteerWheelPrev:
                    src = 0x50;//eIbusController.SteeringWheelHottons
                    dst = 0x68;//eIbusController.BMBT
                    data.Add(0x3B);
                    data.Add(0x08);
                    break;
                // The two DSP input telegrams differ only in the last byte, 0xA0 or 0xA1. GetEnum
                // has no rule for source 0x68 to destination 0x6A, so a received copy decodes as
                // eNoTelegram.
                case eTelegram.eDspSetDigitalInputActive:
                    src = 0x68;//eIbusController.BM
                    dst = 0x6A;//eIbusController.GLO
                    data.Add(0x36);
                    data.Add(0xA0);
                    break;
                case eTelegram.eDspSetDigitalInputInactive:
                    src = 0x68;//eIbusController.BM
                    dst = 0x6A;//eIbusController.GLO
                    data.Add(0x36);
                    data.Add(0xA1);
                    break;
                // Source 0x00 is one of the two sources GetEnum accepts for remote keys, together
                // with 0x3F. The decoder also takes 0x12 and 0x22 as lock and unlock, while this
                // builder only ever sends 0x16 and 0x26.
                case eTelegram.eRemoteLockPressed:
                    src = 0x00;//Any (e.g. IKE)
                    dst = 0xBF;//eIbusController.Globally
                    data.Add(0x72);
                    data.Add(0x16);
                    break;
                case eTelegram.eRemoteUnlockPressed:
                    src = 0x00;//Any (e.g. IKE)
                    dst = 0xBF;//eIbusController.Globally
                    data.Add(0x72);
                    data.Add(0x26);
                    break;
                // The request is a single command byte. The reply built below travels the other
                // way, from 0x60 to 0x3F, and GetEnum recognizes that reply by its first byte 0xA0
                // alone.
                case eTelegram.ePdcReguest:
                    src = 0x3F;//GM
                    dst = 0x60;//PDC
                    data.Add(0x1B);
                    break;
                // Ten 0xFF bytes follow the 0xA0 command, giving an eleven-byte payload. GetEnum
                // never looks past the first byte of a 0x60-to-0x3F message, so any filler after
                // 0xA0 decodes the same.
                case eTelegram.ePdcData:
                    src = 0x60;//PDC
                    dst = 0x3F;//GM
                    data.Add(0xA0);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    break;
                // Requests sent from 0xBF to 0x80 that carry only a command byte include this one
                // and the odometer, ignition and fuel level requests. No GetEnum block starts from
                // source 0xBF, so none of them decodes back.
                case eTelegram.eObcReqIkeSetting:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x14);
                    break;
                // Requests using command 0x41 put an item number second and a mode byte third. The
                // item numbers match the second-byte keys GetEnum uses for replies that start with
                // 0x24. For example, 0x09 is requested here as eObcReqLimit and decoded from 0x24
                // 0x09 as eObcLimit.
                case eTelegram.eObcReqLimit:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x09);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqDistance:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x07);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqRange:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x06);
                    data.Add(0x01);
                    break;
                // Both timer requests use mode byte 0x03, where every other 0x41 request in this
                // method uses 0x01.
                case eTelegram.eObcReqTimer1:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x0F);
                    data.Add(0x03);
                    break;
                case eTelegram.eObcReqTimer2:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x10);
                    data.Add(0x03);
                    break;
                case eTelegram.eObcReqClock:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x01);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqStopWatch:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x0E);
                    data.Add(0x01);
                    break;      
                case eTelegram.eObcReqConsumption1:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x04);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqConsumption2:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x05);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqAvgSpeed:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x0A);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqArrivalTime:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x08);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcReqOutSideTemp:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x03);
                    data.Add(0x01);
                    break;
                // The two navigation requests differ from the rest: they use source 0xC8,
                // destination 0x7F, and a two-byte payload whose second byte is 0x00. GetEnum's
                // block for source 0x7F only looks at messages going to 0x80.
                case eTelegram.eObcReqNavPos:
                    src = 0xC8;//eIbusController.NAV
                    dst = 0x7F;//eIbusController.Diagnose
                    data.Add(0xA1);
                    data.Add(0x00);
                    break;
                case eTelegram.eObcReqNavLocation:
                    src = 0xC8;//eIbusController.NAV
                    dst = 0x7F;//eIbusController.Diagnose
                    data.Add(0xA3);
                    data.Add(0x00);
                    break;
                case eTelegram.eObcReqOdometer:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x16);
                    break;
                case eTelegram.eObcReqIgnition:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x10);
                    break;
                case eTelegram.eObcReqFuelLevel:
                    src = 0xBF;//eIbusController.Globally
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x12);
                    break;
                // Unlike the other requests to 0x80, this one is sent from 0x5B, the same source
                // eIgnitionReg uses, with the single command byte 0x1D.
                case eTelegram.eObcReqCoollantTemp:
                    src = 0x5B;//eIbusController.EWS
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x1D);
                    break;
                // The date request and all resets below are sent from 0x3B instead of 0xBF. The
                // consumption and average speed resets reuse command 0x41 with mode byte 0x10. For
                // example, 0x41 0x04 0x10 resets the item that 0x41 0x04 0x01 requests.
                case eTelegram.eObcReqDate:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x02);
                    data.Add(0x01);
                    break;
                case eTelegram.eObcResetConsumption1:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x04);
                    data.Add(0x10);
                    break;
                case eTelegram.eObcResetConsumption2:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x05);
                    data.Add(0x10);
                    break;
                case eTelegram.eObcResetAvgSpeed:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x41);
                    data.Add(0x0A);
                    data.Add(0x10);
                    break;
                // The distance and timer resets use command 0x40 with two value bytes: 0x00 0x00
                // for the distance and 0xFF 0xFF for both timers.
                case eTelegram.eObcResetDistance:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x40);
                    data.Add(0x07);
                    data.Add(0x00);
                    data.Add(0x00);
                    break;
                case eTelegram.eObcResetTimer1:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x40);
                    data.Add(0x0F);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    break;
                case eTelegram.eObcResetTimer2:
                    src = 0x3B;//eIbusController.BordMonitor
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x40);
                    data.Add(0x10);
                    data.Add(0xFF);
                    data.Add(0xFF);
                    break;
                // This uses the same command byte 0x10 as eObcReqIgnition, but its source is 0x5B
                // instead of 0xBF.
                case eTelegram.eIgnitionReg:
                    src = 0x5B;//eIbusController.EWS
                    dst = 0x80;//eIbusController.IKE
                    data.Add(0x10);
                    break;
                // This is the only case that takes its addresses from
                // Converter.IBusControllerToByte instead of literal bytes, so its source and
                // destination are whatever that conversion returns for DIS and LCM.
                case eTelegram.eLightLightsOFF:
                    src = Converter.IBusControllerToByte(eIbusController.DIS);
                    dst = Converter.IBusControllerToByte(eIbusController.LCM);
                    data.Add(0x9F);
                    data.Add(0x73);
                    break;
                // GetEnum's last rule decodes this request back: source 0x3F to destination 0xD0
                // with first byte 0x0B.
                case eTelegram.eLightLszReqLight:
                    src = 0x3F;
                    dst = 0xD0;
                    data.Add(0x0B);
                    break;
                
                // Returning here skips the constructor, so an unhandled value gives null, not a
                // message with zero addresses and an empty payload.
                default:
                    return null;
            }
            // The name passed in is the enum member's identifier text, for example
            // "eBMMenuPressed" for eTelegram.eBMMenuPressed.
            return new IBusMessage(src, dst, data, telegramEnum.ToString());
        }


        #endregion

        /// <summary>
        /// Classifies a message by testing source and destination pairs in a fixed order. The first
        /// block whose pair matches owns the message, and inside it the first matching payload rule
        /// wins. Most blocks end with their own eNoTelegram return, so once such a block's pair
        /// matches, no later block is tried. The trip-computer block, the two 0xD0 blocks and the
        /// 0x3F-to-0xD0 block can instead fall through to the final return.
        /// </summary>
        public static eTelegram GetEnum(iIBusMessage tMsg)
        {
            // Disconnect messages are answered before any byte is read, so their addresses and
            // payload play no part in the result.
            if (tMsg is DisconnectMessage)
            {
                return eTelegram.eControlMessage;
            }
            Byte src = tMsg.Src;
            Byte dst = tMsg.Dst;
            // The list is used as it stands. A null Data throws at the first Count or index below;
            // each block checks Count before it reads a byte, so a short payload returns
            // eNoTelegram.
            List<byte> data = tMsg.Data;

            // Ping
            if (src == 0xAA && dst == 0xAA)
            {
                // This test runs before any payload access, so a 0xAA to 0xAA message is a ping
                // whatever its data, even when the payload is empty.
                return eTelegram.ePingMessage;
            }
            // metra received by BMBT
            if (src == 0xF0 && (dst == 0x3B || dst == 0x68 || dst == 0xFF))
            {
                // Every key rule reads two bytes, so shorter payloads stop here. For example, a
                // lone 0x48 byte gives eNoTelegram.
                if (data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                // Only the first two bytes are compared, so extra bytes after them do not change
                // the result. For example, 0x48 0x10 0x00 still decodes as left arrow pressed.
                if (data[0] == 0x48 && data[1] == 0x10)
                {
                    return eTelegram.eBMArrowLeftPressed;
                }
                if (data[0] == 0x48 && data[1] == 0x50)
                {
                    return eTelegram.eBMArrowLeftPressedLong;
                }
                if (data[0] == 0x48 && data[1] == 0x90)
                {
                    return eTelegram.eBMArrowLeftReleased;
                }
                if (data[0] == 0x48 && data[1] == 0x00)
                {
                    return eTelegram.eBMArrowRightPressed;
                }
                if (data[0] == 0x48 && data[1] == 0x40)
                {
                    return eTelegram.eBMArrowRightPressedLong;
                }
                if (data[0] == 0x48 && data[1] == 0x80)
                {
                    return eTelegram.eBMArrowRightReleased;
                }
                if (data[0] == 0x48 && data[1] == 0x05)
                {
                    return eTelegram.eBMRotatorKnobPressed;
                }
                // These long and released knob forms have no builder case in GetTelegram. They
                // follow the same plus 0x40 and plus 0x80 scheme as the other keys, starting from
                // the 0x05 press.
                if (data[0] == 0x48 && data[1] == 0x45)
                {
                    return eTelegram.eBMRotatorKnobPressedLong;
                }
                if (data[0] == 0x48 && data[1] == 0x85)
                {
                    return eTelegram.eBMRotatorKnobReleased;
                }
                // Unlike the other keys, the knob turn is matched over a range of second bytes.
                // 0x01 to 0x09 count as left and 0x81 to 0x89 as right, so any step count inside a
                // range gives the same event. GetTelegram builds one step, 0x49 0x01 and 0x49 0x81.
                if (data[0] == 0x49 && (data[1] >= 0x01 && data[1] <= 0x09))
                {
                    return eTelegram.eBMRotatorKnobTurnedLeft;
                }
                // A first byte of 0x49 with a second byte from 0x0A to 0x80, or above 0x89,
                // matches neither turn range. No other rule uses 0x49, so such a message ends as
                // eNoTelegram.
                if (data[0] == 0x49 && (data[1] >= 0x81 && data[1] <= 0x89))
                {
                    return eTelegram.eBMRotatorKnobTurnedRight;
                }
                if (data[0] == 0x48 && data[1] == 0x14)
                {
                    return eTelegram.eBMReversePressed;
                }
                if (data[0] == 0x48 && data[1] == 0x94)
                {
                    return eTelegram.eBMReverseReleased;
                }
                if (data[0] == 0x48 && data[1] == 0x54)
                {
                    return eTelegram.eBMReversePressedLong;
                }
                if (data[0] == 0x48 && data[1] == 0x47)
                {
                    return eTelegram.eBMClockPressedLong;
                }
                if (data[0] == 0x48 && data[1] == 0x07)
                {
                    return eTelegram.eBMClockPressed;
                }
                if (data[0] == 0x48 && data[1] == 0x87)
                {
                    return eTelegram.eBMClockReleased;
                }
                if (data[0] == 0x48 && data[1] == 0x73)
                {
                    return eTelegram.eBMDolbyPressedLong;
                }
                if (data[0] == 0x48 && data[1] == 0x33)
                {
                    return eTelegram.eBMDolbyPressed;
                }
                if (data[0] == 0x48 && data[1] == 0xB3)
                {
                    return eTelegram.eBMDolbyReleased;
                }
                if (data[0] == 0x48 && data[1] == 0x23)
                {
                    return eTelegram.eBMModePressed;
                }
                if (data[0] == 0x48 && data[1] == 0x20)//4:3
                {
                    return eTelegram.eBMSelectPressed_4_3;
                }
                // This is the only three-byte key rule, so it checks the third byte's presence
                // itself.
                if (data.Count > 2 && data[0] == 0x47 && data[1] == 0x00 && data[2] == 0x0F) //16:9
                {
                    return eTelegram.eBMSelectPressed_16_9;
                }
                if (data[0] == 0x48 && data[1] == 0x30)
                {
                    return eTelegram.eBMChangePressed;
                }
                if (data[0] == 0x48 && data[1] == 0x34)
                {
                    return eTelegram.eBMMenuPressed;
                }
                if (data[0] == 0x48 && data[1] == 0x04)
                {
                    return eTelegram.eBMTonePressed;
                }
                // Button payloads are decoded for destinations 0x3B, 0x68 and 0xFF alike.
                if (data[0] == 0x48 && data[1] == 0x11)
                {
                    return eTelegram.eBMButton1Pressed;
                }
                if (data[0] == 0x48 && data[1] == 0x01)
                {
                    return eTelegram.eBMButton2Pressed;
                }
                if (data[0] == 0x48 && data[1] == 0x12)
                {
                    return eTelegram.eBMButton3Pressed;
                }
                if (data[0] == 0x48 && data[1] == 0x02)
                {
                    return eTelegram.eBMButton4Pressed;
                }
                if (data[0] == 0x48 && data[1] == 0x13)
                {
                    return eTelegram.eBMButton5Pressed;
                }
                if (data[0] == 0x48 && data[1] == 0x03)
                {
                    return eTelegram.eBMButton6Pressed;
                }
                // Button 6 is the only numbered button with a decoded release. Its byte 0x83 is
                // the pressed byte 0x03 plus 0x80, as with the other keys.
                if (data[0] == 0x48 && data[1] == 0x83)
                {
                    return eTelegram.eBMButton6Released;
                }
                // Any other payload from 0xF0 to these three destinations stops here and never
                // reaches the later blocks.
                return eTelegram.eNoTelegram;
            }
            // Remote key
            if ((src == 0x00 || src == 0x3F) && dst == 0xBF)
            {
                // Each remote rule reads both bytes, so a one-byte payload is no telegram.
                if (data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                // Two second bytes map to each key: 0x26 or 0x22 means unlock, and 0x16 or 0x12
                // means lock. Source 0x3F is accepted here as well as 0x00.
                if (data[0] == 0x72 && (data[1] == 0x26 || data[1] == 0x22))
                {
                    return eTelegram.eRemoteUnlockPressed;
                }
                if (data[0] == 0x72 && (data[1] == 0x16 || data[1] == 0x12))
                {
                    return eTelegram.eRemoteLockPressed;
                }
                return eTelegram.eNoTelegram;
            }
            // Telegrams from mass storage
            if (src == 0x68 && dst == 0x18)
            {
                // This test runs before the length check, so a payload with a single 0x01 byte
                // decodes as alive. An empty payload is no telegram.
                if (data.Count > 0 && data[0] == 0x01)
                {
                    return eTelegram.eRadCdRegAlive;
                }
                // Every remaining rule in this block compares three bytes.
                if (data.Count < 3)
                {
                    return eTelegram.eNoTelegram;
                }
                // Each rule needs 0x38 first and an exact second and third byte. For example, 0x38
                // 0x0A 0x00 is next and 0x38 0x0A 0x01 is previous, so the third byte alone
                // separates those two.
                if (data[0] == 0x38 && data[1] == 0x00 && data[2] == 0x00)
                {
                    return eTelegram.eRadCdReqState;
                }
                else if (data[0] == 0x38 && data[1] == 0x03 && data[2] == 0x00)
                {
                    return eTelegram.eRadCdPlay;
                }
                else if (data[0] == 0x38 && data[1] == 0x02 && data[2] == 0x00)
                {
                    return eTelegram.eRadCdPause;
                }
                else if (data[0] == 0x38 && data[1] == 0x01 && data[2] == 0x00)
                {
                    return eTelegram.eRadCdStop;
                }
                else if (data[0] == 0x38 && data[1] == 0x0A && data[2] == 0x00)
                {
                    return eTelegram.eRadCdNext;
                }
                else if (data[0] == 0x38 && data[1] == 0x0A && data[2] == 0x01)
                {
                    return eTelegram.eRadCdPrev;
                }
                else if (data[0] == 0x38 && data[1] == 0x07 && data[2] == 0x01)
                {
                    return eTelegram.eRadCdM7F1;
                }
                // Messages from 0x68 to 0x18 that match no rule stop here. The same source going
                // to 0x3B is handled by the next block instead.
                return eTelegram.eNoTelegram;
            }
            // GT1 LCD <-> BordMonitor requests
            if (src == 0x68 && dst == 0x3B)
            {
                // The two-byte clear rules come first. Each text rule after them needs more bytes,
                // and the length checks in between return eNoTelegram as soon as the payload is
                // too short for the next rule.
                if (data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                // Command 0x46 with a second byte gives the clear reason. The bytes 0x02, 0x0C,
                // 0x04 and 0x01 are tested in that order.
                if (data[0] == 0x46 && data[1] == 0x02)
                {
                    return eTelegram.eRadGtLcdClear_RadioDisplayOff;
                }
                if (data[0] == 0x46 && data[1] == 0x0C)
                {
                    return eTelegram.eRadGtLcdClear_SelectOffToneOff;
                }
                if (data[0] == 0x46 && data[1] == 0x04)
                {
                    return eTelegram.eRadGtLcdClear_SelectOff;
                }
                if (data[0] == 0x46 && data[1] == 0x04)
                {
                    return eTelegram.eRadGtLcdClear_ToneOff;
                }
                if (data[0] == 0x46 && data[1] == 0x01)
                {
                    return eTelegram.eRadGtLcdClear_NoDisplayRequired;
                }
                // Eight bytes are the minimum for the first text rule, which compares indexes 0 to
                // 7.
                if (data.Count < 8)
                {
                    return eTelegram.eNoTelegram;
                }
                // Concert Radio info
                if (data[0] == 0xA5 && data[1] == 0x62 && data[2] == 0x01 && data[3] == 0x04 && data[4] == 0x20 && data[5] == 0x54 && data[6] == 0x20 && data[7] == 0x20)
                {
                    return eTelegram.eRadGtLcdClear_RadioModeActive;
                }
                // The next rule also reads index 8, so nine bytes are needed.
                if (data.Count < 9)
                {
                    return eTelegram.eNoTelegram;
                }
                // 8 characters behind next data packet
                if (data[0] == 0xA5 && data[1] == 0x62 && data[2] == 0x01 && 
                   (data[3] == 0x41 && data[4] == 0x20 &&
                     ((data[5] == 0x20 && data[6] == 0x46 && data[7] == 0x4D) ||
                      (data[5] == 0x46 && data[6] == 0x4D && data[7] == 0x44) ||
                      (data[5] == 0x4C && data[6] == 0x57 && data[7] == 0x20) ||
                      (data[5] == 0x4C && data[6] == 0x57 && data[7] == 0x41) ||
                      (data[5] == 0x53 && data[6] == 0x57 && data[7] == 0x20) ||
                      (data[5] == 0x53 && data[6] == 0x57 && data[7] == 0x41) ||
                      (data[5] == 0x4D && data[6] == 0x57 && data[7] == 0x20) ||
                      (data[5] == 0x4D && data[6] == 0x57 && data[7] == 0x41))))
                {
                    // Radio mode is reported only when byte 8 is also 0x20. Otherwise the message
                    // goes on to the menu rule below.
                    if (data[8] == 0x20)
                    {
                        return eTelegram.eRadGtLcdClear_RadioModeActive;
                    }
                }
                // This rule runs after both radio rules, so they take precedence. A header of 0xA5
                // 0x62 0x01 with 0x20 at index 4 and at index 5 counts as menu whatever index 3
                // holds.
                if (data[0] == 0xA5 && data[1] == 0x62 && data[2] == 0x01 && data[4] == 0x20 && data[5] == 0x20 && data[5] == 0x20)
                {
                    return eTelegram.eRadGtLcdClear_MenuActive;
                }
                // The player rule reads up to index 14, so fifteen bytes are needed.
                if (data.Count < 15)
                {
                    return eTelegram.eNoTelegram;
                }
                // Player Info
                if ((data[5] == 0x31 || data[5] == 0x32 || data[5] == 0x33 || data[5] == 0x34 || data[5] == 0x35 || data[5] == 0x36) &&
                    (data[6] == 0x3A && data[8] == 0x4E && data[9] == 0x4F && data[11] == 0x44 && data[12] == 0x49 && data[13] == 0x53 && data[14] == 0x43))
                {
                    return eTelegram.eRadGtLcdClear_PiActive;
                }
                // Sixteen bytes cover indexes 0 to 15 for the tape and aux rules.
                if (data.Count < 16)
                {
                    return eTelegram.eNoTelegram;
                }
                // CDC and 2 next datas     no tape            no aux
                if ((data[0] == 0x23 && data[1] == 0x62 && data[2] == 0x10 && data[3] == 0x4E && data[4] == 0x4F && data[5] == 0x20 && data[6] == 0x54 && data[7] == 0x41 && data[8] == 0x50 && data[9] == 0x45 && data[10] == 0x20 && data[11] == 0x20 && data[12] == 0x20 && data[13] == 0x20 && data[14] == 0x20 && data[15] == 0x20) ||
                    (data[0] == 0x23 && data[1] == 0x62 && data[2] == 0x30 && data[3] == 0x07 && data[4] == 0x20 && data[5] == 0x20 && data[6] == 0x20 && data[7] == 0x20 && data[8] == 0x20 && data[9] == 0x08 && data[10] == 0x20 && data[11] == 0x20 && data[12] == 0x4E && data[13] == 0x4F && data[14] == 0x20 && data[15] == 0x54 && data.Count > 18 && data[16] == 0x41 && data[17] == 0x50 && data[18] == 0x45))
                {
                    return eTelegram.eRadGtLcdClear_TapeModeActive;
                }
                if (data[0] == 0x23 && data[1] == 0x62 && data[2] == 0x10 && data[3] == 0x41 && data[4] == 0x55 && data[5] == 0x58 && data[6] == 0x20 && data[7] == 0x20 && data[8] == 0x20 && data[9] == 0x20 && data[10] == 0x20 && data[11] == 0x20 && data[12] == 0x20 && data[13] == 0x20 && data[14] == 0x20 && data[15] == 0x20)
                {
                    return eTelegram.eRadGtLcdClear_AuxModeActive;
                }
                // PI and last 4 characters
                if (data.Count > 23 && data[0] == 0x21 && data[1] == 0x60 && data[2] == 0x00 && data[3] == 0x60 && data[4] == 0x06 && data[5] == 0x50 && data[6] == 0x31 && data[7] == 0x3A && data[8] == 0x20 && data[9] == 0x4E && data[10] == 0x4F && data[11] == 0x20 && data[12] == 0x44 && data[13] == 0x49 && data[14] == 0x53 && data[15] == 0x43 && data[16] == 0x06 && data[17] == 0x50 && data[18] == 0x32 && data[19] == 0x3A && data[20] == 0x20 && data[21] == 0x4E && data[22] == 0x4F && data[23] == 0x20 && data[12] == 0x44 && data[13] == 0x49 && data[14] == 0x53 && data[15] == 0x43)
                {
                    return eTelegram.eRadGtLcdClear_PiActiveBM24;
                }
                return eTelegram.eNoTelegram;
            }
            // IKE normal
            if (src == 0x80 && dst == 0xBF && data.Count > 0 && data[0] == 0x11)
            {
                // A lone 0x11 byte has no state byte, so it returns eNoTelegram instead of falling
                // through to the next block.
                if (data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                // The second byte is read as a state from 0x00 to 0x04. For example, 0x11 0x02
                // gives eIgnitionOn, and 0x05 or higher gives eNoTelegram.
                switch (data[1])
                {
                    case 0x00:
                        return eTelegram.eIgnitionOff;
                    case 0x01:
                        return eTelegram.eIgnitionAcc;
                    case 0x02:
                        return eTelegram.eIgnitionOn;
                    case 0x03:
                        return eTelegram.eIgnitionAccOn;
                    case 0x04:
                        return eTelegram.eIgnitionStart;
                    default:
                        return eTelegram.eNoTelegram;
                }
            }
            // IKE data
            if (src == 0x80 && dst == 0xBF)
            {
                // The result here depends on the first byte only; later bytes are not checked. Any
                // 0x80-to-0xBF message not matched here returns, so the trip-computer block below
                // never sees destination 0xBF.
                if (data.Count < 1)
                {
                    return eTelegram.eNoTelegram;
                }
                if (data[0] == 0x18)
                {
                    return eTelegram.eSpeedAndRpm;
                }
                if (data[0] == 0x17)
                {
                    return eTelegram.eObcOdometer;
                }
                if (data[0] == 0x19)
                {
                    return eTelegram.eObcCoollantTemp;
                }
                return eTelegram.eNoTelegram;
            }
            // Steering Wheel hottons
            if (src == 0x50 && dst == 0x68)
            {
                // Only the two combinations that GetTelegram also builds are decoded, and both
                // need two bytes.
                if (data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                if (data[0] == 0x3B && data[1] == 0x01)
                {
                    return eTelegram.eSteerWheelNext;
                }
                if (data[0] == 0x3B && data[1] == 0x08)
                {
                    return eTelegram.eSteerWheelPrev;
                }
                return eTelegram.eNoTelegram;
            }
            // Source 0x60 is matched before its destination, so every message from it ends in this
            // block whatever its destination. The recognized forms are 0x3F with first byte 0xA0
            // and 0xD0 with first byte 0x5A.
            if (src == 0x60)
            {
                if (data.Count < 1)
                {
                    return eTelegram.eNoTelegram;
                }
                if (dst == 0x3F && data[0] == 0xA0)
                {
                    return eTelegram.ePdcData;
                }
                if (dst == 0xD0 && data[0] == 0x5A)
                {
                    return eTelegram.ePdcStart;
                }
                return eTelegram.eNoTelegram;
            }
            // Likewise, every message from 0x7F is settled here. Only destination 0x80 with 0x1F
            // 0x40 at the start of the payload is recognized.
            if (src == 0x7F)
            {
                if (dst != 0x80)
                {
                    return eTelegram.eNoTelegram;
                }
                if(data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                if (data[0] == 0x1F && data[1] == 0x40)
                {
                    return eTelegram.eDateTime;
                }
                return eTelegram.eNoTelegram;
            }
            // Trip-computer replies are keyed by the second byte once the first byte is 0x24. An
            // empty payload or a first byte other than 0x24 falls through to the light rules and
            // ends as eNoTelegram.
            if (src == 0x80 && (dst == 0xE7 || dst == 0xFF))
            {
                if (data.Count > 0 && data[0] == 0x24)
                {
                    // A lone 0x24 byte returns eNoTelegram here instead of falling through to the
                    // light rules.
                    if (data.Count < 2)
                    {
                        return eTelegram.eNoTelegram;
                    }
                    // The item byte uses the same numbering as the 0x41 requests in GetTelegram.
                    // For example, 0x24 0x0A decodes as eObcAvgSpeed, matching eObcReqAvgSpeed's
                    // 0x41 0x0A. Cases are listed out of numeric order, but each value is
                    // distinct.
                    switch (data[1])
                    {
                        //Air Temperatur
                        case 0x03:
                            return eTelegram.eObcOutsideTemp;
                        //Cons 1
                        case 0x04:
                            return eTelegram.eObcCons1;
                        //Cons 2
                        case 0x05:
                            return eTelegram.eObcCons2;
                        //Range
                        case 0x06:
                            return eTelegram.eObcRange;
                        //Avg_Speed
                        case 0x0A:
                            return eTelegram.eObcAvgSpeed;
                        //Distance
                        case 0x07:
                            return eTelegram.eObcDistance;
                        //Ankunft
                        case 0x08:
                            return eTelegram.eObcArrival;
                        //Limit
                        case 0x09:
                            return eTelegram.eObcLimit;
                        //Stopwatch
                        case 0x0E:
                            return eTelegram.eObcStopWatch;
                        //Timer 1
                        case 0x0F:
                            return eTelegram.eObcTimer1;
                        //Timer 2
                        case 0x10:
                            return eTelegram.eObcTimer2;
                        //Clock
                        case 0x01:
                            return eTelegram.eObcClock;
                        //Date
                        case 0x02:
                            return eTelegram.eObcDate;
                        default:
                            return eTelegram.eNoTelegram;
                    }
                }        
            }
            // Two bytes are required. The first byte selects the kind, and for 0x5B the second
            // byte is compared against three bands.
            if (src == 0xD0 && dst == 0xBF)
            {
                if (data.Count < 2)
                {
                    return eTelegram.eNoTelegram;
                }
                switch (data[0])
                {
                    //BlinkOFF
                    case 0x5B:
                        // The bands are upper bounds tested in order: below 0x1F is off, 0x1F to
                        // 0x3E is left, and 0x3F to 0x5E is right. For example, 0x20 gives
                        // eLightBlinkLeft. From 0x5F upward the switch breaks, and the message
                        // falls through to the final eNoTelegram.
                        if (data[1] < 0x1F)
                        {
                            return eTelegram.eLightBlinkOFF;
                        }
                        //BlinkLeft
                        else if (data[1] < 0x3F)
                        {
                            return eTelegram.eLightBlinkLeft;
                        }
                        //BlinkRight
                        else if (data[1] < 0x5F)
                        {
                            return eTelegram.eLightBlinkRight;
                        }
                        break;
                    //Dimmer
                    case 0x5C:
                        // The dimmer result does not depend on the second byte, although the
                        // length check above still requires it.
                        return eTelegram.eLightDimmer;
                    default:
                        break;
                }
            }
            // At least eighteen bytes are required before the first byte is checked, so a shorter
            // payload starting with 0xA0 is not a light state. A long payload with another first
            // byte falls through to the final return.
            if (src == 0xD0 && dst == 0x3F)
            {
                if (data.Count < 18)
                {
                    return eTelegram.eNoTelegram;
                }
                //light state
                if (data[0] == 0xA0)
                {
                    return eTelegram.eLightLsz;
                }
            }
            // This is the same pair and first byte that GetTelegram uses for eLightLszReqLight.
            // Any other first byte falls through to the final return.
            if (src == 0x3F && dst == 0xD0)
            {
                if (data.Count < 1)
                {
                    return eTelegram.eNoTelegram;
                }
                //light state
                if (data[0] == 0x0B)
                {
                    return eTelegram.eLightLszReqLight;
                }
            }
            // Reached when no source and destination pair matched, or when one of the fall-through
            // blocks found no matching rule.
            return eTelegram.eNoTelegram;
        }
    }
}
