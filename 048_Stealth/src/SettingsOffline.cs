/*
 * Reports that settings exist but are unsupported for the current firmware, and returns an empty
 * read-only group list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace Stealth
{
    class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return false; } }

        public override bool HasSettings { get { return true; } }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups { get { return new List<SettingsGroup>().AsReadOnly(); } }
    }
}
