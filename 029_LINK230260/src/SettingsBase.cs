/*
 * Gives no-op implementations of IDevicePluginSettings so each concrete settings class overrides
 * only what it needs. Every method here does nothing, and HasUnsavedChanges reports false. The
 * properties with private setters keep their default values, because nothing in this class assigns
 * them.
 */
using DevicePluginInterface;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace LINK230_260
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

        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues()
        {
        }

        /// <summary>
        /// Settable from outside. SettingsBasic assigns a new list in its constructor and checks it
        /// when deciding whether a parameter is protected.
        /// </summary>
        public virtual List<int> ProtectedParameterIds { get; set; }
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }
}
