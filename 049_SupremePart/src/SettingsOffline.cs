/*
 * Reports settings support for the current firmware but no visible settings, and hands out a new
 * empty group list on each call; all other members keep the base behaviour.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace Supreme_Part
{
    class SettingsOffline : SettingsBase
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
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }
    }
}
