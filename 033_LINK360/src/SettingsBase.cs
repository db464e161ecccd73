using System;
using System.Collections.Generic;
using DevicePluginInterface;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;
using DevicePlugin;
using DevicePluginInterface.Settings.Usb502Values;
using ObdeRex.DeviceComm;
using ObdeRex.DeviceException;
using System.Timers;
using LINK360;




namespace LINK360
{
    /// <summary>
    /// Every member is virtual and does nothing by default, so a device that exposes no settings
    /// can derive from this class without overriding anything.
    /// </summary>
    abstract class SettingsBase : IDevicePluginSettings
    {
        public virtual void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
        {
        }

        public virtual void ApplySettings()
        {
        }

        public virtual void UpdateSettingsFromDevice()
        {
        }

        public virtual bool HasUnsavedChanges()
        {
            // Nothing here records a change, so the base reports no unsaved changes.
            return false;
        }

        public virtual void Invoke(Guid id)
        {
        }
        /// <summary>
        /// Gets a value indicating whether the device supports automatically resetting all setting to default values or not.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues
        {
            get;
            // The private setter means only this class can set the value, so for the base it stays
            // false unless a derived class overrides the property.
            private set;
        }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        /// <summary>
        /// This is null until a caller or a derived class assigns a list.
        /// </summary>
        public virtual List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// Gets a value indicating whether the settings can be applied to the device. If the device does not support settings for the
        /// current firmware version then SupportsSettingsForCurrentFirmwareVersion will return false.
        /// </summary>
        public virtual bool SupportsSettingsForCurrentFirmwareVersion
        {
            get;
            private set;
        }

        public virtual bool HasSettings
        {
            get;
            private set;
        }

        /// <summary>
        /// Returns a read-only collection of setting groups that define specific settings categories
        /// </summary>
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get;
            // This is null unless overridden, so callers must handle a missing collection.
            private set;
        }
        /// <summary>
        /// Useful for devices that support applications. 
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }

}
