/*
 * Source modes valued 0 to 3; eRadio is the default value.
 */
namespace DradeRix.Enum {
    public enum eMode {
        eRadio, eTape, ePi, eAux
    }
}
