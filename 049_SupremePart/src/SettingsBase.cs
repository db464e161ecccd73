using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using DeviceApi;

namespace Supreme_Part
{
    /// <summary>
    /// For device <b>08</b>
    /// </summary>
    abstract class SettingsBase : DevicePluginInterface.IDevicePluginSettings
    {
        /// <summary>
        /// Updates the setting with the values from the device.
        /// </summary>
        public virtual void UpdateSettingsFromDevice()
        {

        }

        /// <summary>
        /// Sets a setting to a new value.
        /// </summary>
        /// <param name="id">The setting ID.</param>
        /// <param name="newValue">The new value.</param>
        public virtual void SetSetting(Guid id, DevicePluginInterface.Settings.IBaseSettingValue newValue)
        {
        }

        /// <summary>
        /// Applies the settings.
        /// </summary>
        public virtual void ApplySettings()
        {
        }

        /// <summary>
        /// Determines whether there are any unsaved settings.
        /// </summary>
        /// <returns>True if there are unsaved settings. False otherwise.</returns>
        public virtual bool HasUnsavedChanges()
        {
            // Base behaviour: nothing is ever pending, because SetSetting and ApplySettings do
            // nothing here. The properties with private setters are never assigned in this class.
            // Unless a subclass overrides them, the flags read false and SettingsGroups and
            // ProtectedParameterIds read null.
            return false;
        }

        /// <summary>
        /// Invokes an action
        /// </summary>
        /// <param name="id">Id of action to invoke.</param>
        public virtual void Invoke(Guid id)
        {
        }

        /// <summary>
        /// Indicates if this plugin supports resetting the settings.
        /// </summary>
        /// <value>
        ///  <c>true</c> if the settings of the device in question support being able to get reset to their default values; otherwise, <c>false</c>.
        /// </value>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        /// <summary>
        /// Resets the settings to the auto assigned values.
        /// </summary>
        public virtual void ResetSettingsToDefaultValues()
        {
        }

        /// <summary>
        /// A list of all parameters that are "protected" on this device.
        /// This means that they are, by the designer, deemed to be not
        /// safe or of too much value to be able to be changed by the end user.
        /// The retrieved settings will be the read only versions.
        /// </summary>
        /// <value>A list of protected parameters.</value>
        public virtual List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance supports very detailed settings
        /// that can completely depend on a full known protocol / spec.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance supports very detailed settings; otherwise, <c>false</c>.
        /// </value>
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance has any visible settings at all.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance has visible settings; otherwise, <c>false</c>.
        /// </value>
        public virtual bool HasSettings { get; private set; }

        /// <summary>
        /// Gets the settings.
        /// </summary>
        /// <value>
        /// The settings.
        /// </value>
        public virtual ReadOnlyCollection<DevicePluginInterface.Settings.SettingsGroup> SettingsGroups { get; private set; }
    }
}
