/*
 * Gives every IDevicePluginSettings member a do-nothing default, so subclasses override only what
 * they need. Nothing in the class assigns the privately set properties, which stay false or null
 * unless overridden.
 */
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EVOLVE65
{
    /// <summary>
    /// The base class for settings stubs.
    /// </summary>
    internal abstract class SettingsBase : IDevicePluginSettings
    {
        //
        // All reasonable defaults for methods and properties
        //

        public virtual void UpdateSettingsFromDevice() { }

        /// <summary>
        /// Both arguments are ignored and nothing is stored, so HasUnsavedChanges keeps returning
        /// false.
        /// </summary>
        public virtual void SetSetting(Guid id, IBaseSettingValue newValue) { }

        public virtual void ApplySettings() { }

        public virtual bool HasUnsavedChanges() { return false; }

        public virtual void Invoke(Guid id) { }

        public virtual void ResetSettingsToDefaultValues() { }

        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual List<int> ProtectedParameterIds { get; set; }

        /// <summary>
        /// Callers can assign this list but cannot read it back, because the getter is private.
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }

        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        /// <summary>
        /// Defaults to null, not an empty collection.
        /// </summary>
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }
    }
}
