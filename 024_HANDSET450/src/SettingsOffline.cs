/*
 * Settings variant that reports settings exist but are unsupported for the current firmware.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace HANDSET450
{
    class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return false; } }

        public override bool HasSettings { get { return true; } }

        /// <summary>
        /// Each access returns a fresh, empty read-only list, so callers always see zero groups.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups { get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); } }
    }
}
