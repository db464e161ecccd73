/*
 * Reports that settings exist while marking the current firmware version as unsupported, and
 * exposes no settings groups.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace BIZ1500_Part
{
    internal class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return false; } }

        public override bool HasSettings { get { return true; } }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Each read builds a new empty collection, so callers always get zero groups and
                // cannot add any.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
