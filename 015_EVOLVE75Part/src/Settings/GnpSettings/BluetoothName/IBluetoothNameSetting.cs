using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.BluetoothName
{
    /// <summary>
    /// Marker interface for the Bluetooth name setting; it adds nothing to IPluginSetting.
    /// </summary>
    public interface IBluetoothNameSetting : IPluginSetting
    {
    }
}
