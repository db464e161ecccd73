/*
 * Settings page for a live device, built entirely from its USB HID identifier in the constructor.
 * It produces one read-only "Product Information" group of three static-text settings, exposed
 * through the SettingsGroups override. Every other operation keeps the do-nothing behaviour
 * inherited from SettingsBase.
 */
namespace BasicSupport
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using DevicePluginInterface;
    using DevicePluginInterface.Settings;

    /// <summary>
    /// Settings of a live device, built from its USB identifier alone: the plug-in does no device
    /// I/O, so the page shows what the identifier tells (name, firmware version, serial number) and
    /// has nothing to set.
    /// </summary>
    internal class SettingsGeneric : SettingsBase
    {
        /// <summary>
        /// Shown in place of any value the identifier lacks.
        /// </summary>
        private const string NotAvailable = "N/A";

        private readonly Guid productInfoGroupGuid = new Guid("5E0B1C3A-7D2F-4A61-9C8E-1B3D5F7A9C20");
        private readonly Guid productNameGuid = new Guid("5E0B1C3A-7D2F-4A61-9C8E-1B3D5F7A9C21");
        private readonly Guid fwVersionGuid = new Guid("5E0B1C3A-7D2F-4A61-9C8E-1B3D5F7A9C22");
        private readonly Guid serialNumberGuid = new Guid("5E0B1C3A-7D2F-4A61-9C8E-1B3D5F7A9C23");

        private readonly ReadOnlyCollection<SettingsGroup> settingsGroups;

        /// <summary>
        /// The constructor dereferences id at once, so a null identifier throws here.
        /// </summary>
        public SettingsGeneric(UsbHidDeviceIdentifier id)
        {
            // The fallbacks differ per field. The product name falls back only when null, so an
            // empty name shows empty. The firmware version falls back when null. The serial number
            // falls back when null or empty.
            var settings = new List<Setting>
            {
                new Setting(productNameGuid, "Product name", "The name the device reports.", true, false, false, false, new StaticTextSettingValue(id.ProductName ?? NotAvailable)),
                new Setting(fwVersionGuid, "Firmware version", "The current firmware version in this device.", true, false, false, false, new StaticTextSettingValue(id.FirmwareVersion != null ? id.FirmwareVersion.ToString() : NotAvailable)),
                new Setting(serialNumberGuid, "Serial number", "The serial number of this device.", true, false, false, false, new StaticTextSettingValue(string.IsNullOrEmpty(id.SerialNumber) ? NotAvailable : id.SerialNumber))
            };
            // The list is wrapped read-only, so callers cannot add or remove groups. The same
            // instance is returned on every read.
            this.settingsGroups = new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { new SettingsGroup(productInfoGroupGuid, "Product Information", null, false, settings) });
        }

        /// <summary>
        /// Both flags are forced true because the group above always has content.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get { return true; }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get { return this.settingsGroups; }
        }
    }
}
