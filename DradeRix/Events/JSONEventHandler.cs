namespace DradeRix.Events
{
    /// <summary>
    /// Event signature passing the sender and a JSONEventArgs.
    /// </summary>
    public delegate void JSONEventHandler(object tSender, JSONEventArgs tArgs);
}
