using DevicePluginInterface.Settings;
using SettingsPersister;

namespace SPEAK710.Settings.PluginSettingFramework
{
    /// <summary>
    /// Base for settings stored through an ISettingsPersister instead of a device protocol.
    /// Subclasses use the persister given at construction.
    /// </summary>
    public abstract class PcSetting : PluginSetting
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the SettingsPersister.
        /// </summary>
        protected ISettingsPersister SettingsPersister { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="PcSetting"/> class.
        /// </summary>
        /// <param name="settingsPersister">Settings persister.</param>
        protected PcSetting(ISettingsPersister settingsPersister)
        {
            this.SettingsPersister = settingsPersister;
        }

        #endregion
    }
}
