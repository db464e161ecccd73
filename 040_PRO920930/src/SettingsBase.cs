/*
 * Gives settings classes that derive from it a do-nothing implementation of IDevicePluginSettings,
 * so each subclass overrides only what it supports.
 */
namespace PRO920_930
{
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;

    abstract class SettingsBase : IDevicePluginSettings
    {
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

        /// <summary>
        /// Nothing in this class calls the private setter, so the base reports false; a subclass
        /// that supports reset must override the getter.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        { }

        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        /// <summary>
        /// This is null unless overridden, because nothing here assigns it.
        /// </summary>
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        /// <summary>
        /// Callers can only write this; a subclass cannot read it through the private getter and
        /// must override it to use the list.
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }
}
