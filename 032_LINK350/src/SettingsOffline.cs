namespace LINK350
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DevicePluginInterface.Settings;

    /// <summary>
    /// This class is used when the headset is offline in the desktop application.
    /// No settings are possible.
    /// </summary>
    class SettingsOffline : SettingsBase
    {
        /// <summary>
        /// Should the application show the settings for this headset/firmware version
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            // Returning false here, while HasSettings stays true, reports that settings exist but
            // none can be used offline.
            get { return false; }
        }
        
        /// <summary>
        /// If the application shows the settings for this headset
        /// </summary>
        public override bool HasSettings
        {
            get { return true; }
        }

        /// <summary>
        /// The list of setting groups in the "SETTINGS" tab in Device Selection
        /// </summary>
        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // A new empty list is built on every read, so callers get a fresh collection each
                // time and the read-only wrapper keeps them from adding groups while offline.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }
    }
}
