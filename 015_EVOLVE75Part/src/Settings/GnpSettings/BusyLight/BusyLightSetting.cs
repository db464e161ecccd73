/*
 * Exposes the headset's busylight flag as an on/off plug-in setting backed by GnpConfigBusyLight.
 * Read loads the flag and clears the pending-change mark, SetValue compares against the last value
 * read or written, and Write sends the value and then notifies listeners.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.BusyLight
{
    /// <summary>
    /// On/off, kept on the headset (GnpConfigBusyLight).
    /// </summary>
    internal class BusyLightSetting : GnpSetting, IBusyLightSetting
    {
        /// <summary>
        /// Baseline for HasUnwrittenValue; it is false before any Read.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public BusyLightSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 4008;

            this.DevicePluginSetting = new Setting(Guid.Parse("F7D10103-3A38-45D7-8AF0-091F7927F507"), "Busylight",
                "When enabled, the busylight on the headset will light up whenever there is an incoming call, or you are on a call.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigBusyLight.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // For example, after reading false, selecting true sets this to true until Write sends
            // it.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            GnpConfigBusyLight.Write(GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            // Listeners hear the new value only after the device write call has returned without
            // throwing.
            OnSettingValueChanged(this, setting);
        }
    }
}
