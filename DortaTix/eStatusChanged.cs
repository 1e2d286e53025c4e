/*
 * Names the two kinds of status change: play status and active status.
 */
using DradeRix;

namespace DortaTix
{
    public enum eStatusChanged
    {
        ePlayStatusChanged,
        eActiveStatusChanged
    }
}
