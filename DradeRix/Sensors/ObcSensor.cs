using DradeRix.Enum;

namespace DradeRix.Sensors
{
    public class ObcSensor : Sensor
    {
        /// <summary>
        /// The initial value goes through the Value setter, so the '?' replacement applies to it as
        /// well.
        /// </summary>
        public ObcSensor(string tName, string tUnit, eTelegram tTelegramEnum, int tArrayLengthInTelegram, string tValue = "--") : base(tName, tUnit)
        {
            Value = tValue;
            TelegramEnum = tTelegramEnum;
            ArrayLengthInTelegram = tArrayLengthInTelegram;
        }
        public eTelegram TelegramEnum { get; private set; }
        public int ArrayLengthInTelegram { get; private set; }

        private string mValue;
        public string Value
        {
            get
            {
                return mValue;
            }
            set
            {
                // The changed flag compares the value after '?' is replaced, as it is stored, and
                // it is only ever set here, never cleared. A null value throws in Replace.
                if (mValue != value.Replace('?', '°'))
                {
                    ValueChanged = true;
                }
                mValue = value.Replace('?', '°');
            }
        }
    }
}
