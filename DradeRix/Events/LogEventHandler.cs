namespace DradeRix.Events
{
    /// <summary>
    /// Event signature passing the sender and a LogEventArgs.
    /// </summary>
    public delegate void LogEventHandler(object tSender, LogEventArgs tArgs);
}
