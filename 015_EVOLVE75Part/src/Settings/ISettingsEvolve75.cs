namespace EVOLVE75_Part.Settings
{
    /// <summary>
    /// Settings of a connected headset (over USB or through its Bluetooth adapter).
    /// </summary>
    public interface ISettingsEvolve75 : ISettingsBase
    {
    }

    /// <summary>
    /// Settings of a headset that is not connected.
    /// </summary>
    public interface ISettingsOffline : ISettingsBase
    {
    }
}
