/*
 * Reports that no settings exist: HasSettings is false and SettingsGroups returns a new empty
 * collection on each access, while it still claims support for the current firmware version.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK180a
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
