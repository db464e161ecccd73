/*
 * Settings used when there is no live device. It reports no settings and no groups, ignores reads,
 * edits, writes, invocations and resets, and never has unsaved changes; its auto-properties only
 * store whatever callers assign.
 */
namespace LINK370.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    public class SettingsOffline : ISettingsOffline
    {
        #region ISettingsOffline

        public Guid SoftphoneInFocus { get; set; }

        public bool EnableCommunicationLinkControl { get; set; }

        public bool CommunicationLink { get; set; }

        public void UpdateSettingsFromDevice() { }

        public void SetSetting(Guid id, IBaseSettingValue newValue) { }

        public void ApplySettings() { }

        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id) { }

        public bool SupportsResetSettingsToDefaultValues { get; set; }

        public void ResetSettingsToDefaultValues() { }

        public List<int> ProtectedParameterIds { get; set; }

        public List<SoftphoneInfo> AvailableSoftphones { get; set; }

        /// <summary>
        /// The given audio name and firmware version are discarded.
        /// </summary>
        public void SetStaticProductInformation(string audioName, Version firmwareVersion) { }

        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                // Always true, so callers do not treat the firmware as unsupported.
                return true;
            }
        }

        public bool HasSettings
        {
            get
            {
                // False, so callers know this object offers nothing to show or edit.
                return false;
            }
        }

        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // Returns a new empty collection on each get.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
            }
        }

        #endregion
    }
}
