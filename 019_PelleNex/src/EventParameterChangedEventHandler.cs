namespace PelleNex
{
    /// <summary>
    /// Device specific event that is triggered for parameters a device marks as being events.
    /// </summary>
    public delegate void EventParameterChangedEventHandler(EventParameterChangedEventArgs e);
}
