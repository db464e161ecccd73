using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace PRO94X0Family
{
    /// <summary>
    /// SettingsOffline class
    /// </summary>
    class SettingsOffline : SettingsBase
    {
        /// <summary>
        /// Don't write plugin settings to the queues.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Query if the device has any settings to be temporary loaded to the plugin settings queue.
        /// </summary>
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
                // The offline case exposes no groups at all, yet still reports HasSettings as
                // true.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>(new SettingsGroup[] { }));
            }
        }
    }
}
