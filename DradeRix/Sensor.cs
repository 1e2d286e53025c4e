/*
 * Named value with a unit; ValueChanged starts true, so a new sensor counts as changed until it is
 * cleared.
 */
namespace DradeRix
{
    public class Sensor
    {
        public Sensor(string tName, string tUnit)
        {
            Name = tName;
            Unit = tUnit;
            ValueChanged = true;
        }

        public string Unit { get; private set; }
        public string Name { get; private set; }
        public bool ValueChanged { get; set; }
    }
}
