/*
 * Reports that settings exist but that the current firmware version is not supported, and returns
 * a new empty group list on each read. Every method keeps the no-op behaviour of SettingsBase.
 */
using DevicePluginInterface;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LINK230_260
{
    internal class SettingsOffline : SettingsBase
    {
        #region Public
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return false; } }

        public override bool HasSettings { get { return true; } }

        public override ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup> SettingsGroups
        {
            get
            {
                return new ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup>(new List<DevicePluginInterface.Settings.SettingsGroup>());
            }
        }
        #endregion
    }
}
