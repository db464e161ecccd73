/*
 * Provides a do-nothing base for the plugin's settings objects and exports it through MEF as
 * IDevicePluginSettings. The virtual methods are empty, HasUnsavedChanges returns false, and the
 * properties are virtual auto-properties. Subclasses override only the members that they back with
 * device state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;

namespace SPEAK510Family
{
    /// <summary>
    /// Plugin settings base class. Support versions and non-support versions (offline, firmware support missing etc.)
    /// </summary>
    [Export(typeof(DevicePluginInterface.IDevicePluginSettings))]
    internal abstract class SettingsBase : DevicePluginInterface.IDevicePluginSettings
    {
        /// <summary>
        /// Product id that SettingsVP1 compares with the USB device's ProductId. It decides the
        /// Lync-compliance text and which softphone is chosen as the fallback.
        /// </summary>
        public const int MS_PID = 0x422;

        public virtual void UpdateSettingsFromDevice()
        {
        }

        public virtual void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
        {
        }

        public virtual void ApplySettings()
        {
        }

        /// <summary>
        /// The base class reports no pending edits, so a caller that checks this before
        /// ApplySettings finds nothing to write unless a subclass tracks changes.
        /// </summary>
        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id)
        {
        }

        public virtual bool SupportsResetSettingsToDefaultValues 
        {
            get;
            private set;
        }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        public virtual List<int> ProtectedParameterIds 
        {
            get;
            set;
        }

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

        public virtual ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup> SettingsGroups
        {
            get;
            private set;
        }

        public virtual List<DevicePluginInterface.SoftphoneInfo> AvailableSoftphones 
        {
            private get;
            set;
        }
    }
}
