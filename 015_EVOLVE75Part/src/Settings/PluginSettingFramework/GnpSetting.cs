using GnProtocol;

namespace EVOLVE75_Part.Settings.PluginSettingFramework
{
    /// <summary>
    /// Base for settings stored on the headset and reached through the device protocol at a fixed
    /// destination address.
    /// </summary>
    public abstract class GnpSetting : PluginSetting
    {
        protected IGnProtocol GnProtocol;
        protected byte GnpDestinationAddress;

        protected GnpSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            GnProtocol = gnProtocol;
            GnpDestinationAddress = gnpDestinationAddress;
        }
    }
}
