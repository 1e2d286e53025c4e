/*
 * Builds the bus messages for one car model and wraps them as jobs that drive lights, mirrors and
 * door locks, and lists the on-board computer sensors. Each method fills a byte list as a message
 * body, wraps it in an IBusMessage with sender, receiver and a log label, then wraps that in a
 * JobSendMessage. The list methods put JobWait entries between sends to set the pauses, and pass
 * their own method name as each job's general info. Blink, BlinkOff and FogLightOn instead return
 * a single job addressed with raw bytes. The class keeps no state apart from its name.
 */
using DradeRix.Enum;
using DradeRix.Interface;
using DradeRix.Job;
using DradeRix.Message;
using DradeRix.Sensors;
using System.Collections.Generic;

namespace DradeRix.CarModel
{
    /// <summary>
    /// Declares no members, so it inherits every message and sensor list of BMWe39 unchanged.
    /// </summary>
    public class BMWe83 : BMWe39
    {

    }
    public class BMWe39 : iCarModel
    {
        /// <summary>
        /// Always the full name of BMWe39, also for a BMWe83 instance, because typeof(BMWe39) is
        /// fixed at compile time.
        /// </summary>
        private readonly string CLASS_NAME;
        public BMWe39()
        {
            CLASS_NAME = typeof(BMWe39).ToString();
        }
        /// <summary>
        /// Returns the same light-on message sent enableTimeFactor times, with a 19000 wait before
        /// every send but the first. For example, 3 gives send, wait, send, wait, send, which is
        /// five jobs. Zero or a negative factor returns an empty list.
        /// </summary>
        public List<iJob> LightShow(int enableTimeFactor)
        {
            string methodeName = $"{CLASS_NAME}.LightShow";

            List<iJob> jobList = new List<iJob>();

            // Thirteen bytes. The positions that carry the bits named in the trailing comments are
            // the same ones that Blink, BlinkOff and FogLightOn set: the side light at index 3,
            // the blinker and fog bits at index 6, and dimmer1 at index 10.
            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x04);      //SL
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x45);      //BLK NSW
            messageBody.Add(0x60);
            messageBody.Add(0x40);
            messageBody.Add(0x00);
            messageBody.Add(0xe5);      //Dimmer1
            messageBody.Add(0xff);      //Dimmer2
            messageBody.Add(0x00);
            for (int i = 1; i <= enableTimeFactor; i++)
            {
                if (i > 1)
                {
                    jobList.Add(new JobWait(methodeName, 19000));
                }
                // Every message in the loop is given the same messageBody list instance. Only the
                // label differs, numbered by i.
                jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.LCM, messageBody, $"{i} Time Light On: SL L+R, BLK L+R NSW L+R"), string.Empty, methodeName));
            }
            return jobList;
        }
        /// <summary>
        /// One job with a ten-byte body that is zero after the leading 0x0c. This is three bytes
        /// shorter than the light-on body.
        /// </summary>
        public List<iJob> LightsOff()
        {
            string methodeName = $"{CLASS_NAME}.LightsOff";

            List<iJob> jobList = new List<iJob>();

            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.LCM, messageBody, "Light OFF"), string.Empty, methodeName));

            return jobList;
        }
        /// <summary>
        /// Jobs run in list order: a 200 wait, the left message, a 600 wait, then the right
        /// message. The second byte picks the side (0x01 left, 0x02 right) and the third byte is
        /// 0x31. ExpandMirrors uses 0x30 there.
        /// </summary>
        public List<iJob> CollapseMirrors()
        {
            string methodeName = $"{CLASS_NAME}.CollapseMirrors";

            List<iJob> jobList = new List<iJob>()
            {
                new JobWait(methodeName, 200),
            };
            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x01);
            messageBody.Add(0x31);
            messageBody.Add(0x01);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.GEN, messageBody, "Collapse mirror left"), string.Empty, methodeName));
            jobList.Add(new JobWait(methodeName, 600));
            // A fresh list is created, so the body already handed to the left message keeps its
            // left-side bytes.
            messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x02);
            messageBody.Add(0x31);
            messageBody.Add(0x01);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.GEN, messageBody, "Collapse mirror right"), string.Empty, methodeName));

            return jobList;
        }
        /// <summary>
        /// Same sequence and timing as CollapseMirrors. Only the third byte (0x30) and the labels
        /// differ.
        /// </summary>
        public List<iJob> ExpandMirrors()
        {
            string methodeName = $"{CLASS_NAME}.ExpandMirrors";

            List<iJob> jobList = new List<iJob>()
            {
                new JobWait(methodeName, 200),
            };
            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x01);
            messageBody.Add(0x30);
            messageBody.Add(0x01);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.GEN, messageBody, "Expand mirror left"), string.Empty, methodeName));
            jobList.Add(new JobWait(methodeName, 600));
            messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x02);
            messageBody.Add(0x30);
            messageBody.Add(0x01);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.GEN, messageBody, "Expand mirror right"), string.Empty, methodeName));
            return jobList;
        }
        /// <summary>
        /// Returns a single job whose three-byte message goes to GEN, with no waits around it.
        /// </summary>
        public List<iJob> LockDoors()
        {
            string methodeName = $"{CLASS_NAME}.LockDoors";

            List<iJob> jobList = new List<iJob>();
            List<byte> messageBody = new List<byte>();
            messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x0b);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.GEN, messageBody, "Lock Doors"), string.Empty, methodeName));
            return jobList;
        }
        /// <summary>
        /// One job with a three-byte message to GEN, built the same way as LockDoors and labelled
        /// UnLock Doors.
        /// </summary>
        public List<iJob> UnlockDoors()
        {
            string methodeName = $"{CLASS_NAME}.UnlockDoors";

            List<iJob> jobList = new List<iJob>();
            List<byte> messageBody = new List<byte>();
            messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x0b);
            jobList.Add(new JobSendMessage(new IBusMessage(eIbusController.DIS, eIbusController.GEN, messageBody, "UnLock Doors"), string.Empty, methodeName));
            return jobList;
        }
        /// <summary>
        /// Builds the thirteen-byte light body with one blinker side set and, optionally, the fog
        /// light of that side. Index 11 is always 0xff and dimmer1 goes to index 10.
        /// </summary>
        public JobSendMessage Blink(bool blinkLeft, byte dimmer1, byte dimmer2 = 0x00, bool fogLightOn = false)
        {
            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x00);

            // Index 3 holds the blinker side: 0x80 for left, 0x40 for right.
            if (blinkLeft)
            {
                messageBody.Add(0x80);
            }
            else
            {
                messageBody.Add(0x40);
            }
            messageBody.Add(0x00);
            messageBody.Add(0x00);

            // Index 6 holds the fog bit. With fogLightOn, left gives 0x04 and right gives 0x40.
            // Without it the byte is 0x00 whatever the side. For example, Blink(false, 0xe5,
            // fogLightOn: true) puts 0x40 at index 3 and at index 6.
            if (fogLightOn && blinkLeft)
            {
                messageBody.Add(0x04);
            }
            else if (fogLightOn && !blinkLeft)
            {
                messageBody.Add(0x40);
            }
            else
            {
                messageBody.Add(0x00);
            }
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(dimmer1);
            messageBody.Add(0xff);
            messageBody.Add(0x00);
            // Sender and receiver are given as the raw bytes 0x3f and 0xd0, and the message gets
            // its own copy of the body. Both info strings are empty, so the job's working info
            // becomes "send " plus the label, e.g. "send blinkMessage left foglight is off".
            return new JobSendMessage(new IBusMessage(0x3f, 0xd0, new List<byte>(messageBody), $"blinkMessage {(blinkLeft ? "left" : "right")} foglight is {(fogLightOn ? "on" : "off")}"), string.Empty, string.Empty);
        }
        /// <summary>
        /// The same thirteen-byte layout as Blink with every light byte zero. It keeps dimmer1 at
        /// index 10 and 0xff at index 11.
        /// </summary>
        public JobSendMessage BlinkOff( byte dimmer1, byte dimmer2 = 0x00)
        {
            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(dimmer1);
            messageBody.Add(0xff);
            messageBody.Add(0x00);
            return new JobSendMessage(new IBusMessage(0x3f, 0xd0, new List<byte>(messageBody), $"blinkMessage OFF "), string.Empty, string.Empty);
        }
        /// <summary>
        /// Each read builds new sensors with the default value "--". Values set on one returned
        /// list are therefore not seen by the next read. RPM and speed share the eSpeedAndRpm
        /// telegram, and the last four entries have a telegram array length of 0.
        /// </summary>
        public List<ObcSensor> ObcSensorList
        {
            get
            {
                return new List<ObcSensor>()
                {
                    new ObcSensor("IBUS_OBC_CONS1", "l/100km", eTelegram.eObcCons1, 11),
                    new ObcSensor("IBUS_OBC_CONS2", "l/100km", eTelegram.eObcCons2, 11),
                    new ObcSensor("IBUS_OBC_RANGE", "km", eTelegram.eObcRange, 8),
                    new ObcSensor("IBUS_OBC_DIST", "km", eTelegram.eObcDistance, 9),
                    new ObcSensor("IBUS_OBC_ARRIV", "h", eTelegram.eObcArrival, 8),
                    new ObcSensor("IBUS_OBC_AVGSPEED", "km/h", eTelegram.eObcAvgSpeed, 10),
                    new ObcSensor("IBUS_OBC_LIMIT", "km/h", eTelegram.eObcLimit, 9),
                    new ObcSensor("IBUS_OBC_TEMP", "°C", eTelegram.eObcOutsideTemp, 8),
                    new ObcSensor("IBUS_OBC_TMR1", "s", eTelegram.eObcTimer1, 8),
                    new ObcSensor("IBUS_OBC_TMR2", "s", eTelegram.eObcTimer2, 8),
                    new ObcSensor("IBUS_OBC_STPWTCH", "s", eTelegram.eObcStopWatch, 10),
                    new ObcSensor("IBUS_OBC_RPM", "1/min", eTelegram.eSpeedAndRpm, 0),
                    new ObcSensor("IBUS_OBC_SPEED_KMH", "km/h", eTelegram.eSpeedAndRpm, 0),
                    new ObcSensor("IBUS_OBC_FUELLEVEL", "1", eTelegram.eObcFuelLevel, 0),
                    new ObcSensor("IBUS_OBC_COOLANTTEMP", "°C", eTelegram.eObcCoollantTemp, 0),
                };
            }
        }


        /// <summary>
        /// Sets only the fog bit at index 6 (0x04 for left, 0x40 for right), leaving index 3 at
        /// zero. These are the same fog values that Blink uses.
        /// </summary>
        public JobSendMessage FogLightOn(bool left, byte dimmer1, byte dimmer2 = 0x00)
        {
            List<byte> messageBody = new List<byte>();
            messageBody.Add(0x0c);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            if (left)
            {
                messageBody.Add(0x04);
            }
            else
            {
                messageBody.Add(0x40);
            }
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(0x00);
            messageBody.Add(dimmer1);
            messageBody.Add(0xff);
            messageBody.Add(0x00);
            return new JobSendMessage(new IBusMessage(0x3f, 0xd0, new List<byte>(messageBody), $"fogLightMessage {(left ? "left" : "right")}"), string.Empty, string.Empty);

        }
    }
}
