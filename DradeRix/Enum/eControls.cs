/*
 * Control commands taken by iSurfaceController.AddSurfaceControlToQueue; eERROR is the last
 * member.
 */
namespace DradeRix.Enum
{
    public enum eControls
    {
        ePlay, eStop, ePause, eNext, ePrev, eUp, eDown, eLeft, eRight, eSelect, eHome, eBack, eContextMenu, eTest, eGetPlayInfo, eUserInfo, eERROR
    }
}
