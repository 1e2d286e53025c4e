/*
 * LED states valued 0 to 2; eOff is the default value.
 */
namespace DradeRix.Enum {
    public enum eLedState {
        eOff, eBlink, eOn
    }
}
