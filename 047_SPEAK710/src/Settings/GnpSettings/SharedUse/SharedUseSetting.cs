/*
 * Exposes a boolean device setting that is read and written through GnpConfigPublicMode, and
 * tracks whether the shown value differs from what the device last held. lastReadOrWrittenValue
 * holds the device-side value. SetValue compares against it to set HasUnwrittenValue, Read
 * refreshes it, and Write pushes the current value and then refreshes it. ParameterId 5300 is one
 * of the ids SettingsProtectionHelper treats as password protected.
 */
using GnProtocol;
using System;
using DevicePluginInterface.Settings;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.SharedUse
{
    class SharedUseSetting : GnpSetting, ISharedUseSetting
    {
        #region Private members

        /// <summary>
        /// Last value read from or written to the device. It starts false, matching the
        /// constructor's default, so setting false before any Read is not flagged as unwritten.
        /// </summary>
        private bool lastReadOrWrittenValue;

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="SharedUseSetting"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        public SharedUseSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 5300;

            // By the argument order used in PluginSetting.SetValue, this setting is enabled,
            // unprotected, not invokable and included in the configuration file.
            DevicePluginSetting = new Setting(
                new Guid("B3DCAE8F-E9C9-4263-B686-E9EE3E7F60F5"),
                "Shared use",
                "Enable the speakerphone for shared use. This setting controls automatic connection between the speakerphone and Bluetooth devices. Note if you disable and then re-enable shared use, all Bluetooth devices, including Fenlario Link 370, must be paired again.",
                true,
                false,
                false,
                true,
                new BoolSettingValue(false));
        }

        /// <summary>
        /// Reads the shared use.
        /// </summary>
        /// <returns>The device plugin setting.</returns>
        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigPublicMode.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            // The values already match here, so SetValue has computed false; the explicit reset
            // makes sure Read always ends with no pending change.
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="newSettingValue">The new setting value.</param>
        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Throws InvalidCastException if the value is not a BoolSettingValue.
            HasUnwrittenValue = (lastReadOrWrittenValue ==  ((BoolSettingValue)newSettingValue).Value) ? false : true;
            base.SetValue(newSettingValue);
        }

        /// <summary>
        /// Writes the shared use.
        /// </summary>
        public override void Write()
        {
            BoolSettingValue newSettingValue = (BoolSettingValue)DevicePluginSetting.Value;

            bool newValue = ((BoolSettingValue)newSettingValue).Value;
            GnpConfigPublicMode.Write(GnProtocol, GnpDestinationAddress, newValue);
            // The cache is updated only after the device write returns. If the write throws,
            // HasUnwrittenValue stays true and the change can be retried.
            lastReadOrWrittenValue = newValue;

            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
    }
}
