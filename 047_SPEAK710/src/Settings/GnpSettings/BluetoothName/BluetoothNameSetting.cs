/*
 * Keeps the speakerphone's Bluetooth name as a text setting: Read fetches it with
 * GnpConfigBluetoothName, and Write sends the edited text back. The last value read or written is
 * remembered, so SetValue can flag whether the current text differs from what the device holds.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.BluetoothName
{
    /// <summary>
    /// The name the speakerphone shows to Bluetooth devices; the plug-in's custom name follows it.
    /// </summary>
    class BluetoothNameSetting : GnpSetting, IBluetoothNameSetting
    {
        /// <summary>
        /// Length bounds of 1 to 30, given to every TextSettingValue this class builds.
        /// </summary>
        private const int MIN_LENGTH = 1;
        private const int MAX_LENGTH = 30;

        private string lastReadOrWrittenValue;

        public BluetoothNameSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 4007; // the Bluetooth name's parameter id, as in LINK 370

            DevicePluginSetting = new Setting(
                new Guid("5E0F7A3C-2B8D-4C61-9A4E-7D1B3F6C8E21"),
                "Bluetooth name",
                "The name other Bluetooth devices see when they search for the speakerphone.",
                true,
                false,
                false,
                true,
                new TextSettingValue(string.Empty, MIN_LENGTH, MAX_LENGTH, null, null));
        }

        public override IBaseSettingValue Read()
        {
            // Recorded before SetValue, so the comparison there finds no change.
            lastReadOrWrittenValue = GnpConfigBluetoothName.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new TextSettingValue(lastReadOrWrittenValue, MIN_LENGTH, MAX_LENGTH, null, null));
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Example: after reading "Office", setting "Office" leaves nothing unwritten, while
            // "Desk" flags an unwritten value.
            HasUnwrittenValue = lastReadOrWrittenValue != ((TextSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            string newValue = ((TextSettingValue)DevicePluginSetting.Value).Value;
            // If the device write throws, the remembered value, the flag and the event all stay as
            // they were.
            GnpConfigBluetoothName.Write(GnProtocol, GnpDestinationAddress, newValue);
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, DevicePluginSetting.Value);
        }
    }
}
