/*
 * Offline settings that claim to have settings but report no support for the current firmware, and
 * expose an empty, read-only group list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace BIZ2400_II_CC
{
    class SettingsOffline : SettingsBase
    {
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return false; }
        }

        public override bool HasSettings
        {
            get
            {
                return true;
            }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Each read builds a new empty list, so every caller gets its own empty
                // collection.
                List<SettingsGroup> list = new List<SettingsGroup>();
                return new ReadOnlyCollection<SettingsGroup>(list);
            }
        }
    }
}
