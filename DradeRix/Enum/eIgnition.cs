/*
 * Ignition states valued 0 to 4, from Off through Start.
 */
namespace DradeRix.Enum {
    public enum eIgnition {
        Off, Acc, On, AccOn, Start
    }
}
