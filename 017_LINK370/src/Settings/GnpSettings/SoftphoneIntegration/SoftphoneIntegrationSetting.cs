/*
 * Maps the softphone integration parameter to a boolean setting that is flagged as needing
 * configuration mode. Read turns the device byte into a bool, SetValue compares against the last
 * confirmed value to set HasUnwrittenValue, and Write sends 1 or 0, updates that baseline and
 * raises SettingValueChanged.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using LINK370.GnProtocolCommands;
using LINK370.Settings.PluginSettingFramework;

namespace LINK370.Settings.GnpSettings.SoftphoneIntegration
{
    internal class SoftphoneIntegrationSetting : GnpSetting, ISoftphoneIntegrationSetting
    {
        private bool lastReadOrWrittenValue;

        public SoftphoneIntegrationSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // Only sets the flag; this class itself never enters or leaves configuration mode.
            RequiresConfigMode = true;
            // 2408 is not in SettingsProtectionHelper's password-protected list, so only
            // xpressProtectedParameters can mark this setting protected.
            ParameterId = 2408;

            this.DevicePluginSetting = new Setting(Guid.Parse("ECF9DDCF-8BFF-4EB5-8499-03CEDB75C125"), "Softphone integration (Bluetooth)",
                "Enable remote call control between your Fenlario device and the softphone. " +
                "Using remote call control, you can answer, end, and mute calls directly from the Fenlario device.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            // Any byte above zero counts as enabled; zero counts as disabled.
            lastReadOrWrittenValue = GnpConfigSoftphoneIntegration.Read(GnProtocol, GnpDestinationAddress) > 0x00;

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            // Cleared explicitly as well, so a freshly read value is never reported as unwritten.
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue) DevicePluginSetting.Value;
            var value = setting.Value;

            GnpConfigSoftphoneIntegration.Write(GnProtocol, GnpDestinationAddress, (byte) (value ? 1 : 0));
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
