/*
 * Declares the handler signature that receives a sender and the surface control arguments.
 */
namespace DradeRix.Events
{
    public delegate void SurfaceControlEventHandler(object tSender, SurfaceControlEventArgs tArgs);
}
