/*
 * Static mappings between the program's enums and bus bytes. IBusControllerToByte turns a
 * controller enum into its address byte; the enum constructor of IBusMessage and
 * BMLedToIbusMessage both use it. iBusTelegrammToSurfaceControl is an extension that turns a
 * received telegram into a surface control command. BMLedToIbusMessage packs three LED states into
 * one data byte of a new message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DradeRix.Enum;

namespace DradeRix
{
    public static class Converter
    {
        public static byte IBusControllerToByte(eIbusController tIbusController)
        {
            // LCM and LSZ both map to 0xD0, so the byte alone can't tell them apart; GEN and any
            // value not listed both give 0x00.
            switch (tIbusController)
            {
                //lights control or light control panel
                case eIbusController.LCM:
                    return 0xD0;
                //diagnostic report
                case eIbusController.DIS:
                    return 0x3F;
                //Universal
                case eIbusController.GEN:
                    return 0x00;
                //from instrument cluster, cluster
                case eIbusController.IKE:
                    return 0x80;
                //Multi-functional Display
                case eIbusController.MID:
                    return 0xC0;            
                //from telephone module
                case eIbusController.TEL:
                    return 0xC8;
                //Information
                case eIbusController.ANZV:
                    return 0xE7;
                //from body module (door module)
                case eIbusController.LOC:
                    return 0xFF;
                //from command and display unit also BM
                case eIbusController.BMBT:
                    return 0xF0;
                //Seat
                case eIbusController.SES:
                    return 0x30;
                //CDChanger, CDC  CD changer
                case eIbusController.CdChanger:
                    return 0x18;
                //Global Positioning System update devices
                case eIbusController.GPS:
                    return 0x7F;
                //Car Radio
                case eIbusController.RAD:
                    return 0x68;
                //from zone module, Light control panel
                case eIbusController.LSZ:
                    return 0xD0;
            }
            return 0x00;
        }

        /// <summary>
        /// Left and right knob turns map to down and up, a reverse press to back and a long reverse
        /// press to home. Both select telegrams open the context menu, and every other telegram
        /// gives eERROR.
        /// </summary>
        public static eControls iBusTelegrammToSurfaceControl(this eTelegram tTelegram)
        {
            switch (tTelegram)
            {
                case eTelegram.eBMRotatorKnobTurnedLeft:
                    return eControls.eDown;
                case eTelegram.eBMRotatorKnobTurnedRight:
                    return eControls.eUp;
                case eTelegram.eBMReversePressed:
                    return eControls.eBack;
                case eTelegram.eBMReversePressedLong:
                    return eControls.eHome;
                case eTelegram.eBMSelectPressed_4_3:
                case eTelegram.eBMSelectPressed_16_9:
                    return eControls.eContextMenu;

                default:
                    return eControls.eERROR;
            }
        }

        /// <summary>
        /// All three LEDs default to off, so a call with no arguments builds a message whose state
        /// byte is zero; the source is the TEL address and the destination the ANZV address.
        /// </summary>
        public static iIBusMessage BMLedToIbusMessage(eLedState greenLed = eLedState.eOff,
            eLedState yellowLed = eLedState.eOff, eLedState redLed = eLedState.eOff)
        {
            var src = IBusControllerToByte(eIbusController.TEL);
            var dst = IBusControllerToByte(eIbusController.ANZV);

            var data = new List<byte>();
            var byteAsByteArray = new byte[1];
            // Each LED owns two bits of the state byte: red bits 0 and 1, yellow 2 and 3, green 4
            // and 5. Any state but eOff sets the lower bit, and eBlink also sets the upper one.
            var bitArray = new BitArray(8);
            if (greenLed != eLedState.eOff)
            {
                bitArray.Set(4, true);
            }
            if (greenLed == eLedState.eBlink)
            {
                bitArray.Set(5, true);
            }

            if (yellowLed != eLedState.eOff)
            {
                bitArray.Set(2, true);
            }
            if (yellowLed == eLedState.eBlink)
            {
                bitArray.Set(3, true);
            }

            if (redLed != eLedState.eOff)
            {
                bitArray.Set(0, true);
            }
            if (redLed == eLedState.eBlink)
            {
                bitArray.Set(1, true);
            }

            // BitArray.CopyTo puts bit 0 in the least significant position, so green blinking with
            // yellow on sets bits 5, 4 and 2, giving 0x34.
            bitArray.CopyTo(byteAsByteArray, 0);
            
            data.Add(0x2B);
            data.Add(byteAsByteArray[0]);
            return new IBusMessage(src, dst, data,
                string.Format(@"BMLedMessage: green: '{0}' yellow:'{1}' red: '{2}'", greenLed, yellowLed, redLed));
        }
    }
}
