/*
 * Lists the commands a control surface can raise, ending with an error value.
 */
using System;

namespace DradeRix.Enum
{
    public enum eSurfaceControls
    {
        ePlay,
        eStop,
        ePause,
        eNext,
        ePrev,
        eUp,
        eDown,
        eLeft,
        eRight,
        eSelect,
        eHome,
        eBack,
        eContextMenu,
        eTest,
        eGetPlayInfo,
        eUserInfo,
        eERROR
    }
}
