/*
 * Marker interface for USB audio; adds no members to IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.UsbAudio
{
    public interface IUsbAudioSetting : IPluginSetting
    {
    }
}
