using System.Collections.Generic;

using System.Collections.ObjectModel;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

namespace LINK30_32_33_41
{
	/// <summary>
	/// This variant reports HasSettings as true but always returns an empty group list. It also
	/// reports no settings support for the current firmware version.
	/// </summary>
	class SettingsOffline : SettingsBase
    {
        /// <summary>
        /// Gets a value indicating whether the device is capable of device settings for the current firmware version.
        /// If false, all settings will be loaded from the firmware database.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion => false;

        /// <summary>
        /// Gets a value indicating whether this device has any settings.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this device has any settings; otherwise, <c>false</c>.
        /// </value>
        public override bool HasSettings { get { return true; } }

		public override ReadOnlyCollection<SettingsGroup> SettingsGroups
		{
			get
			{
				// A new empty collection is returned on every call.
				return new  ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>());
			}
		}

		public SettingsOffline()
		{
			
		}
	}
}
