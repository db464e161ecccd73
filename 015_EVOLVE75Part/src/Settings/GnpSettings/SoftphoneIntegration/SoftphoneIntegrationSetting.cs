/*
 * Turns softphone integration on or off as a boolean setting, stored on the device through
 * GnpConfigSoftphoneIntegration as a number. It follows the baseline pattern: Read adopts the
 * device value as lastReadOrWrittenValue, and SetValue raises HasUnwrittenValue only when the
 * shown value differs from it. Write sends 1 or 0, adopts the sent value and raises the change
 * event.
 */
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using DevicePluginInterface.Settings;
using System;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.SoftphoneIntegration
{
    class SoftphoneIntegrationSetting : GnpSetting, ISoftphoneIntegrationSetting
    {
        #region Private members

        /// <summary>
        /// Last value read from or written to the device; the reference for HasUnwrittenValue.
        /// </summary>
        private bool lastReadOrWrittenValue;

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftphoneIntegrationSetting"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        public SoftphoneIntegrationSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // Of the settings in these files, only this one sets RequiresConfigMode; acting on the
            // flag is left to the base class and its callers.
            RequiresConfigMode = true;
            ParameterId = 2408;

            DevicePluginSetting = new Setting(
                new Guid("ECF9DDCF-8BFF-4EB5-8499-03CEDB75C125"),
                "Softphone integration (USB)",
                "Enable remote call control between your Fenlario device and the softphone. Using remote call control, you can answer, end, and mute calls directly from the Fenlario device.",
                true,
                false,
                false,
                true,
                new BoolSettingValue(false));
        }

        /// <summary>
        /// Reads the Softphone Integration.
        /// </summary>
        /// <returns>The device plugin setting.</returns>
        public override IBaseSettingValue Read()
        {
            // Any reading above zero counts as enabled: 2 gives true and 0 gives false.
            lastReadOrWrittenValue = GnpConfigSoftphoneIntegration.Read(GnProtocol, GnpDestinationAddress) > 0 ? true : false;
            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="newSettingValue">The new setting value.</param>
        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: with a baseline of true, a new value of false sets the flag, and true again
            // clears it.
            HasUnwrittenValue = (lastReadOrWrittenValue == ((BoolSettingValue)newSettingValue).Value) ? false : true;
            base.SetValue(newSettingValue);
        }

        /// <summary>
        /// Writes the Softphone Integration.
        /// </summary>
        public override void Write()
        {
            BoolSettingValue newSettingValue = (BoolSettingValue)DevicePluginSetting.Value;

            bool newValue = ((BoolSettingValue)newSettingValue).Value;
            // The device receives 1 for enabled and 0 for disabled, not the bool itself; if this
            // call throws, the baseline and flag are left unchanged.
            GnpConfigSoftphoneIntegration.Write(GnProtocol, GnpDestinationAddress, (newValue == true ? (byte)1 : (byte)0));
            lastReadOrWrittenValue = newValue;

            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
        #endregion
    }
}
