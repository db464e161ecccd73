/*
 * Exposes the headset's Bluetooth name as a text setting backed by GnpConfigBluetoothName, passing
 * the length bounds into every TextSettingValue it builds. Read loads the name and marks the
 * setting clean. SetValue flags an unwritten change when the text differs from the last one read
 * or written. Write sends the text and raises the change event.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.BluetoothName
{
    /// <summary>
    /// The name the headset shows to Bluetooth devices (1 to 25 characters), kept on the headset.
    /// </summary>
    internal class BluetoothNameSetting : GnpSetting, IBluetoothNameSetting
    {
        private const int MinLength = 1;
        private const int MaxLength = 25;

        /// <summary>
        /// Null until the first Read, so before then any new text, even an empty one, counts as a
        /// pending change.
        /// </summary>
        private string lastReadOrWrittenValue;

        public BluetoothNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 4007;

            this.DevicePluginSetting = new Setting(Guid.Parse("0E4C9B71-2F5A-4D38-A6C1-8B7E3D2F9A64"), "Bluetooth name",
                "Create a Bluetooth device name for the headset.",
                true, false, false, true, new TextSettingValue(string.Empty, MinLength, MaxLength, string.Empty, string.Empty));
        }

        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigBluetoothName.Read(GnProtocol, GnpDestinationAddress);

            SetValue(new TextSettingValue(lastReadOrWrittenValue, MinLength, MaxLength, string.Empty, string.Empty));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // String inequality is ordinal, so a case-only change such as "Evolve" to "EVOLVE"
            // still counts as unwritten.
            HasUnwrittenValue = lastReadOrWrittenValue != ((TextSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (TextSettingValue)this.DevicePluginSetting.Value;

            // The setting's current text is sent as is. The field and the flag change only after
            // this call returns.
            GnpConfigBluetoothName.Write(GnProtocol, GnpDestinationAddress, setting.Value);
            lastReadOrWrittenValue = setting.Value;
            HasUnwrittenValue = false;

            OnSettingValueChanged(this, setting);
        }
    }
}
