/*
 * Base for settings that work through a settings persister, held in a protected property for
 * subclasses.
 */
using SettingsPersister;

namespace EVOLVE75_Part.Settings.PluginSettingFramework
{
    public abstract class PcSetting : PluginSetting
    {
        protected ISettingsPersister SettingsPersister { get; set; }

        protected PcSetting(ISettingsPersister settingsPersister)
        {
            SettingsPersister = settingsPersister;
        }
    }
}
