using System.Collections.Generic;

using System.Collections.ObjectModel;

using DevicePluginInterface.Settings;

namespace PRO920_930
{
    /// <summary>
    /// Used offline and in firmware update mode: there is no device to read, so there are no settings.
    /// </summary>
    internal class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return true;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return false;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
