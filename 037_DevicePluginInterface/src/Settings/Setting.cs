using System;
using System.Linq;

namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// A device plugin settings.
	/// </summary>
	public class Setting
	{
		/// <summary>
		/// The identifier of the setting.
		/// <remarks>Unique to the device plugin (but not unique to the complete program).</remarks>
		/// </summary>
		public Guid Id { get; private set; }

		/// <summary>
		/// The user readable name of the setting.
		/// </summary>
		public string Name { get; private set; }

		/// <summary>
		/// The user readable help text of the setting.
		/// </summary>
		public string HelpText { get; private set; }

		/// <summary>
		/// Value indicating whether the setting is enabled in the UI. The setting may be disabled in UI.
		/// Disabled settings must not accept incomming set requests (from the UI), that is grayed out.
		/// </summary>
		public bool Enabled { get; private set; }

		/// <summary>
		/// Value indicating whether the setting is protected. A protected setting will not allow changing of its <see cref="Value"/>
		/// when <see cref="IDevicePlugin.SetSetting"/> is invoked.
		/// </summary>
		public bool IsProtected { get; private set; }

		/// <summary>
		/// Value indicating whether this setting can be invoked. Typically true for <see cref="ButtonSettingValue"/> setting values.
		/// When true applying this setting will trigger an execution of the device plugin method <see cref="IDevicePlugin.Invoke"/> with 
		/// the <see cref="Id"/> of this setting. 
		/// </summary>
		public bool CanInvoke { get; private set; }

		/// <summary>
		/// Value indicating whether this setting should be included in the device plugin configuration file (.ini-file). 
		/// When true the operator will be able to modify the setting in the configuration ini-file. The value will be applied 
		/// to when the setting is applied.
		/// </summary>
		public bool IncludeInConfigurationFile{ get; private set; }

		/// <summary>
		/// The setting value. In sublcasses of <see cref="IBaseSettingValue"/> the actual setting value can be respresented 
		/// in different manners, for example as a text box or a list to choose from.
		/// </summary>
		public IBaseSettingValue Value { get; private set; }

		/// <summary />
		public Setting(Guid id, string name, string helpText, bool enabled, bool isProtected, bool canInvoke, bool includeInConfigurationFile, 
			IBaseSettingValue baseSettingValue)
		{
			// The Id only has to be unique within one device plugin, so lookups by Id must stay
			// scoped to the plugin that produced the setting.
			Id = id;
			Name = name;
			HelpText = helpText;
			// A disabled setting is grayed out, and a plugin must reject set requests for it even
			// when they arrive.
			Enabled = enabled;
			// A protected setting keeps its value when SetSetting is called, so a changed value
			// may not be applied.
			IsProtected = isProtected;
			// Every property is set once here with a private setter, so a changed value needs a
			// new Setting; the value's type selects the UI control.
			Value = baseSettingValue;
			// When true, applying the setting calls Invoke with this Id instead of storing a
			// value; this is the usual case for a button value.
			CanInvoke = canInvoke;
			IncludeInConfigurationFile = includeInConfigurationFile;
		}
	}
}
