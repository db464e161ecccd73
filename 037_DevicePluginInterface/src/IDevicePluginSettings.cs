using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace DevicePluginInterface
{
	/// <summary>
	/// An interface containing properties settings for a device plugin.
	/// </summary>
	public interface IDevicePluginSettings
	{
		/// <summary>
		/// Value indicating whether the setting is supported for the current firmware version.
		/// </summary>
		bool SupportsSettingsForCurrentFirmwareVersion { get; }

		/// <summary>
		/// Value indicating whether the current firmware version holds any settings.
		/// </summary>
		bool HasSettings { get; }

		/// <summary>
		/// The individual grouping of settings (group by firmware version).
		/// </summary>
		ReadOnlyCollection<SettingsGroup> SettingsGroups { get; }
	}
}
