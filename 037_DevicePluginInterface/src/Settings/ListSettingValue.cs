using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// A collection of items to be displayed as a list box (dropdown list) in Device Connector.
	/// </summary>
	public class ListSettingValue : IBaseSettingValue
	{
		/// <summary />
		public ReadOnlyCollection<string> Values { get; private set; }

		/// <summary />
		public string Value { get; private set; }

		/// <summary />
		public ListSettingValue(List<string> values, string value)
		{
			// The read-only wrapper is a view over the caller's list, not a copy, so later changes
			// to that list show through. A null list throws ArgumentNullException.
			Values = new ReadOnlyCollection<string>(values);
			// The selected value is not checked against Values, so it may name an item that is not
			// in the list.
			Value = value;
		}
	}
}
