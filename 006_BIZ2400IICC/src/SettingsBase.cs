using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace BIZ2400_II_CC
{
    /// <summary>
    /// The settings contract with do-nothing defaults. Only SettingsOffline derives from it, and
    /// nothing in the repo creates a settings object of this folder (it has no device class).
    /// </summary>
    internal abstract class SettingsBase : IDevicePluginSettings
    {
        public virtual bool SupportsSettingsForCurrentFirmwareVersion { get; private set; }

        public virtual bool HasSettings { get; private set; }

        public virtual ReadOnlyCollection<SettingsGroup> SettingsGroups { get; private set; }
    }
}
