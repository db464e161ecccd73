/*
 * Turns spoken status messages on or off, stored on the headset by GnpConfigHsVoicePrompts as a
 * bool. The constructor sets ParameterId to 4009 and starts the display at false. Read stores the
 * device state as the baseline before showing it, and SetValue keeps HasUnwrittenValue true only
 * while the shown value and the baseline differ. Write sends the shown value, then makes it the
 * baseline, clears the flag and raises the change event, in that order.
 */
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using DevicePluginInterface.Settings;
using System;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.VoiceGuidance
{
    class VoiceGuidanceSetting : GnpSetting, IVoiceGuidanceSetting
    {
        #region Private members

        /// <summary>
        /// Value last exchanged with the headset; every new value in SetValue is compared against
        /// it.
        /// </summary>
        private bool lastReadOrWrittenValue;

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="VoiceGuidanceSetting"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        public VoiceGuidanceSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            ParameterId = 4009;

            DevicePluginSetting = new Setting(
                new Guid("EE99CC80-820A-48CA-8BE6-5C07B5A60FFF"),
                "Voice guidance",
                "Turn voice guidance on to hear spoken messages about the status of your headset.",
                true,
                false,
                false,
                true,
                new BoolSettingValue(false));
        }

        /// <summary>
        /// Reads voice guidance.
        /// </summary>
        /// <returns>The device plugin setting.</returns>
        public override IBaseSettingValue Read()
        {
            // The baseline is set first, so the SetValue call just after it compares equal values
            // and does not flag a change.
            lastReadOrWrittenValue = GnpConfigHsVoicePrompts.Read(GnProtocol, GnpDestinationAddress);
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
            // Example: with a baseline of false, passing true sets the flag; passing false
            // afterwards clears it.
            HasUnwrittenValue = (lastReadOrWrittenValue ==  ((BoolSettingValue)newSettingValue).Value) ? false : true;
            base.SetValue(newSettingValue);
        }

        /// <summary>
        /// Writes the voice guidance.
        /// </summary>
        public override void Write()
        {
            BoolSettingValue newSettingValue = (BoolSettingValue)DevicePluginSetting.Value;
            bool newValue = ((BoolSettingValue)newSettingValue).Value;
            GnpConfigHsVoicePrompts.Write(GnProtocol, GnpDestinationAddress, newValue);
            // If the device write throws, none of the following steps run, so the old baseline and
            // pending flag survive.
            lastReadOrWrittenValue = newValue;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, newSettingValue);
        }
        #endregion
    }
}
