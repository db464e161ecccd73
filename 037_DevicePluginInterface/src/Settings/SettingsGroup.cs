using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// A grouping of <see cref="Setting"/>s (parameters) that logically belongs to a group, for example that the settings are available in a 
	/// specific firmware version.
	/// </summary>
	public class SettingsGroup
	{
		/// <summary>
		/// GroupID for shared group 0, which relates to the device primary parameters (firmware agnostic/plugin asked for every time).
		/// </summary>
		public static Guid SharedGroupId0 = new Guid("{E0837D26-73C6-4EFC-853E-FD505CBABD77}");

		/// <summary>
		/// GroupID for shared group 1, which relates to the device secondary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId1 = new Guid("{171D2738-2BAD-425E-A121-00C2C208521E}");

		/// <summary>
		/// GroupID for shared group 2, which relates to the device tertiary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId2 = new Guid("{CB1384B8-5F53-45F0-A561-ED32213A7FA8}");

		/// <summary>
		/// GroupID for shared group 3, which relates to the device quaternary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId3 = new Guid("{EFA42605-5A83-40C9-ABA0-CDF850540BCC}");

		/// <summary>
		/// GroupID for shared group 4, which relates to the device quinary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId4 = new Guid("{92E9FD64-959C-48B1-AE45-BA7BAB7ACF40}");

		/// <summary>
		/// GroupID for shared group 5, which relates to the device senary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId5 = new Guid("{0C452306-E211-4632-9782-0167E8950AFD}");

		/// <summary>
		/// GroupID for shared group 6, which relates to the device septenary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId6 = new Guid("{D35E5BFE-C26A-40C7-ADC9-0F7856582F04}");

		/// <summary>
		/// GroupID for shared group 7, which relates to the device octonary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId7 = new Guid("{CE099A0F-F4FF-4701-A55F-0F32F490CD16}");
		
		/// <summary>
		/// GroupID for shared group 8, which relates to the device nonary/nonoctonary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId8 = new Guid("{B285AD62-8FCD-40BF-B6BA-E8A548039856}");

		/// <summary>
		/// GroupID for shared group 9, which relates to the device decimal/decoctonary parameters (firmware dependant/cached).
		/// </summary>
		public static Guid SharedGroupId9 = new Guid("{F1567160-21B2-4165-B3FC-7EACA5C68658}");

		/// <summary>
		/// The identifier of the settings group. Each settings group is uniqure to the device plugin (but not necessarily unique to the Device Connector itself).
		/// </summary>
		public Guid Id { get; private set; }

		/// <summary>
		/// The name of the settings group. In the UI the name of the settings group will be displayed.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// The help text of the settings group. The help text is visible in the UI when mouse hovering ?-button.
		/// </summary>
		public string HelpText { get; private set; }

		/// <summary>
		/// Value indicating whether the settings group should be expanded when Device Connector initially loads this setting group.
		/// </summary>
		public bool DefaultExpanded { get; private set; }

		/// <summary>
		/// The settings of the device plugin that that are to be included as part of this settings group.
		/// </summary>
		public ReadOnlyCollection<Setting> Settings { get; private set; }

		/// <summary />
		public SettingsGroup(Guid id, string name, string helpText, bool defaultExpanded, List<Setting> settings)
		{
			// The group Id is unique per plugin only; one of the shared group Ids above may be
			// used so the same group is recognized across plugins. Group 0 is firmware agnostic
			// and read every time, groups 1 to 9 are firmware dependent and cached. The shared Ids
			// are public static fields that are not read-only, so assigning to one changes it for
			// every user.
			Id = id;
			Name = name;
			HelpText = helpText;
			DefaultExpanded = defaultExpanded;
			// The read-only wrapper is a view over the caller's list, not a copy, so changes to
			// that list still show in Settings. A null list throws ArgumentNullException.
			Settings = new ReadOnlyCollection<Setting>(settings);
		}
	}
}
