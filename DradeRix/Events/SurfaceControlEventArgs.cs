/*
 * Carries one surface control command and its user info to event handlers. When the caller passes
 * no UserInfo, a default one is created so that UserInfo is never null.
 */
using System;
using DradeRix.Enum;

namespace DradeRix.Events
{
    public class SurfaceControlEventArgs : EventArgs
    {
        public readonly eSurfaceControls Control;
        public readonly UserInfo UserInfo;

        public SurfaceControlEventArgs(eSurfaceControls tControl, UserInfo tUserInfo = null)
        {
            this.Control = tControl;
            this.UserInfo = tUserInfo ?? new UserInfo("NoTitle", "NoInfo", UserLog.None, eLogLvl.eINFO);
        }
    }
}
