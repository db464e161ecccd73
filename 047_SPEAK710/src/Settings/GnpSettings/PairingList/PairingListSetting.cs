using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using DevicePluginInterface.Settings;
using DeviceSettingType.DeleteListSettingValue;
using GnProtocol;
using SPEAK710.Settings.PluginSettingFramework;

namespace SPEAK710.Settings.GnpSettings.PairingList
{
    /// <summary>
    /// The Bluetooth devices paired with the speakerphone, by name (the value's Values). The value's
    /// Value names the device to delete: written, its pairing record is deleted and the list read again.
    /// </summary>
    class PairingListSetting : GnpSetting, IPairingListSetting
    {
        private readonly IPairingListHelper pairingListHelper;

        public PairingListSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            // Resolved here with this setting's protocol and address: the container does not hand
            // the parameters given for this setting on to its dependencies.
            pairingListHelper = IocContainer.Container.Resolve<IPairingListHelper>(new TypedParameter(typeof(IGnProtocol), gnProtocol), new TypedParameter(typeof(byte), gnpDestinationAddress));

            DevicePluginSetting = new Setting(
                new Guid("2F6B8D41-9C3E-4A75-8E12-6D0A4B9C3F58"),
                "Pairing list",
                "The Bluetooth devices paired with the speakerphone. Delete a device to remove its pairing.",
                true,
                false,
                false,
                false,
                new DeleteListSettingValue(new List<string>(), null));
        }

        public override IBaseSettingValue Read()
        {
            pairingListHelper.ReadPairingList();
            SetValue(new DeleteListSettingValue(pairingListHelper.PairingList.Select(d => d.BluetoothName).ToList(), null));

            return DevicePluginSetting.Value;
        }

        public override void SetValue(IBaseSettingValue newSettingValue)
        {
            // Only a value naming a device to delete is left to write.
            HasUnwrittenValue = ((DeleteListSettingValue)newSettingValue).Value != null;
            base.SetValue(newSettingValue);
        }

        public override void Write()
        {
            var deleted = ((DeleteListSettingValue)DevicePluginSetting.Value).Value;
            foreach (var device in pairingListHelper.PairingList.Where(d => d.BluetoothName == deleted))
            {
                pairingListHelper.DeletePairingListRecord(device.BluetoothAddress);
            }

            OnSettingValueChanged(this, Read());
        }
    }
}
