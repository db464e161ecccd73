/*
 * Settings for a stored, disconnected device: it reports having settings, but not for this
 * firmware, and its group list is empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace BasicSupport
{
    internal class SettingsOffline : SettingsBase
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
            // Each read returns a new empty collection.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }
    }
}
