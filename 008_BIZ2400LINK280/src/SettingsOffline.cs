/*
 * Offers no settings at all: it reports the current firmware as unsupported and exposes an empty
 * group list, yet still answers true for HasSettings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace BIZ2400_LINK280
{
    class SettingsOffline : SettingsBase
    {
        #region Properties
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
            // A new empty read-only collection is built on every read.
            get { return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>()); }
        }
        #endregion
    }
}
