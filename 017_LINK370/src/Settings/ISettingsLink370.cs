namespace LINK370.Settings
{
    /// <summary>
    /// Settings of a connected adapter.
    /// </summary>
    public interface ISettingsLink370 : ISettingsBase
    {
    }

    /// <summary>
    /// Settings of an adapter that is not connected.
    /// </summary>
    public interface ISettingsOffline : ISettingsBase
    {
    }
}
