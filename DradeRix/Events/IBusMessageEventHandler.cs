namespace DradeRix.Events
{
    /// <summary>
    /// Signature of iHardwareController.OnNewIBusMessage, passing the sender and an
    /// IBusMessageEventArgs.
    /// </summary>
    public delegate void IBusMessageEventHandler(object tSender, IBusMessageEventArgs tArgs);
}
