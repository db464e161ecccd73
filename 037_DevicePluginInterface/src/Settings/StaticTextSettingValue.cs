namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// A static text message. This text message may for example be used in the settings in order to inform the user about the
	/// current device firmware version.
	/// </summary>
	public class StaticTextSettingValue : IBaseSettingValue
	{
		/// <summary />
		public string Text { get; private set; }

		/// <summary />
		public StaticTextSettingValue(string text)
		{
			// The text is shown as it is and is never sent back as a changed value, for example a
			// line stating the current firmware version.
			Text = text;
		}
	}
}
