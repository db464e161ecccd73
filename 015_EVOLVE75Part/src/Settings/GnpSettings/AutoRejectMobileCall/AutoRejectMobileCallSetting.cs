/*
 * Exposes the headset's auto-reject flag as an on/off plug-in setting backed by
 * GnpConfigAutoRejectMobileCall. Read loads the flag and marks the setting clean. SetValue marks
 * it unwritten when the new flag differs from the last one read or written. Write sends the flag,
 * records it and raises the change event.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.AutoRejectMobileCall
{
    /// <summary>
    /// On/off, kept on the headset (GnpConfigAutoRejectMobileCall).
    /// </summary>
    internal class AutoRejectMobileCallSetting : GnpSetting, IAutoRejectMobileCallSetting
    {
        /// <summary>
        /// False until the first Read, matching the default BoolSettingValue(false), so a new value
        /// of false is not counted as a pending change.
        /// </summary>
        private bool lastReadOrWrittenValue;

        public AutoRejectMobileCallSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 4013;

            this.DevicePluginSetting = new Setting(Guid.Parse("DB27D2E9-B970-451B-B160-A54D29307C22"), "Auto reject call",
                "When enabled, the headset will automatically reject the incoming call if you are busy on another call.",
                true, false, false, true, new BoolSettingValue(false));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigAutoRejectMobileCall.Read(GnProtocol, GnpDestinationAddress);

            // Because the field was updated first, SetValue sees no difference here; the flag is
            // then cleared again explicitly.
            SetValue(new BoolSettingValue(lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // For example, if the last read was true and the new value is false, this gives true;
            // setting the value back to true clears it without any write.
            HasUnwrittenValue = lastReadOrWrittenValue != ((BoolSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (BoolSettingValue)this.DevicePluginSetting.Value;
            var value = setting.Value;

            GnpConfigAutoRejectMobileCall.Write(GnProtocol, GnpDestinationAddress, value);
            lastReadOrWrittenValue = value;
            HasUnwrittenValue = false;

            // Raised only after the device write and the field updates succeed. If the write
            // throws, the value stays unwritten.
            OnSettingValueChanged(this, setting);
        }
    }
}
