/*
 * Gives the family's settings classes, which derive from it, a do-nothing implementation of
 * IDevicePluginSettings, so each subclass overrides only the members it supports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using DevicePluginInterface;
using DevicePluginInterface.Settings;
using System.Linq.Expressions;

namespace PRO94X0Family
{
    abstract class SettingsBase : IDevicePluginSettings 
    {
        public virtual void UpdateSettingsFromDevice() {}

        public virtual void SetSetting(Guid id, IBaseSettingValue newValue) {}

        public virtual void ApplySettings() {}

        public virtual bool HasUnsavedChanges()
        {
            return false;
        }

        public virtual void Invoke(Guid id) {}


        /// <summary>
        /// Nothing in this class calls the private setter, so the base reports false until a
        /// subclass overrides the getter.
        /// </summary>
        public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

        public virtual void ResetSettingsToDefaultValues() {}
        public virtual List<int> ProtectedParameterIds { get; set; }
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }
        public virtual bool HasSettings { get; private set; }
        /// <summary>
        /// This is null unless overridden, because nothing here assigns it.
        /// </summary>
        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }
        /// <summary>
        /// Callers can only write this; a subclass cannot use the private getter and must override
        /// the property to read the list.
        /// </summary>
        public virtual List<SoftphoneInfo> AvailableSoftphones { private get; set; }
    }
}
