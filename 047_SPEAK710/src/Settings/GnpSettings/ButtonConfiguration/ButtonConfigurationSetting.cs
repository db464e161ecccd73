/*
 * Shows the Smart button choice as a list setting, with the device storing a byte index into
 * Choices. Read maps that index to a name, and Write maps the chosen name back with IndexOf. The
 * last value read or written lets SetValue flag changes.
 */
using System;
using System.Collections.Generic;
using DevicePluginInterface.Settings;
using GnProtocol;
using SPEAK710.GnProtocolCommands;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.ButtonConfiguration
{
    /// <summary>
    /// What the Smart button does; the device keeps the index of the choice. The second choice,
    /// speed dial, enables the speed dial number. Parameter 3650 locks while a device password is set.
    /// </summary>
    class ButtonConfigurationSetting : GnpSetting, IButtonConfigurationSetting
    {
        /// <summary>
        /// A choice's position is the byte kept on the device, so reordering changes what stored
        /// values mean. The same list object is handed to every ListSettingValue built here.
        /// </summary>
        private static readonly List<string> Choices = new List<string> { "Voice assistant", "Speed dial" };

        private string lastReadOrWrittenValue;

        public ButtonConfigurationSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 3650;

            DevicePluginSetting = new Setting(
                new Guid("C7A2E915-4F3B-4D8E-B06A-2E9D5C1F7B34"),
                "Smart button",
                "Choose what the Smart button does.",
                true,
                false,
                false,
                true,
                new ListSettingValue(Choices, Choices[0]));
        }

        public override IBaseSettingValue Read()
        {
            byte index = GnpConfigButtonConfiguration.Read(GnProtocol, GnpDestinationAddress);
            // An index past the list falls back to the first choice: 1 gives "Speed dial", and 5
            // gives "Voice assistant".
            lastReadOrWrittenValue = Choices[index < Choices.Count ? index : 0];
            SetValue(new ListSettingValue(Choices, lastReadOrWrittenValue));
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            string newValue = ((ListSettingValue)DevicePluginSetting.Value).Value;
            // Example: "Speed dial" is written as byte 1.
            GnpConfigButtonConfiguration.Write(GnProtocol, GnpDestinationAddress, (byte)Choices.IndexOf(newValue));
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            // Raised only after the device write has returned.
            OnSettingValueChanged(this, DevicePluginSetting.Value);
        }
    }
}
