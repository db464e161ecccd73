/*
 * Settings object for a headset that is not connected: it reports no settings and no settings
 * groups, stores the softphone, protection and name properties it is given, and ignores every call
 * that would read, write, apply, invoke or reset.
 */
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EVOLVE75_Part.Settings
{
    public class SettingsOffline : ISettingsOffline
    {
        #region public properties
        public List<SoftphoneInfo> AvailableSoftphones
        {
            get;
            set;
        }

        public bool HasSettings
        {
            get
            {
                return false;
            }
        }

        public List<int> ProtectedParameterIds
        {
            get;
            set;
        }

        /// <summary>
        /// A new empty read-only collection on every get, so callers can enumerate it without a
        /// null check.
        /// </summary>
        public ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                var list = new List<SettingsGroup>();
                var settingsGroups = new ReadOnlyCollection<SettingsGroup>(list);
                return settingsGroups;
            }
        }

        /// <summary>
        /// Settable here, so the owner decides what is reported; it is false until set.
        /// </summary>
        public bool SupportsResetSettingsToDefaultValues
        {
            get;
            set;
        }

        public bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return false;
            }
        }
        #endregion public properties

        #region public methods
        public void ApplySettings()
        {
            // Intentionally empty.
        }

        /// <summary>
        /// Nothing is ever staged, so there is never anything to save.
        /// </summary>
        public bool HasUnsavedChanges()
        {
            return false;
        }

        public void Invoke(Guid id)
        {
            // Intentionally empty.
        }

        public void ResetSettingsToDefaultValues()
        {
            // Intentionally empty.
        }

        public void SetSetting(Guid id, IBaseSettingValue newValue)
        {
            // Intentionally empty.
        }

        /// <summary>
        /// No setter and nothing assigns it, so it stays null.
        /// </summary>
        public string AudioName { get; }

        public string BluetoothName { get; set; }

        public System.Guid SoftphoneInFocus { get; set; }

        public void UpdateSettingsFromDevice()
        {
            // Intentionally empty.
        }

        public void UpdatePairedMobilePhoneNames(string remoteName, int deviceIndex)
        {
            // Intentionally empty.
        }
        #endregion public methods
    }
}
