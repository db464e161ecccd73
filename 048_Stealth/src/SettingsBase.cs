/*
 * Gives Settings and SettingsOffline, which PluginDevice stores as this type, do-nothing defaults
 * for every IDevicePluginSettings member. Its properties have private setters and are never
 * assigned here, so they keep their default values unless a subclass overrides them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace Stealth
{
  internal abstract class SettingsBase : IDevicePluginSettings
  {
    public virtual bool SupportsResetSettingsToDefaultValues { get; private set; }

    public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

    public virtual bool HasSettings { get; private set; }

    public virtual List<Int32> ProtectedParameterIds { get; set; }

    public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }

    public virtual void UpdateSettingsFromDevice() {}

    public virtual void SetSetting(Guid id, IBaseSettingValue newValue) {}

    public virtual void ApplySettings() {}

    public virtual bool HasUnsavedChanges() { return false; }

    public virtual void Invoke(Guid id) { }

    public virtual void ResetSettingsToDefaultValues() { }
  }
}
