/*
 * Declares the callback signature for status events that carry a sender and PiStatusEventArgs.
 */
using DradeRix;

namespace DortaTix
{
    public delegate void PiStatusEventHandler(object tSender, PiStatusEventArgs tArgs);
}
