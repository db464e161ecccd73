using System;
using System.Collections.Generic;
using System.Linq;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using EVOLVE75_Part.Settings.HidSettings.ProprietaryTelephony;
using EVOLVE75_Part.Settings.PluginSettingFramework;
using SettingsPersister;
using UsbHidDeviceInterface;

namespace EVOLVE75_Part.Settings.AggregateSettings.PreferredSoftphone
{
    /// <summary>
    /// The softphone the headset's call control goes to, chosen among the available softphones and
    /// kept on the PC (its id under one key). Writing it also sets the device's telephony interface:
    /// standard HID telephony for a Lync softphone, GN proprietary telephony for any other.
    /// </summary>
    internal class PreferredSoftphoneSetting : PcSetting, IPreferredSoftphoneSetting
    {
        private const string PreferredSoftphoneKey = "preferredSoftphone";

        private readonly IProprietaryTelephonySetting proprietaryTelephonySetting;
        private readonly int productId;
        private List<SoftphoneInfo> softphones = new List<SoftphoneInfo>();
        private string lastReadOrWrittenValue;

        public PreferredSoftphoneSetting(ISettingsPersister settingsPersister, IProprietaryTelephonySetting proprietaryTelephonySetting, IUsbHidDevice usbHidDevice)
            : base(settingsPersister)
        {
            this.proprietaryTelephonySetting = proprietaryTelephonySetting;
            this.productId = usbHidDevice.ProductId;
            ParameterId = 0x13C1;

            this.DevicePluginSetting = new Setting(Guid.Parse("EB767EF1-7745-4415-BD21-7C15E8FAAAA4"), "Preferred softphone",
                "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.",
                true, false, false, true, new ListSettingValue(new List<string>(), null));
        }

        public override IBaseSettingValue Read()
        {
            proprietaryTelephonySetting.Read();

            Guid storedId;
            Guid.TryParse(this.SettingsPersister.GetValue<string>(new List<string> { PreferredSoftphoneKey }, string.Empty), out storedId);
            lastReadOrWrittenValue = (softphones.FirstOrDefault(s => s.Id == storedId) ?? DefaultSoftphone())?.Name;

            SetValue(new ListSettingValue(softphones.Select(s => s.Name).ToList(), lastReadOrWrittenValue));
            HasUnwrittenValue = false;
            return this.DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            HasUnwrittenValue = lastReadOrWrittenValue != ((ListSettingValue)newSettingValue).Value;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var setting = (ListSettingValue)this.DevicePluginSetting.Value;
            var softphone = softphones.FirstOrDefault(s => s.Name == setting.Value);

            this.SettingsPersister.SetValue(new List<string> { PreferredSoftphoneKey }, (softphone?.Id ?? Guid.Empty).ToString());
            this.SettingsPersister.Save();

            proprietaryTelephonySetting.SetValue(new BoolSettingValue(softphone != null && !softphone.IsLyncSoftphone));
            proprietaryTelephonySetting.Write();

            lastReadOrWrittenValue = setting.Value;
            HasUnwrittenValue = false;
            OnSettingValueChanged(this, setting);
        }

        public void SetAvailableSoftphones(List<SoftphoneInfo> spList)
        {
            softphones = new List<SoftphoneInfo>(spList ?? new List<SoftphoneInfo>());

            // The current choice stays when the new list still has it.
            var current = ((ListSettingValue)this.DevicePluginSetting.Value).Value;
            var chosen = softphones.Any(s => s.Name == current) ? current : DefaultSoftphone()?.Name;
            base.SetValue(new ListSettingValue(softphones.Select(s => s.Name).ToList(), chosen));
        }

        public Guid ConvertNameToGuid(string preferredSoftphoneName)
        {
            return softphones.FirstOrDefault(s => s.Name == preferredSoftphoneName)?.Id ?? Guid.Empty;
        }

        /// <summary>
        /// With nothing chosen yet: the Lync softphone on the Lync-certified headset (0x2466, as the LINK 370 pair 0x245D/0x245E), else
        /// an SDK softphone, else the first one that is not Lync, else the first.
        /// </summary>
        private SoftphoneInfo DefaultSoftphone()
        {
            return (productId == 0x2466 ? softphones.FirstOrDefault(s => s.IsLyncSoftphone) : null)
                ?? softphones.FirstOrDefault(s => s.IsSdkSoftphone)
                ?? softphones.FirstOrDefault(s => !s.IsLyncSoftphone)
                ?? softphones.FirstOrDefault();
        }
    }
}
