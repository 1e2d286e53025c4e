/*
 * Wraps Config's PiIsPlay flag: reads return Config.PiIsPlay, and writes go through
 * Config.SetPiPlay.
 */
using DradeRix;
using DradeRix.Enum;

namespace BravaTia {
    class CdChangerHelper : ConfigBase {
        public bool PiIsPlay {
            get {
                return Config.PiIsPlay;
            }
            set {
                Config.SetPiPlay(value);
            }
        }
    }
}
