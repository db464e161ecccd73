namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// A button that can be pressed by the user. 
	/// <remarks>This button is always of the <see cref="Setting"/> type <see cref="Setting.CanInvoke"/>.</remarks>
	/// </summary>
	public class ButtonSettingValue : IBaseSettingValue
	{
		/// <summary />
		public string ButtonText { get; private set; }

		/// <summary />
		public ButtonSettingValue(string buttonText)
		{
			// Only the caption is stored; pressing the button goes through Invoke with the owning
			// setting's Id, not through this value.
			ButtonText = buttonText;
		}
	}
}
