namespace GO6470
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DevicePluginInterface.Settings;

    /// <summary>
    /// This class is used when the headset is offline or in firmware update mode.
    /// No settings are possible.
    /// </summary>
    class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }
    }
}
