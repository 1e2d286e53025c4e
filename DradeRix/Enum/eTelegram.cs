/*
 * Names every telegram kind the program tells apart on the bus. Each member carries a
 * DescriptionAttribute holding readable text, and the members are grouped by the device or feature
 * involved. iIBusMessage exposes one of these through TelegramEnum. CustomAction prints that value
 * in its logs and writes eNoTelegram messages at debug level. No member has an explicit value, so
 * the declaration order alone sets every number.
 */
using System.ComponentModel;

namespace DradeRix.Enum
{
    /// <summary>
    /// Values count up from 0 in declaration order: eRemoteUnlockPressed is 0, eBMArrowLeftPressed
    /// is 2 and eIgnitionOff is 58. Inserting or moving a member shifts every later value, which
    /// affects anything that stores or casts the number.
    /// </summary>
    public enum eTelegram
    {
        //BordMonitor Control
        [Description("Remote Control: unlock pressed")] eRemoteUnlockPressed,
        /// <summary>
        /// String concatenation, as in CustomAction's log lines, prints the member name such as
        /// eRemoteLockPressed rather than the Description text. Getting the text requires reading
        /// the attribute through reflection.
        /// </summary>
        [Description("Remote Control: lock pressed")] eRemoteLockPressed,

        /// <summary>
        /// Each arrow side has three members (pressed, pressed long, released), together taking
        /// values 2 to 7.
        /// </summary>
        [Description("BM Arrow left pressed")] eBMArrowLeftPressed,
        [Description("BM Arrow left pressed long")] eBMArrowLeftPressedLong,
        [Description("BM Arrow left released")] eBMArrowLeftReleased,
        [Description("BM Arrow right pressed")] eBMArrowRightPressed,
        [Description("BM Arrow right pressed long")] eBMArrowRightPressedLong,
        [Description("BM Arrow right released")] eBMArrowRightReleased,

        /// <summary>
        /// The Clock, Dolby and Reverse groups put the long press before the plain press, unlike
        /// the arrow groups, so no fixed offset links the states across groups.
        /// </summary>
        [Description("BM Clock button pressed long")] eBMClockPressedLong,
        [Description("BM Clock button pressed")] eBMClockPressed,
        [Description("BM Clock button released")] eBMClockReleased,

        [Description("BM DOLBY pressed long")] eBMDolbyPressedLong,
        [Description("BM DOLBY pressed")] eBMDolbyPressed,
        [Description("BM DOLBY released")] eBMDolbyReleased,

        [Description("BM reverse pressed long")] eBMReversePressedLong,
        [Description("BM reverse pressed")] eBMReversePressed,
        [Description("BM reverse released")] eBMReverseReleased,

        /// <summary>
        /// The two Select members differ only by the aspect ratio named in their descriptions.
        /// </summary>
        [Description("BM Select pressed 4:3")] eBMSelectPressed_4_3,
        [Description("BM Select pressed 16:9")] eBMSelectPressed_16_9,
        
        [Description("BM Change pressed")] eBMChangePressed,

        [Description("BM Menu pressed")] eBMMenuPressed,
        [Description("BM Mode pressed")] eBMModePressed,
        [Description("BM Tone pressed")] eBMTonePressed,
        [Description("BM FM pressed")] eBMFMPressed,
        [Description("BM AM pressed")] eBMAMPressed,
        [Description("BM Button1 pressed")] eBMButton1Pressed,
        [Description("BM Button2 pressed")] eBMButton2Pressed,
        [Description("BM Button3 pressed")] eBMButton3Pressed,
        [Description("BM Button4 pressed")] eBMButton4Pressed,
        [Description("BM Button5 pressed")] eBMButton5Pressed,
        [Description("BM Button6 pressed")] eBMButton6Pressed,
        /// <summary>
        /// Button6 is the only numbered button that has a released member.
        /// </summary>
        [Description("BM Button6 released")] eBMButton6Released,
        [Description("BM Rotator Knob pressed")] eBMRotatorKnobPressed,
        [Description("BM Rotator Knob pressed long")] eBMRotatorKnobPressedLong,
        [Description("BM Rotator Knob released")] eBMRotatorKnobReleased,
        [Description("BM Rotator Knob turned left")] eBMRotatorKnobTurnedLeft,
        [Description("BM Rotator Knob turned right")] eBMRotatorKnobTurnedRight,


