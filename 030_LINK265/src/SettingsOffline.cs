/*
 * Settings provider that reports settings as present, but unsupported for the current firmware
 * version, and offers no settings groups.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using DevicePluginInterface.Settings;
using DeviceApi;
using DevicePluginInterface;

namespace LINK265
{
    class SettingsOffline : SettingsBase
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

        public override System.Collections.ObjectModel.ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Each read wraps a new empty list, so callers always get zero groups and cannot
                // add any through it.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
