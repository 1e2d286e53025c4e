/*
 * Builds the iBus telegrams for one car model as jobs. Blink and fog-light telegrams come back as
 * single JobSendMessage values that ActionComfortBlink queues directly. Light show, mirror and
 * door actions return lists of send and wait jobs, which ActionBase's worker runs in list order,
 * sleeping for each JobWait, so the waits space the messages apart. Each telegram is a fixed byte
 * layout into which only the direction choice, repeat count or dimmer values are filled in, and
 * ObcSensorList describes the on-board-computer values the model offers. No state is kept apart
 * from the class name used to tag log senders.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using DradeRix.Enum;
using DradeRix.Interface;
using DradeRix.Job;
using DradeRix.Sensors;

namespace DradeRix.CarModel
{
    public class BMWe46: iCarModel
    {
        //class variables
        private readonly string CLASS_NAME;

        /// <summary>
        /// Konstruktor
        /// </summary>
        public BMWe46()
        {
            //class variables
            CLASS_NAME = typeof(BMWe46).ToString();
        }

        /// <summary>
        ///     Method to send an IBusMessage for 'LightShow'
        /// </summary>
        /// <param name="tEnableTimeFactor">amount of executions</param>
        public List<iJob> LightShow(int tEnableTimeFactor)
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".LightShow";
            List<iJob> jobList = new List<iJob>();
            // Sixteen-byte payload used for every repetition; only the description text changes
            // from one send to the next.
            List<byte> data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x00);
            data.Add(0x04);
            data.Add(0xFF);
            data.Add(0xFF);
            data.Add(0x62);
            data.Add(0x48);
            data.Add(0xAB);
            data.Add(0x80);
            data.Add(0x00);
            data.Add(0x80);
            data.Add(0x80);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);

            //iterate trough amount
            for (int i = 1; i <= tEnableTimeFactor; i++)
            {
                // Waits go only between sends: tEnableTimeFactor 3 gives send, 19000 ms wait,
                // send, 19000 ms wait, send, five jobs in all, while 0 or less gives an empty
                // list.
                if (i > 1)
                {
                    jobList.Add(new JobWait(senderInfo, 19000));
                }
                // The description begins with the repetition number; the job name is left empty.
                jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.LCM, data, i + " Time Light On: vorn: Nebel, blinker, Standlicht, hinten: Standlicht, blinker, Kennzeichen leuchte"), string.Empty, senderInfo));
            }
            return jobList;
        }

        /// <summary>
        /// Method to send an IBusMessage for 'LightsOff'
        /// </summary>
        public List<iJob> LightsOff()
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".LightsOff";

            List<iJob> jobList = new List<iJob>();
            List<byte> data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);

            return jobList;
        }

        /// <summary>
        /// Method to send an IBusMessage for 'CollapseMirrors'
        /// </summary>
        public List<iJob> CollapseMirrors()
        {
            string senderInfo = CLASS_NAME + ".CollapseMirrors";

            // The list starts with a 200 ms wait, then the left message, a 600 ms wait and the
            // right message: four jobs in that order.
            List<iJob> jobList = new List<iJob> { new JobWait(senderInfo, 200) };
            //Data: 0x0C, 0x01, 0x31, 0x01   0x0C, 0x02, 0x31, 0x01
            List<byte> data = new List<byte>();
            // The two mirror messages differ only in the second byte, 0x01 for the first and 0x02
            // for the second; collapsing uses 0x31 in the third byte where ExpandMirrors uses
            // 0x30.
            data.Add(0x0C);
            data.Add(0x01);
            data.Add(0x31);
            data.Add(0x01);
            jobList.Add(new JobSendMessage(
                new IBusMessage(eIbusController.DIS, eIbusController.GEN,
                data, "Collapse mirror left"), string.Empty, senderInfo));

            jobList.Add(new JobWait(senderInfo, 600));
            //Message2
            data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x02);
            data.Add(0x31);
            data.Add(0x01);
            jobList.Add(new JobSendMessage(
                new IBusMessage(eIbusController.DIS, eIbusController.GEN,
                data, "Collapse mirror right"), string.Empty, senderInfo));
            return jobList;
        }

        /// <summary>
        /// Method to send an IBusMessage for 'ExpandMirrors'
        /// </summary>
        public List<iJob> ExpandMirrors()
        {
            string senderInfo = CLASS_NAME + ".ExpandMirrors";

            // Same four-job shape and timing as CollapseMirrors.
            List<iJob> jobList = new List<iJob> { new JobWait(senderInfo, 200) };
            //Data: 0x0C, 0x01, 0x30, 0x01       0x0C, 0x02, 0x30, 0x01
            List<byte> data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x01);
            data.Add(0x30);
            data.Add(0x01);
            jobList.Add(new JobSendMessage(
                new IBusMessage(eIbusController.DIS, eIbusController.GEN,
                data, "Expand mirror left"), string.Empty, senderInfo));
            jobList.Add(new JobWait(senderInfo, 600));
            //Message2
            data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x02);
            data.Add(0x30);
            data.Add(0x01);
            jobList.Add(new JobSendMessage(
                new IBusMessage(eIbusController.DIS, eIbusController.GEN,
                data, "Expand mirror right"), string.Empty, senderInfo));
            return jobList;
        }

        /// <summary>
        /// Method to send an IBusMessage for 'LockDoors'
        /// </summary>
        public List<iJob> LockDoors()
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".LockDoors";

            List<iJob> jobList = new List<iJob>();
            List<byte> data = new List<byte>();
            data = new List<byte>();
            // Three-byte payload in a single send job with no waits; UnlockDoors differs only in
            // the second byte, 0x34 here against 0x03 there.
            data.Add(0x0C);
            data.Add(0x34);
            data.Add(0x01);

            jobList.Add(new JobSendMessage(
                new IBusMessage(eIbusController.DIS, eIbusController.GEN,
                data, "Lock Doors"), string.Empty, senderInfo));

            return jobList;
        }

        /// <summary>
        /// Method to send an IBusMessage for 'UnlockDoors'
        /// </summary>
        public List<iJob> UnlockDoors()
        {
            //PreparedDataForJob
            string senderInfo = CLASS_NAME + ".UnlockDoors";

            List<iJob> jobList = new List<iJob>();
            List<byte> data = new List<byte>();
            data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x03);
            data.Add(0x01);

            jobList.Add(new JobSendMessage(
                new IBusMessage(eIbusController.DIS, eIbusController.GEN,
                data, "UnLock Doors"), string.Empty, senderInfo));

            return jobList;
        }

        /// <summary>
        /// Method to send an IBusMessage for 'BlinkIn' 
        /// </summary>
        /// <param name="blinkLeft">direction</param>
        /// <param name="dimmer1">cross dimmer value</param>
        /// <param name="dimmer2">small display dimmer value</param>
        /// <param name="fogLightOn">consider fog lights in iBusMessage</param>
        public JobSendMessage Blink(bool blinkLeft, byte dimmer1, byte dimmer2 = 0x00, bool fogLightOn = false)
        {
            // Builds a sixteen-byte payload: the fifth byte is 0x40 for left and 0x80 for right,
            // dimmer1 and dimmer2 go into the eleventh and twelfth bytes, and all other bytes are
            // fixed.
            List<byte> data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0xFF);
            if (blinkLeft)
            {
                data.Add(0x40);
            }
            else
            {
                data.Add(0x80);
            }
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(dimmer1);
            data.Add(dimmer2);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            // fogLightOn changes only the description text, not the payload; the byte list is
            // copied into the message, and the addresses are given as raw bytes instead of
            // eIbusController values.
            return new JobSendMessage(new IBusMessage(0x3F, 0xD0, new List<byte>(data), "blinkMessage " + (blinkLeft ? "left" : "right") + " foglight is " + (fogLightOn ? "on" : "off")), "", "");
        }

        public JobSendMessage BlinkOff(byte dimmer1, byte dimmer2 = 0x00)
        {
            // Builds a fixed two-byte payload sent to the same addresses as Blink.
            List<byte> data = new List<byte>();
            data.Add(0x9F);
            data.Add(0x73);
            return new JobSendMessage(new IBusMessage(0x3F, 0xD0, new List<byte>(data), "blinkOffMessage OFF "), "", "");
        }

        /// <summary>
        /// Property liefert die Liste der zur Verfügung stehenden Sensoren
        /// </summary>
        public List<ObcSensor> ObcSensorList
        {
            get
            {
                // Each read builds a new list, so a caller can change it without affecting later
                // reads; the RPM and speed entries share the eSpeedAndRpm telegram.
                return new List<ObcSensor>
                {
                    new ObcSensor("IBUS_OBC_CONS1",            "l/100km",    eTelegram.eObcCons1,            5,  "--"),
                    new ObcSensor("IBUS_OBC_CONS2",            "l/100km",    eTelegram.eObcCons2,            5,  "--"),
                    new ObcSensor("IBUS_OBC_RANGE",            "km",         eTelegram.eObcRange,            5,  "--"),
                    new ObcSensor("IBUS_OBC_DIST",             "km",         eTelegram.eObcDistance,         5,  "--"),
                    new ObcSensor("IBUS_OBC_ARRIV",            "h",          eTelegram.eObcArrival,          5,  "--"),
                    new ObcSensor("IBUS_OBC_AVGSPEED",         "km/h",       eTelegram.eObcAvgSpeed,         5,  "--"),
                    new ObcSensor("IBUS_OBC_LIMIT",            "km/h",       eTelegram.eObcLimit,            5,  "--"),
                    new ObcSensor("IBUS_OBC_TEMP",             "°C",         eTelegram.eObcOutsideTemp,      6,  "--"),
                    new ObcSensor("IBUS_OBC_TMR1",             "s",          eTelegram.eObcTimer1,           8,  "--"),
                    new ObcSensor("IBUS_OBC_TMR2",             "s",          eTelegram.eObcTimer2,           8,  "--"),
                    new ObcSensor("IBUS_OBC_STPWTCH",          "s",          eTelegram.eObcStopWatch,           10, "--"),
                    new ObcSensor("IBUS_OBC_RPM",              "1/min",      eTelegram.eSpeedAndRpm,         0,  "--"),
                    new ObcSensor("IBUS_OBC_SPEED_KMH",        "km/h",       eTelegram.eSpeedAndRpm,         0,  "--"),
                    new ObcSensor("IBUS_OBC_FUELLEVEL",        "1",          eTelegram.eObcFuelLevel,        0,  "--"),
                    new ObcSensor("IBUS_OBC_COOLANTTEMP",      "°C",         eTelegram.eObcCoollantTemp,     0,  "--"),
				};
            }
        }

        /// <summary>
        /// Method to communicate with foglight switch
        /// </summary>
        /// <param name="left">direction</param>
        /// <param name="dimmer1">cross dimmer value</param>
        /// <param name="dimmer2">small display dimmer value</param>
        public JobSendMessage FogLightOn(bool left, byte dimmer1, byte dimmer2 = 0x00)
        {
            // Same sixteen-byte layout as Blink, except that the fifth byte stays 0x00 and the
            // ninth byte is 0x01; the dimmers sit in the same positions.
            List<byte> data = new List<byte>();
            data.Add(0x0C);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0xFF);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x01);
            data.Add(0x00);
            data.Add(dimmer1);
            data.Add(dimmer2);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            data.Add(0x00);
            // left selects only the description text, so the payload is the same for both
            // directions.
            return new JobSendMessage(new IBusMessage(0x3F, 0xD0, new List<byte>(data), "fogLightMessage " + (left ? "left" : "right")), "", "");
        }
    }
}
