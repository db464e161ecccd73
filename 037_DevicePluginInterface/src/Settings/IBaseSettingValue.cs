namespace DevicePluginInterface.Settings
{
	/// <summary>
	/// The common type of every setting value passed between Device Connector and a device plugin.
	/// </summary>
	public interface IBaseSettingValue
	{
	}
}
