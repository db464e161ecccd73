/*
 * Supplies a do-nothing default for each IDevicePluginSettings member, so a settings class derived
 * from it overrides only what it supports. Calls that change nothing return silently,
 * HasUnsavedChanges answers false, and every auto property reads false or null until something
 * sets or overrides it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK265
{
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

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Nothing in this class assigns it and the setter is private, so it stays false unless a
        /// derived class overrides the getter.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        public virtual List<int> ProtectedParameterIds { get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }
    }
}
