using System.Collections.Generic;
using System.Collections.ObjectModel;
using DevicePluginInterface.Settings;

namespace DIAL550
{
	internal class SettingsOffline : SettingsBase
	{
		#region Public properties

		/// <summary>
		/// Returns always true
		/// </summary>
		public override bool SupportsSettingsForCurrentFirmwareVersion
		{
			get { return true; }
		}

		/// <summary>
		/// Always returns false since no settings are available offline
		/// </summary>
		public override bool HasSettings
		{
			get { return false; }
		}

		/// <summary>
		/// No groups exist offline.
		/// </summary>
		public override ReadOnlyCollection<SettingsGroup> SettingsGroups
		{
			get
			{
				// Each read builds a new empty read-only list, so callers always get an empty,
				// non-null collection and never share one instance.
				return new ReadOnlyCollection<SettingsGroup>( new List<SettingsGroup>() );
			}
		}

		#endregion
	}
}
