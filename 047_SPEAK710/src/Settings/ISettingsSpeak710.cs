namespace SPEAK710.Settings
{
    /// <summary>
    /// Settings of a connected speakerphone.
    /// </summary>
    public interface ISettingsSpeak710 : ISettingsBase
    {
    }

    /// <summary>
    /// Settings of a speakerphone that is not connected.
    /// </summary>
    public interface ISettingsOffline : ISettingsBase
    {
    }
}
