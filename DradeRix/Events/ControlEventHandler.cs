namespace DradeRix.Events
{
    /// <summary>
    /// Event signature passing the sender and a ControlEventArgs.
    /// </summary>
    public delegate void ControlEventHandler(object tSender, ControlEventArgs tArgs);
}
