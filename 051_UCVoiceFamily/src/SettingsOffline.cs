/*
 * Reports firmware support but no settings, so a host sees a device with nothing to show or edit.
 */
using System.Collections.Generic;

using System.Collections.ObjectModel;

using DevicePluginInterface.Settings;

namespace UCVoiceFamily
{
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

        /// <summary>
        /// Returns a new, empty, non-null collection on each read.
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
