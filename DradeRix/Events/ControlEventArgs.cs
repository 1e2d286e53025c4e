/*
 * Carries a control value and user info to event handlers. A null user info is replaced by a
 * placeholder titled NoTitle.
 */
using DradeRix.Enum;

using System;
namespace DradeRix.Events
{
    public class ControlEventArgs : EventArgs
    {
        public readonly eControls Control;
        public readonly UserInfo UserInfo;
        public ControlEventArgs(eControls tControl, UserInfo tUserInfo = null)
        {
            Control = tControl;
            UserInfo = (tUserInfo == null ? new UserInfo("NoTitle", "NoInfo") : tUserInfo);
        }
    }

}
