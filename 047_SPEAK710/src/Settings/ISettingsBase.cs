using System;
using System.Collections.Generic;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace SPEAK710.Settings
{
    /// <summary>
    /// Interface letting access all settings collections as one entity
    /// </summary>
    public  interface ISettingsBase : IDevicePluginSettings
    {
        /// <summary>
        /// This holds the id of the softphone currently in focus.
        /// </summary>
        Guid SoftphoneInFocus { get; set; }
        /// <summary>
        /// The firmware version and audio name read from the device when the settings were made.
        /// </summary>
        Version FirmwareVersion { get; }
        string AudioName { get; }
        /// <summary>
        /// The speakerphone's Bluetooth name, which the plug-in shows as its custom name.
        /// </summary>
        string BluetoothName { get; set; }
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
        /// <param name="id"></param>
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
        /// This must receive a copy of the list from the aggregate settings that has already been
        /// updated. A list that is not updated lets the preferred softphone setting be overwritten
        /// later.
        /// </summary>
        List<SoftphoneInfo> AvailableSoftphones { set; } //Must copy list from aggregate settings and then update, since if the list are not updated, the preferred softphone setting would be overwritten later.
    }
}
