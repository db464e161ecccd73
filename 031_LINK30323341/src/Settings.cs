/*
 * Exposes a device's settings to the plugin host as two groups: a read-only product information
 * group and a softphone group with one list setting for the preferred softphone. Every Setting is
 * kept in a dictionary keyed by GUID; a change replaces the Setting object and then
 * UpdateSettingsGroups rebuilds both groups from it. The constructor reads the part number and
 * seeds the softphone list with only the standard softphone. The AvailableSoftphones setter then
 * fills the list and reconciles it with the active softphone stored on the device. SetSetting
 * marks a pending edit, ApplySettings writes it to the device and to pluginDevice, and
 * UpdateSettingsFromDevice reloads it and discards pending edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

using DeviceApi;
using DevicePluginInterface;
using DevicePluginInterface.Settings;

using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace LINK30_32_33_41
{
	class Settings : SettingsBase
	{
		//device parameter ids
		const int activeSoftphoneParameterId = 10005;
		const int partNumberParameterId = 5050;

		//settings group guid values
		readonly Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
		readonly Guid productInfoGroupGuid = new Guid(0x78DC6477, 0x1135, 0x4B6D, 0x88, 0x15, 0x37, 0x33, 0x5D, 0xF2, 0xCC, 0x00);
		readonly Guid audioDeviceNameGuid = new Guid(0x3EEE4514, 0xDBB5, 0x460D, 0xAD, 0xF1, 0x36, 0xBC, 0x93, 0x55, 0x04, 0x6F);
		readonly Guid fwVersionGuid = new Guid(0xB5030D8F, 0x7A64, 0x494F, 0xA5, 0x77, 0x38, 0xC2, 0x8C, 0x0B, 0x18, 0xFA);
		readonly Guid skuNoGuid = new Guid(0x724BF98F, 0x7C65, 0x434F, 0xAD, 0x90, 0xC2, 0x23, 0x29, 0xD5, 0x21, 0xB8);
		readonly Guid softphoneGroupGuid = new Guid(0x7C66F404, 0x948D, 0x4A77, 0x9F, 0xBA, 0x24, 0x68, 0xE2, 0x2B, 0x2C, 0x54);

		// settings guid valules
		readonly Guid preferredSoftphoneGuid = new Guid(0x75EBF253, 0x3B12, 0x4FED, 0xA7, 0x98, 0xFF, 0x70, 0x9E, 0xF1, 0xF1, 0x7E);

		//settings text strings
		const string standardSoftphoneName = "Standard softphone";
		const string productInfoGroupName = "Product Information";
		const string audioDeviceName = "Windows audio device name";
		const string audioDeviceNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";
		const string fwVersionName = "Firmware version";
		const string fwVersionHelp = "The current firmware version in this device.";
		const string skuNoName = "Part number";
		const string skuNoHelp = "Stock keeping unit number.";

		const string softphoneGroupName = "Softphone (PC)";
		const string preferredSoftphoneSettingName = "Preferred softphone";
		const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";

		private readonly IDevice device;
		private readonly PluginDevice pluginDevice;
		/// <summary>
		/// Settings are never modified in place; SetSetting and the reload paths store a new
		/// Setting under the same key, so the groups must be rebuilt afterwards to show it.
		/// </summary>
		private readonly Dictionary<Guid, Setting> deviceSettings;
		/// <summary>
		/// Set by SetSetting and cleared by ApplySettings after a successful write, or by
		/// UpdateSettingsFromDevice.
		/// </summary>
		private bool hasUnsavedChanges;

		/// <summary>
		/// Index 0 is always the standard softphone, and the list setting's names follow this
		/// order, so a name can be mapped back to its Id.
		/// </summary>
		private readonly List<SoftphoneInfo> availableSoftphoneInfos;
		
		/// <summary>
		/// Replaced, not mutated, by UpdateSettingsGroups; SettingsGroups wraps whichever instances
		/// are current at the time of the call.
		/// </summary>
		private SettingsGroup productInfoGroup;
		private SettingsGroup softphoneGroup;

		/// <summary>
		/// Matches ResetSettingsToDefaultValues, which does nothing.
		/// </summary>
		public override bool SupportsResetSettingsToDefaultValues { get { return false; } }

        public override List<int> ProtectedParameterIds { get; set; }
        public override bool SupportsSettingsForCurrentFirmwareVersion { get { return true; } }
		public override bool HasSettings { get { return true; } }

		public override ReadOnlyCollection<SettingsGroup> SettingsGroups
		{
			get
			{
                // A new collection is built on each read, with the softphone group first and
                // product information second.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup>() { softphoneGroup, productInfoGroup });
			}
		}

		public override List<SoftphoneInfo> AvailableSoftphones
		{
			set
			{
				List<SoftphoneInfo> softphoneInfos = value;
				// Clearing and re-adding the standard entry keeps repeated assignments from piling
				// up duplicates, and keeps it at index 0.
				availableSoftphoneInfos.Clear();
				availableSoftphoneInfos.Add(new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName });
				foreach(SoftphoneInfo softphoneInfo in softphoneInfos)
				{
					availableSoftphoneInfos.Add(softphoneInfo);
				}

				// check what type of device we have and set the appropriate preferred softphone
				try
				{
                    // Any exception in this block, including one from the device call, is logged
                    // and swallowed, leaving the previous list setting (for example the
                    // constructor's disabled, standard-only one) in place.
                    string preferredSoftphoneGuidValue = device.GetStringParameter(activeSoftphoneParameterId);
					Guid spGuid = Guid.Empty;
					try
					{
						// A null or non-GUID string throws here and leaves spGuid as Guid.Empty,
						// which matches no entry, so the fallback chain below runs.
						spGuid = new Guid(preferredSoftphoneGuidValue);
					}
					catch(Exception e)
					{
						Logger.Write("LINK30_32_33_41: Invalid TARGET_SOFTPHONE_GUID value - exception: " + e);
					}

                    // A stored GUID that matches any entry, including the standard one, is kept as
                    // is and not written back.
                    bool isPresent = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).Any();
                    if (!isPresent)
                    {
                        // Example for a device that is not Lync compliant with no SDK softphone:
                        // for [LyncA, B] the loop picks B; for [LyncA] alone it picks LyncA; for
                        // an empty list it picks the standard softphone.
                        SoftphoneInfo lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();
                        
                        // A Lync-compliant device takes the first Lync softphone and otherwise the
                        // standard one, without checking SDK softphones.
                        if (device.IsLyncCompliant)
                        {
                            if (lyncSoftphone != null)
                            {
                                spGuid = lyncSoftphone.Id;
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid;
                            }
                        }
                        else
                        {
                            SoftphoneInfo sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
                            
                            if (sdkSoftphone != null)
                            {
                                spGuid = sdkSoftphone.Id;
                            }
                            else if (lyncSoftphone != null && softphoneInfos.Count == 1)
                            {
                                //If there's only one softphone and it is the Lync one, use it
                                spGuid = lyncSoftphone.Id;
                            }
                            else if(softphoneInfos.Count > 0)
                            {
                                //Assign the nonLync as default if there is any
                                spGuid = Guid.Empty;
                                // The first non-Lync softphone in the caller's order wins.
                                foreach (SoftphoneInfo nonLyncSoftphone in softphoneInfos)
                                {
                                    if (!nonLyncSoftphone.IsLyncSoftphone)
                                    {
                                        spGuid = nonLyncSoftphone.Id;
                                        break;
                                    }
                                }

                                //If we haven't find anything, assign Lync if any, if not, standardGuid
                                if (spGuid.Equals(Guid.Empty))
                                {
                                    if (lyncSoftphone != null)
                                    {
                                        spGuid = lyncSoftphone.Id;
                                    }
                                    else
                                    {
                                        spGuid = standardSoftphoneGuid;
                                    }
                                }
                            }
                            else
                            {
                                spGuid = standardSoftphoneGuid; 
                            }
                        }
                        // Writing the fallback back keeps the device parameter and the displayed
                        // choice in agreement.
                        device.SetParameter(activeSoftphoneParameterId, spGuid.ToString());
                    }

					List<string> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
					var softphone = availableSoftphoneInfos.Where(softphoneInfo => spGuid.Equals(softphoneInfo.Id)).FirstOrDefault();
					// The list is never empty here, so index 0, the standard name, is always
					// available as a fallback.
					string preferredSoftphoneSettingValue = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;
					
					// Unlike the constructor's version, this setting is passed true as its enabled
					// flag, now that the real softphone list is known.
					deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false,
						false, true, new ListSettingValue(softphoneNames, preferredSoftphoneSettingValue));
					// Without this rebuild, SettingsGroups would still hold the replaced Setting.
					UpdateSettingsGroups();
				}
				// initialization exception
				catch(Exception e)
				{
					Logger.Write("LINK30_32_33_41: Exception during initialization of preferred softphone: " + e);
				}
			}
		}

		public Settings(IDevice device, PluginDevice pluginDevice)
		{
			string sku = "N/A"; // default to "not available". Faulty value is also converted to "N/A"

			this.device = device;
			this.pluginDevice = pluginDevice;

			deviceSettings = new Dictionary<Guid, Setting>();

			availableSoftphoneInfos = new List<SoftphoneInfo>() { new SoftphoneInfo() { Id = standardSoftphoneGuid, Name = standardSoftphoneName } };

            try
            {
                // An exception or an empty value leaves sku as "N/A".
                string partNumber = device.GetStringParameter(partNumberParameterId);
                if (!string.IsNullOrEmpty(partNumber))
                {
                    sku = partNumber;
                }
            }
            catch (Exception)
            { }
            
			// add our known settings
			// audio name
			if(pluginDevice.HasAudioName)
			{
                // Only added when HasAudioName is true; UpdateSettingsGroups makes the same check
                // before reading this key, so it is never looked up when missing.
                deviceSettings[audioDeviceNameGuid] = new Setting(audioDeviceNameGuid, audioDeviceName, audioDeviceNameHelp, true, false, false, false, new StaticTextSettingValue(pluginDevice.AudioName));
            }

			// firmware version
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0}", device.FirmwareVersion.ToString(3))));

			// part number
			deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false,
				new StaticTextSettingValue(sku));

			// At this point the only name is the standard softphone's.
			List<string> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();

			// Starts disabled with the standard softphone selected; the AvailableSoftphones setter
			// replaces it with an enabled setting.
			deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, false, false,
				false, true, new ListSettingValue(new List<string>(softphoneNames), softphoneNames[0]));   //Default to the standard softphone

			// update the settings groups collection
			UpdateSettingsGroups();
		}

		/// <summary>
		/// Returns without touching the device unless SetSetting ran since the last apply or
		/// reload. On failure it logs and rethrows, and hasUnsavedChanges stays true because it is
		/// cleared only after SetParameter succeeds.
		/// </summary>
		public override void ApplySettings()
		{
			Logger.Write(string.Format("LINK30_32_33_41: ApplySettings"));
            //when nothing changed, there is no point in applying the settings
			if(!hasUnsavedChanges) return;

			try
			{
				//apply preferred softphone
				ListSettingValue value = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                // The selected name is looked up in availableSoftphoneInfos, and the first match
                // wins. If no name matches, the standard softphone is used.
                var selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == value.Value).FirstOrDefault();
                Guid spGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;
                // If SetParameter throws, the pluginDevice cache below is not updated either.
                device.SetParameter(activeSoftphoneParameterId, spGuid.ToString());
                hasUnsavedChanges = false;

				// store in cache (for fast requests) and let the headset know we made this change (reverse message)
				pluginDevice.SoftphoneInFocus = spGuid;
				// Notifies every time, unlike UpdateSettingsFromDevice, which notifies only when
				// the cached GUID changes.
				pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

				Logger.Write(string.Format("LINK30_32_33_41: ApplySettings Done!"));
            }
			catch(Exception e)
			{
				Logger.Write(string.Format("LINK30_32_33_41: ApplySettings exception: {0}", e));
				throw;
			}
		}

		public override bool HasUnsavedChanges()
		{
			return hasUnsavedChanges;
		}

		/// <summary>
		/// All settings here are created with CanInvoke false, so there is nothing to run.
		/// </summary>
		public override void Invoke(Guid id)
		{
			// nothing to invoke
		}

		public override void ResetSettingsToDefaultValues()
		{
		}

		/// <summary>
		/// The id must already be a key; an unknown id makes the dictionary lookup throw. Only the
		/// value is replaced, and every other field is copied from the old Setting.
		/// </summary>
		public override void SetSetting(Guid id, IBaseSettingValue newValue)
		{
			//we need to store this as a change even if it's the same, as we don't know when the settings view is reinitialized
			hasUnsavedChanges = true;
			Setting setting = deviceSettings[id];
			deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke,
				setting.IncludeInConfigurationFile, newValue);
			UpdateSettingsGroups();
		}

		public override void UpdateSettingsFromDevice()
		{
			Logger.Write("LINK30_32_33_41: UpdateSettingsFromDevice");
			// Cleared before the read, so pending edits are dropped even if the reload then
			// throws.
			hasUnsavedChanges = false;

			try
			{
				//No other settings to update (currently)
				string preferredSoftphoneGuidValue = device.GetStringParameter(activeSoftphoneParameterId);
                // As in the AvailableSoftphones setter, a non-GUID value is logged and leaves
                // Guid.Empty, which shows as the standard softphone below.
                Guid spGuid = Guid.Empty;
                try
                {
                    spGuid = new Guid(preferredSoftphoneGuidValue);
                }
                catch (Exception ex)
                {
                    Logger.Write("LINK30_32_33_41: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                }

                List<string> softphoneNames = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                // Unlike the setter, no fallback is chosen or written to the device here; a GUID
                // that matches nothing only shows the standard name, and the raw GUID is still
                // cached below.
                var softphone = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == spGuid).FirstOrDefault();
                
				string preferredSoftphoneSettingValue = softphone != null ? softphone.Name : availableSoftphoneInfos[0].Name;

				// Rebuilt as enabled with the current list and the matched name, discarding any
				// edited value.
				deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false,
						false, true, new ListSettingValue(softphoneNames, preferredSoftphoneSettingValue));

				// store in cache (for fast requests)
				if (pluginDevice.SoftphoneInFocus != spGuid)
				{
					pluginDevice.SoftphoneInFocus = spGuid;
					pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
				}

				Logger.Write(string.Format("LINK30_32_33_41: UpdateSettingsFromDevice done!"));
			}
			catch(Exception e)
			{
				Logger.Write(string.Format("LINK30_32_33_41: UpdateSettingsFromDevice exception: {0}", e));
				throw;
			}

			// Reached only on success, since the catch rethrows; after a failure the groups keep
			// their previous Settings.
			UpdateSettingsGroups();
		}

		/// <summary>
		/// Rebuilds both groups from deviceSettings. It needs the preferred softphone, firmware and
		/// part number keys, and the audio name key only when HasAudioName is true. The product
		/// group lists audio name (if any), firmware version, then part number.
		/// </summary>
		private void UpdateSettingsGroups()
		{
		    softphoneGroup = new SettingsGroup(softphoneGroupGuid,
		                                        softphoneGroupName,
		                                        null,
		                                        true,
		                                        new List<Setting> { deviceSettings[preferredSoftphoneGuid] });
            
		    // add info group
		    if (pluginDevice.HasAudioName)
		    {
		        productInfoGroup = new SettingsGroup(productInfoGroupGuid,
		                                                productInfoGroupName,
		                                                null,
		                                                false,
		                                                new List<Setting>
		                                                    {
		                                                        deviceSettings[audioDeviceNameGuid],
		                                                        deviceSettings[fwVersionGuid],
		                                                        deviceSettings[skuNoGuid]
		                                                    });
		    }
		    else // no audio name
		    {
                productInfoGroup = new SettingsGroup(productInfoGroupGuid,
                                                    productInfoGroupName,
                                                    null,
                                                    false,
                                                    new List<Setting>
                                                        {
                                                            deviceSettings[fwVersionGuid],
                                                            deviceSettings[skuNoGuid]
                                                        });
            }
		}
	}
}
