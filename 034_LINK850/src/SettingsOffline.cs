/*
 * Reports that there are no settings and returns a new empty group list on each read, while still
 * claiming support for the current firmware version; it holds no state and never touches a device.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK850
{
    internal class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return false; }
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
