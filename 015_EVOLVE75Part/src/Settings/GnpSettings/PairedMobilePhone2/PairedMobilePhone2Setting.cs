/*
 * Shows, read-only, the name of the phone GnpIdentPairedMobilePhoneName reports at DeviceIndex,
 * which starts at 1 here so that it sits beside the slot-0 setting. Read asks the device every
 * time and falls back to "None"; DeviceIndex can be reassigned before a Read.
 */
using System;
using DevicePluginInterface.Settings;
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.PairedMobilePhone2
{
    /// <summary>
    /// Read-only; the name of the mobile phone paired at DeviceIndex, "None" without one.
    /// </summary>
    internal class PairedMobilePhone2Setting : GnpSetting, IPairedMobilePhone2Setting
    {
        public PairedMobilePhone2Setting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;
            // Slot 1 by default; this differs from the first paired-phone setting, which uses slot
            // 0.
            DeviceIndex = 1;

            this.DevicePluginSetting = new Setting(Guid.Parse("52D663AD-F82B-4C3A-BF3D-69C4A4E2F613"), "Connected mobile phone 2",
                "Shows the name of the connected mobile phone, if available.",
                true, false, false, false, new StaticTextSettingValue("None"));
        }

        public int DeviceIndex { get; set; }

        public override IBaseSettingValue Read()
        {
            // The byte cast keeps only the low 8 bits of DeviceIndex, e.g. 257 becomes 1.
            var name = GnpIdentPairedMobilePhoneName.Read(GnProtocol, GnpDestinationAddress, (byte)DeviceIndex);
            // Example: a reply of "" or null displays "None"; any other name is shown as is.
            SetValue(new StaticTextSettingValue(string.IsNullOrEmpty(name) ? "None" : name));

            return this.DevicePluginSetting.Value;
        }
    }
}
