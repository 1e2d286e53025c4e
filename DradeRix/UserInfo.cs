/*
 * Immutable notice with title, text, timeout and icon level; TimeOutTime is raised to at least
 * 1500, so 0 becomes 1500 while 2000 stays.
 */
using DradeRix.Enum;

namespace DradeRix
{
    public class UserInfo
    {
        public UserInfo(string title = "NoTitle", string info = "NoInfo", int tTimeOutTime = 0, eLogLvl tInfoIcon = eLogLvl.eINFO0)
        {
            Title = title;
            Info = info;
            TimeOutTime = tTimeOutTime < 1500 ? 1500 : tTimeOutTime;
            InfoIcon = tInfoIcon;
        }

        public string Title { get; private set; }
        public string Info { get; private set; }
        public int TimeOutTime { get; private set; }
        public eLogLvl InfoIcon { get; private set; }
    }
}
