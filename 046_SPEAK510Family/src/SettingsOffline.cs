/*
 * Reports settings as present but unsupported for the current firmware, and returns a new, empty
 * group list on every read. Every other member keeps the no-op behaviour of SettingsBase.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;

namespace SPEAK510Family
{
    internal class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return false;
            }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        public override ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup>(new List<DevicePluginInterface.Settings.SettingsGroup>());
            }
        }
    }
}
