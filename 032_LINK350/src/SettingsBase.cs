/*
 * Gives this adapter's settings classes a common base in which each IDevicePluginSettings member
 * is a no-op or a default, so SettingsOffline and the firmware-specific classes override only what
 * they provide. It also holds a product id constant visible to them. Calls that change nothing
 * return silently, HasUnsavedChanges answers false, and auto properties read false or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK350
{
    abstract class SettingsBase : IDevicePluginSettings
    {
        /// <summary>
        /// The product id of the LINK 350 optimized for Microsoft Lync (SettingsVp3's LINK350_MS_PID).
        /// </summary>
        protected const int MS_PID = 0xA340;

        #region IDevicePluginSettings Members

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

        public virtual List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// These virtual properties have private setters, so a subclass can change their value only
        /// by overriding the getter, as SettingsOffline does for this one and HasSettings.
        /// </summary>
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

        #endregion

    }
}
