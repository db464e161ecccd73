/*
 * Holds the speed-dial string, read and written through GnpConfigSpeedNumber, as a text setting of
 * 0 to 20 characters drawn from 0–9, *, # and +. lastReadOrWrittenValue keeps the device string,
 * so SetValue can flag HasUnwrittenValue by exact comparison. Read refreshes that string and
 * clears the flag. Write sends the current text, refreshes the string and raises
 * SettingValueChanged.
 */
using GnProtocol;
using SPEAK710.GnProtocolCommands;
using DevicePluginInterface.Settings;
using System;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.SpeedDialNumber
{
    class SpeedDialNumberSetting : GnpSetting, ISpeedDialNumberSetting
    {
        #region Private members
        private const int MIN_LENGTH = 0;
        private const int MAX_LENGTH = 20;
        /// <summary>
        /// The * quantifier allows the empty string, which is consistent with MIN_LENGTH 0, so an
        /// empty number matches the pattern.
        /// </summary>
        private const string REG_EX = @"^[0-9*#+]*$";
        private const string ERROR_MESSAGE = "Valid characters are 0..9, #, *, +";

        /// <summary>
        /// Null until the first Read. Before that, any SetValue, even with the placeholder None,
        /// marks the setting as unwritten.
        /// </summary>
        private string lastReadOrWrittenValue;

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="SpeedDialNumberSetting"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        public SpeedDialNumberSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 5083;

            // The initial text None is only a placeholder until Read; every value created in this
            // class carries the same length and pattern limits.
            DevicePluginSetting = new Setting(
                new Guid("92D90925-9395-4CBC-B26B-3A49E27486A9"),
                "Speed dial number",
                "Enter the speed dial number to use with the Smart button (valid characters are 0..9, #, *, +).",
                true,
                false,
                false,
                true,
                new TextSettingValue("None", MIN_LENGTH, MAX_LENGTH, REG_EX, ERROR_MESSAGE));
        }

        /// <summary>
        /// Reads the Speed Dial Number.
        /// </summary>
        /// <returns>The device plugin setting.</returns>
        public override IBaseSettingValue Read()
        {
            lastReadOrWrittenValue = GnpConfigSpeedNumber.Read(GnProtocol, GnpDestinationAddress);
            SetValue(new TextSettingValue(lastReadOrWrittenValue, MIN_LENGTH, MAX_LENGTH, REG_EX, ERROR_MESSAGE));
            HasUnwrittenValue = false;

            return DevicePluginSetting.Value;
        }

        /// <summary>
        /// Sets the value.
        /// </summary>
        /// <param name="newSettingValue">The new setting value.</param>
        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Throws InvalidCastException for anything other than a TextSettingValue. String ==
            // compares ordinally and is case-sensitive, so 123 and 123 followed by a space differ.
            HasUnwrittenValue = (lastReadOrWrittenValue == ((TextSettingValue)newSettingValue).Value) ? false : true;
            base.SetValue(newSettingValue);
        }

        /// <summary>
        /// Writes the Speed Dial Number.
        /// </summary>
        public override void Write()
        {
            string newValue = ((TextSettingValue)DevicePluginSetting.Value).Value;
            GnpConfigSpeedNumber.Write(GnProtocol, GnpDestinationAddress, newValue);
            // Updated only after the device write returns, so a failed write leaves
            // HasUnwrittenValue true.
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, DevicePluginSetting.Value);
        }

        #endregion
    }
}
