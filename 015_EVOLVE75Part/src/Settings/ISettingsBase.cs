using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace EVOLVE75_Part.Settings
{
    /// <summary>
    /// Interface letting access all settings collections as one entity
    /// </summary>
    public interface ISettingsBase : IDevicePluginSettings
    {
        /// <summary>
        /// This holds the id of the softphone currently in focus.
        /// </summary>
        Guid SoftphoneInFocus { get; set; }
        /// <summary>
        /// The headset's Bluetooth name, as last read or written (the plug-in's custom name).
        /// </summary>
        string BluetoothName { get; set; }
        /// <summary>
        /// The Windows audio device name, as last read from the device.
        /// </summary>
        string AudioName { get; }
        /// <summary>
        /// This refreshes the settings by reading them from the device.
        /// </summary>
        void UpdateSettingsFromDevice();
        /// <summary>
        /// This stages a value for one setting by id. ApplySettings then writes the staged values,
        /// and HasUnsavedChanges reports whether any are still pending.
        /// </summary>
        void SetSetting(Guid id, IBaseSettingValue newValue);
        void ApplySettings();
        bool HasUnsavedChanges();
        /// <summary>
        /// Invokes the setting with the given id.
        /// </summary>
        void Invoke(Guid id);
        /// <summary>
        /// Check this before calling ResetSettingsToDefaultValues.
        /// </summary>
        bool SupportsResetSettingsToDefaultValues { get; }
        /// <summary>
        /// Resets all settings, that can be reset, to their default values
        /// </summary>
        void ResetSettingsToDefaultValues();
        /// <summary>
        /// The Settings Protection Helper sets this property to all parameterIds that are to be read-only for this device.
        /// </summary>
        List<int> ProtectedParameterIds { set; }
        /// <summary>
        /// Must copy list from aggregate settings and then update, since if the list are not updated, the preferred softphone setting would be overwritten later.
        /// </summary>
        List<SoftphoneInfo> AvailableSoftphones { set; }
        /// <summary>
        /// A paired mobile phone's name as the device reports it (an empty name: the phone at that device index is gone).
        /// </summary>
        void UpdatePairedMobilePhoneNames(string remoteName, int deviceIndex);
    }
}
