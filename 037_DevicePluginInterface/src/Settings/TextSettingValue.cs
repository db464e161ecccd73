namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// A setting value (as a string) that is to be displayed as text box, for example a time out specified in seconds for a device plugin.
	/// </summary>
	public class TextSettingValue : IBaseSettingValue
	{
		/// <summary />
		public string Value { get; private set; }

		/// <summary />
		public int MinLength { get; private set; }

		/// <summary />
		public int MaxLength { get; private set; }

		/// <summary>
		///	The regular expression (if any) that the <see cref="Value"/> must satisfy.
		/// </summary>
		public string RegexPattern { get; private set; }

		/// <summary>
		/// The error message to show when the <see cref="Value"/> doesn't match the specified <see cref="RegexPattern"/>.
		/// Default to an empty string if <see cref="RegexPattern"/> is an empty string.
		/// </summary>
		public string RegexPatternErrorMessage { get; private set; }


		/// <summary />
		public TextSettingValue(string value, int minLength, int maxLength, string regexPattern, string regexPatternErrorMessage)
		{
			// Nothing here checks that the value fits the length bounds or matches the pattern;
			// the caller must do that before showing or applying it.
			Value = value;
			MinLength = minLength;
			MaxLength = maxLength;
			// A null or empty pattern means no pattern check; the error message is then expected
			// to be an empty string.
			RegexPattern = regexPattern;
			RegexPatternErrorMessage = regexPatternErrorMessage;
		}
	}
}
