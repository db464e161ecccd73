/*
 * Shows the device's part number as read-only text read through GnpConfigSkuId. DEFAULT_VALUE is
 * both the text shown before the first Read and the fallback when the device returns nothing, so
 * the display never goes blank. Only Read is overridden, and HasUnwrittenValue is not touched
 * here.
 */
using GnProtocol;
using EVOLVE75_Part.GnProtocolCommands;
using DevicePluginInterface.Settings;
using System;
using EVOLVE75_Part.Settings.PluginSettingFramework;

namespace EVOLVE75_Part.Settings.GnpSettings.SkuId
{
    class SkuIdSetting : GnpSetting, ISkuIdSetting
    {
        #region Public methods

        /// <summary>
        /// Shown before any Read and whenever GnpConfigSkuId returns null or an empty string.
        /// </summary>
        private const string DEFAULT_VALUE = "N/A";

        /// <summary>
        /// Initializes a new instance of the <see cref="SkuIdSetting"/> class.
        /// </summary>
        /// <param name="gnProtocol">GN protocol.</param>
        /// <param name="gnpDestinationAddress">GNP destination address.</param>
        public SkuIdSetting(IGnProtocol gnProtocol, byte gnpDestinationAddress)
            : base(gnProtocol, gnpDestinationAddress)
        {
            IsReadOnly = true;

            DevicePluginSetting = new Setting(
                new Guid("4B207E46-6B0F-4B83-9920-1D7C20011F19"),
                "Part number",
                "Stock keeping unit number.",
                true,
                false,
                false,
                false,
                new StaticTextSettingValue(DEFAULT_VALUE));
        }

        /// <summary>
        /// Reads the SKU ID.
        /// </summary>
        /// <returns>The device plugin setting.</returns>
        public override IBaseSettingValue Read()
        {
            string value = GnpConfigSkuId.Read(GnProtocol, GnpDestinationAddress);
            // Example: a reply of "" shows "N/A"; any non-empty reply is shown unchanged.
            SetValue(new StaticTextSettingValue(string.IsNullOrEmpty(value) ? DEFAULT_VALUE : value));
            return DevicePluginSetting.Value;
        }

        #endregion
    }
}
