/*
 * Shows, read-only, the name of a paired mobile phone that GnpIdentPairedMobilePhoneName reports
 * for slot DeviceIndex, which starts at 0. Callers can change DeviceIndex before Read to look at
 * another slot. Each Read queries the device afresh; no other member is overridden.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone
{
    /// <summary>
    /// Read-only; the name of the mobile phone paired at DeviceIndex, "None" without one.
    /// </summary>
    internal class PairedMobilePhoneSetting : GnpSetting, IPairedMobilePhoneSetting
    {
        public PairedMobilePhoneSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;
            DeviceIndex = 0;

            this.DevicePluginSetting = new Setting(Guid.Parse("B0CBF537-F1F5-4772-AC0D-D6730B3433B5"), "Connected mobile phone",
                "Shows the name of the connected mobile phone, if available.",
                true, false, false, false, new StaticTextSettingValue("None"));
        }

        public int DeviceIndex { get; set; }

        public override IBaseSettingValue Read()
        {
            // The int index is cast to byte, so in the default unchecked context 256 would become
            // 0.
            var name = GnpIdentPairedMobilePhoneName.Read(GnProtocol, GnpDestinationAddress, (byte)DeviceIndex);
            // A null or empty name is shown as "None", the same text the setting starts with.
            SetValue(new StaticTextSettingValue(string.IsNullOrEmpty(name) ? "None" : name));

            return this.DevicePluginSetting.Value;
        }
    }
}