        //Digital Input Active
       
        [Description("DSP Set D-IN active")] eDspSetDigitalInputActive,
        /// <summary>
        /// The digital input pair sits at values 37 and 38.
        /// </summary>
        [Description("DSP Set D-IN inactive")] eDspSetDigitalInputInactive,

        //RAD <-> CD_CHANGER
        [Description("RAD: CD Register Alive")] eRadCdRegAlive,
        /// <summary>
        /// The CD changer members take values 39 to 46, and each description starts with "RAD:".
        /// </summary>
        [Description("RAD: CD Request State")] eRadCdReqState,
        [Description("RAD: CD Play")] eRadCdPlay,
        [Description("RAD: CD Pause")] eRadCdPause,
        [Description("RAD: CD Stop")] eRadCdStop,
        [Description("RAD: CD Next")] eRadCdNext,
        [Description("RAD: CD Prev")] eRadCdPrev,
        [Description("RAD: CD M7F1")] eRadCdM7F1,

        //RAD <--> GT1 GLOBAL LCD
       [Description("RAD: Clear LCD select off, tone off Stop scroll")] eRadGtLcdClear_SelectOffToneOff,
        /// <summary>
        /// Each LCD-clear member names its state after the underscore; the descriptions mark which
        /// states require a display.
        /// </summary>
        [Description("RAD: Clear LCD Radiomode off")] eRadGtLcdClear_RadioDisplayOff,
        [Description("RAD: Clear LCD select off")] eRadGtLcdClear_SelectOff,
        [Description("RAD: Clear LCD tone off")] eRadGtLcdClear_ToneOff,
        [Description("RAD: Clear LCD no display required")] eRadGtLcdClear_NoDisplayRequired,
        [Description("RAD: Clear LCD Radio mode active (Display required)")] eRadGtLcdClear_RadioModeActive,
        [Description("RAD: Clear LCD Menu Active (Display required)")] eRadGtLcdClear_MenuActive,
        [Description("RAD: Clear LCD Tape Mode Active (Display required)")] eRadGtLcdClear_TapeModeActive,
        [Description("RAD: Clear LCD Pi Active (Display required)")] eRadGtLcdClear_PiActive,
        [Description("RAD: Clear LCD Pi Active (BM Version) (Display required)")] eRadGtLcdClear_PiActiveBM24,
        [Description("RAD: Clear LCD Aux Mode active (Display required)")] eRadGtLcdClear_AuxModeActive,

            //Ignition
        [Description("Ignition: Off")] eIgnitionOff,
        /// <summary>
        /// eIgnition holds Off, Acc, On, AccOn and Start but has no Reg member, and its values
        /// start at 0 where these start at 58. A direct cast between the two enums therefore gives
        /// the wrong member.
        /// </summary>
        [Description("Ignition: Acc")] eIgnitionAcc,
        [Description("Ignition: On")] eIgnitionOn,
        [Description("Ignition: AccOn")] eIgnitionAccOn,
        [Description("Ignition: Start")] eIgnitionStart,
        [Description("Ignition: Reg")] eIgnitionReg,
        


        //SteerWheel Control
        [Description("Steer Wheel: Next")] eSteerWheelNext,
        [Description("Steer Wheel: Prev")] eSteerWheelPrev,

        //PDC
        [Description("PDC: Start")] ePdcStart,
        [Description("PDC: Data")] ePdcData,
        [Description("PDC: Reguest")] ePdcReguest,

        //Date Time LCM
        [Description("LCM: DateTime")] eDateTime,

