/*
 * Per-model contract for building bus jobs. The list-returning methods build job sequences for
 * lights, mirrors and door locks. Blink, BlinkOff and FogLightOn each build a single
 * JobSendMessage from dimmer bytes. ObcSensorList exposes the model's ObcSensor objects.
 */
using System.Collections.Generic;
using DradeRix.Job;
using DradeRix.Sensors;

namespace DradeRix.Interface
{
    public interface iCarModel
    {
        List<iJob> LightShow(int tEnableTimeFactor);
        List<iJob> LightsOff();
        List<iJob> CollapseMirrors();
        List<iJob> ExpandMirrors();

        List<iJob> LockDoors();
         List<iJob> UnlockDoors();

        JobSendMessage Blink(bool blinkLeft, byte dimmer1, byte dimmer2 = 0, bool fogLightOn = false);
        JobSendMessage BlinkOff(byte dimmer1, byte dimmer2 = 0);
        JobSendMessage FogLightOn(bool left, byte dimmer1, byte dimmer2 = 0);

        List<ObcSensor> ObcSensorList { get; }
    }
}
