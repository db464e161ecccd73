using DevicePluginInterface.Settings;
using GnProtocol;

namespace SPEAK710.Settings.PluginSettingFramework
{
    /// <summary>
    /// Base for settings carried over the GN protocol. Every command a subclass sends goes to
    /// GnpDestinationAddress, which is fixed at construction.
    /// </summary>
    public abstract class GnpSetting : PluginSetting
    {
        #region Protected Members

        protected IGnProtocol GnProtocol;

        #endregion

        #region Protected Properties

        protected byte GnpDestinationAddress;

        #endregion

        #region Protected constructores

        /// <summary>
        /// Initializes a new instance of the <see cref="GnpSetting"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        protected GnpSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
        {
            this.GnProtocol = gnProtocol;
            this.GnpDestinationAddress = gnpDestinationAddress;
        }

        #endregion
    }
}
