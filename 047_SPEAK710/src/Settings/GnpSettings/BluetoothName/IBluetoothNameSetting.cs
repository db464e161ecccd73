/*
 * Marker interface for the Bluetooth name setting; it declares no members.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.BluetoothName
{
    public interface IBluetoothNameSetting : IPluginSetting
    {
    }
}
