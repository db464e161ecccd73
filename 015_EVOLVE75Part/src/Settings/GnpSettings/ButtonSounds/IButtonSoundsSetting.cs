/*
 * Marker type for button sounds; declares no members beyond IPluginSetting.
 */
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.ButtonSounds
{
    public interface IButtonSoundsSetting : IPluginSetting
    {
    }
}