        //OBC MID <-> BORDCOMPUTER
        [Description("MID: Request IKE setting")] eObcReqIkeSetting,
        /// <summary>
        /// The request members (values 70 to 89) do not line up with the value members starting at
        /// eObcOutsideTemp. They are named differently (Consumption1 against Cons1, OutSideTemp
        /// against OutsideTemp), they are ordered differently, and some requests such as NavPos,
        /// NavLocation and Ignition have no counterpart. Pairing them by name or by position does
        /// not work.
        /// </summary>
        [Description("MID: Request Limit")] eObcReqLimit,
        [Description("MID: Request Distance")] eObcReqDistance,
        [Description("MID: Request Range")] eObcReqRange,
        [Description("MID: Request Timer1")] eObcReqTimer1,
        [Description("MID: Request Timer2")] eObcReqTimer2,
        [Description("MID: Request Clock")] eObcReqClock,
        [Description("MID: Request StopWatch")] eObcReqStopWatch,
        [Description("MID: Request Consumption1")] eObcReqConsumption1,
        [Description("MID: Request Consumption2")] eObcReqConsumption2,
        [Description("MID: Request AvgSpeed")] eObcReqAvgSpeed,
        [Description("MID: Request ArrivalTime")] eObcReqArrivalTime,
        [Description("MID: Request Date")] eObcReqDate,
        [Description("MID: Request OutSideTemp")] eObcReqOutSideTemp,
        [Description("MID: Request NavPos")] eObcReqNavPos,
                [Description("MID: Request NavLocation")] eObcReqNavLocation,
        [Description("MID: Request Odometer")] eObcReqOdometer,
        [Description("MID: Request Ignition")] eObcReqIgnition,
        [Description("MID: Request FuelLevel")] eObcReqFuelLevel,
        [Description("MID: Request CoollantTemp")] eObcReqCoollantTemp,

        /// <summary>
        /// Reset members exist for only six values: distance, average speed, both timers and both
        /// consumptions.
        /// </summary>
        [Description("OBC: Reset stays distance")] eObcResetDistance,
        [Description("OBC: Reset stays AvgSpeed")] eObcResetAvgSpeed,
        [Description("OBC: Reset stays Timer1")] eObcResetTimer1,
        [Description("OBC: Reset stays Timer2")] eObcResetTimer2,
        [Description("OBC: Reset stays Consumption1")] eObcResetConsumption1,
        [Description("OBC: Reset stays Consumption2")] eObcResetConsumption2,

        /// <summary>
        /// The value members run from 96 to 111, in an order different from the request members.
        /// </summary>
        [Description("OBC: MID OutsideTemp")] eObcOutsideTemp,
        [Description("OBC: MID Cons1")] eObcCons1,
        [Description("OBC: MID Cons2")] eObcCons2,
        [Description("OBC: MID Range")] eObcRange,
        [Description("OBC: MID AvgSpeed")] eObcAvgSpeed,
        [Description("OBC: MID Distance")] eObcDistance,
        [Description("OBC: MID Arrival")] eObcArrival,
        [Description("OBC: MID Limit")] eObcLimit,
        [Description("OBC: MID StopWatch")] eObcStopWatch,
        [Description("OBC: MID Timer1")] eObcTimer1,
        [Description("OBC: MID Timer2")] eObcTimer2,
        [Description("OBC: MID Clock")] eObcClock,
        [Description("OBC: MID Date")] eObcDate,
        [Description("OBC: MID Odometer")] eObcOdometer,
        [Description("OBC: MID FuelLevel")] eObcFuelLevel,
        [Description("OBC: MID CoollantTemp")] eObcCoollantTemp,

        //Speed RPM
        [Description("Speed and RPM for KI")] eSpeedAndRpm,

        //LCM
        [Description("Lights: Lights off")] eLightLightsOFF,
        /// <summary>
        /// Blink left, blink right and blink off are three separate members rather than one member
        /// with a direction.
        /// </summary>
        [Description("Lights: Blink left")] eLightBlinkLeft,
        [Description("Lights: Blink right")] eLightBlinkRight,
        [Description("Lights: Blink off")] eLightBlinkOFF,
        [Description("Lights: Dimmer")] eLightDimmer,
        [Description("Lights: LSZ")] eLightLsz,
        [Description("Lights: LSZ requests sensors")] eLightLszReqLight,

        //Special
        [Description("NO telegram")] eNoTelegram,
        /// <summary>
        /// The special members close the enum: eNoTelegram is 120 and ePingMessage is 123.
        /// CustomAction logs eNoTelegram messages at eDEBUG and all other messages at eINFO2.
        /// </summary>
        [Description("INIT telegram")] eInit,
        [Description("Control message")] eControlMessage,
        [Description("Ping")] ePingMessage
    }
}
