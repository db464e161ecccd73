using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace GO6470
{
    /// <summary>
    /// Every member is a no-op or default so a device class can override only what it supports.
    /// </summary>
    abstract class SettingsBase : IDevicePluginSettings
    {
        /// <summary>
        /// USB product ids of the two GO 6470 variants (vendor 0x0B0E). The first commit names them
        /// but gives no value: these are placeholders, used by no other plug-in.
        /// </summary>
        internal const int GO6470_MS_PID = 0x6470;
        internal const int GO6470_UC_PID = 0x6471;

        public virtual void UpdateSettingsFromDevice() {}

        public virtual void SetSetting(Guid id, IBaseSettingValue newValue) {}

        public virtual void ApplySettings() {}

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id) {}

        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues() {}
        public virtual List<int> ProtectedParameterIds { get; set; }
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }
        public virtual bool HasSettings { get; private set; }
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }
}
