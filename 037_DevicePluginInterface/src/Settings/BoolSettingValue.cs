namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// An boolean (true or false) setting value.
	/// </summary>
	public class BoolSettingValue : IBaseSettingValue
	{
		/// <summary />
		public bool Value { get; private set; }

		/// <summary />
		public BoolSettingValue(bool value)
		{
			// The value is fixed at construction, so changing a setting means passing a new
			// instance to SetSetting.
			Value = value;
		}
	}
}
