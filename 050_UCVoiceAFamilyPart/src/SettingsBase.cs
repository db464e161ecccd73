/*
 * Gives settings classes a do-nothing default for each IDevicePluginSettings member: the methods
 * return at once and HasUnsavedChanges answers false. The get-only properties have private
 * setters, so unless a subclass overrides them, SupportsResetSettingsToDefaultValues, HasSettings
 * and SupportsSettingsForCurrentFirmwareVersion stay false and SettingsGroups stays null.
 */
namespace UCVoiceAFamily_Part
{    
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    abstract class SettingsBase : IDevicePluginSettings
    {
        #region IDevicePluginSettings implementation
        public virtual void UpdateSettingsFromDevice()
        {}

        public virtual void SetSetting(Guid id, IBaseSettingValue newValue)
        {}

        public virtual void ApplySettings()
        {}

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id)
        {}

        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        { }

        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
        #endregion
    }
}
