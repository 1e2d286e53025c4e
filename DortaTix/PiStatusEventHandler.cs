using System.IO.Ports;
using DradeRix;

namespace DortaTix
{
    /// <summary>
    /// Handler for status changes, with the sender and its arguments.
    /// </summary>
    public delegate void PiStatusEvenHandler(object tSender, PiStatusEventArgs tArgs);
}
