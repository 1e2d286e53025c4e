/*
 * Holds one parking-distance reading as a byte with its position index in a telegram, and flags
 * every change of value. PicValue maps the byte onto a 0 to 20 scale.
 */
namespace DradeRix.Sensors
{
    class PdcSensor : Sensor
    {
        public PdcSensor(string tName, string tUnit, int tArrayIndex, byte tValue = 0xff) : base(tName, tUnit)
        {
            Value = tValue;
            ArrayIndex = tArrayIndex;

            // Needed for a start value of 0, which equals the field default and so would not trip
            // the setter's check.
            ValueChanged = true;
        }
        public int ArrayIndex { get; private set; }
        private byte mValue;
        public byte Value
        {
            get
            {
                return mValue;
            }
            set
            {
                // The flag is only ever set here, never cleared.
                if (mValue != value)
                {
                    ValueChanged = true;
                }
                mValue = value;
            }
        }
        /// <summary>
        /// Below 0x0f gives 20, 0x0f to 0x4a scales down from 20 to 1, and 0x4b or above gives 0.
        /// For example, 0x2d (45) gives 20 - (45 - 15) / 3 = 10.
        /// </summary>
        public int PicValue
        {
            get
            {
                int picValue = Value;
                if (picValue < 0x0f)
                {
                    picValue = 20;
                }
                else if (picValue < 0x4b)
                {
                    picValue = 20 - ((picValue - 0x0f) / 3);
                }
                else
                {
                    picValue = 0;
                }
                return picValue;
            }
        }
    }
}
