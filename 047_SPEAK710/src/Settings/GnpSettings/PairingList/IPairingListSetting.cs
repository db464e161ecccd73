/*
 * Marker interface for the pairing list setting, declaring nothing beyond IPluginSetting.
 */
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.PairingList
{
    public interface IPairingListSetting : IPluginSetting
    {
    }
}
