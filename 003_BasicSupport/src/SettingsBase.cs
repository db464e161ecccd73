/*
 * Base for the plug-in's settings objects that implements IDevicePluginSettings with do-nothing
 * members, so a subclass overrides only what it supports. Unless overridden, every Supports/Has
 * flag reads false and SettingsGroups reads null.
 */
namespace BasicSupport
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    internal abstract class SettingsBase : IDevicePluginSettings
    {
        public virtual void UpdateSettingsFromDevice()
        {
        }

        public virtual void SetSetting(Guid id, IBaseSettingValue newValue)
        {
        }

        public virtual void ApplySettings()
        {
        }

        public virtual void Invoke(Guid id)
        {
        }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        /// <summary>
        /// Nothing is ever pending here, so nothing needs applying.
        /// </summary>
        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        /// <summary>
        /// The private setters are never called in this class, so these keep their defaults unless
        /// a subclass overrides the getter.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        /// <summary>
        /// This property has a private getter, so outside code can only write it.
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
        public virtual List<int> ProtectedParameterIds { get; set; }
    }
}
