using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone2
{
    public interface IPairedMobilePhone2Setting : IPluginSetting
    {
        /// <summary>
        /// The device's index of the phone shown here (the index its name events carry).
        /// </summary>
        int DeviceIndex { get; set; }
    }
}
