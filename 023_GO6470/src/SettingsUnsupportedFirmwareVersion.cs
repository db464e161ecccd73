/*
 * Presents a fixed set of settings for a GO 6470 for which
 * SupportsSettingsForCurrentFirmwareVersion reports false: four read-only product facts and one
 * editable preferred-softphone list. The constructor reads numbered parameters from the IDevice,
 * stores Setting objects keyed by GUID in deviceSettings, and calls UpdateSettingsGroups to wrap
 * them into two SettingsGroup snapshots. The AvailableSoftphones setter rebuilds the softphone
 * list and, when the GUID stored on the device matches none of its entries, picks a default and
 * writes it back. SetSetting records edited IDs in unwrittenSettingIds, and ApplySettings writes
 * the softphone choice to the device and to pluginDevice. Every change to deviceSettings is
 * followed by UpdateSettingsGroups, so that SettingsGroups shows it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using DevicePluginInterface;
using DevicePluginInterface.Features;
using DevicePluginInterface.Settings;

using ObdeRex;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace GO6470
{
	/// <summary>
	/// deviceSettings is the only store of setting values; productInfoGroup and softphoneGroup are
	/// snapshots of it, so callers of SettingsGroups see a change only after UpdateSettingsGroups
	/// has run.
	/// </summary>
	internal class SettingsUnsupportedFirmwareVersion : SettingsBase
	{
		#region Private attributes

        /// <summary>
        /// device is the handle for reading and writing numbered parameters; pluginDevice receives
        /// SoftphoneInFocus and the property-change notifications.
        /// </summary>
        private readonly IDevice device;
        private readonly PluginDevice pluginDevice;

		/// <summary> Private dictionary containing the settings </summary>
        private readonly Dictionary<Guid, Setting> deviceSettings;

		/// <summary> Private list containing the pending changed settings </summary>
        private readonly List<Guid> unwrittenSettingIds;

        /// <summary>
        /// Every path that fills this list puts the standard softphone at index 0, and the code
        /// relies on that: index 0 is the fallback name whenever the stored GUID matches no entry.
        /// </summary>
        private List<SoftphoneInfo> availableSoftphoneInfos;

        // Settings groups
        private SettingsGroup productInfoGroup;
        private SettingsGroup softphoneGroup;

        // Settings group names
        private const string standardSoftphoneName = "Standard softphone";
        private const string noneSoftphoneName = "None (Audio only)";

        private const string productInfoGroupName = "Product Information";

        private const string audioNameName = "Windows audio device name";
		private const string audioNameHelp = "The headset name used in Windows applications. Make sure your softphone is using this headset name.";

        private const string fwVersionName = "Firmware version";
		private const string fwVersionHelp = "The current firmware version in this device.";

        private const string lyncCompliantName = "Optimized for Microsoft Lync";
        private const string lyncCompliantHelp = "Shows if your device is optimized for Microsoft Lync.";

		private const string skuNoName = "Part number";
		private const string skuNoHelp = "Stock keeping unit number.";
		
		private const string softphoneGroupName = "Softphone (PC)";

        private const string preferredSoftphoneSettingName = "Preferred softphone";
		private const string preferredSoftphoneSettingHelp = "The preferred softphone will automatically be used when a call is initiated using the headset. Other softphones and audio applications are still usable with the headset.";


		private Guid standardSoftphoneGuid = new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A");
		/// <summary>
		/// Added as the last entry of the list by the AvailableSoftphones setter; the constructor
		/// does not add it.
		/// </summary>
		private Guid noneSoftphoneGuid = new Guid("0DF82E80-5035-49C8-93C1-6FC74661CAEE");

        // Guids for the SettingsGroups
        private readonly Guid productInfoGroupGuid = new Guid("C5FC97F2-C913-4269-93B1-F05BAD954CB1");
        /// <summary>
        /// These GUIDs key deviceSettings; UpdateSettingsGroups indexes all five, so each needs an
        /// entry before it runs.
        /// </summary>
        private readonly Guid audioNameGuid = new Guid("D5730DB9-DBFB-4F59-A757-DB571533C1AA");
        private readonly Guid fwVersionGuid = new Guid("50C7E6FD-2A18-4681-91BB-9F723E552D59");
        private readonly Guid lyncCompliantGuid = new Guid("C7C11E86-6475-48CA-838F-EDBAEE6AEEE2");
        private readonly Guid skuNoGuid = new Guid("A18AC1E8-61CB-4DBE-A32E-CC6D0701F8D1");

		private readonly Guid softphoneGroupGuid = new Guid("437F1996-2043-4DF9-BB75-0818CE74771A");
        private readonly Guid preferredSoftphoneGuid = new Guid("E2A5651E-31FD-49FD-BDE2-5AA112F75828");

        #endregion



        #region Constructor

		/// <summary> Initializes a new instance of the SettingsUnsupportedFirmwareVersion class. </summary>
		public SettingsUnsupportedFirmwareVersion(IDevice device, PluginDevice pluginDevice)
		    : base()
		{
		    // These defaults stay in place when the parameter reads below throw; with aPF left
		    // empty and a FirmwareVersion of 1.2.3, the firmware text becomes "1.2.3 ()".
		    string sku = "N/A";
		    string aPF = string.Empty;
		    string FirmwareVer = "N/A";

		    this.device = device;
		    this.pluginDevice = pluginDevice;

			deviceSettings = new Dictionary<Guid, Setting>();
			unwrittenSettingIds = new List<Guid>();
            // Until AvailableSoftphones is set, this list holds only the standard softphone, so ss
            // has one entry and ss[0] at the end of the constructor exists.
            availableSoftphoneInfos = new List<SoftphoneInfo>
                           {
                               new SoftphoneInfo
                                   {
                                       Id = standardSoftphoneGuid,
                                       Name = standardSoftphoneName
                                   }
                           };

			// The three reads share one try block, so if the first read throws, the later ones are
			// skipped and keep their defaults.
			try
			{
			    FirmwareVer = device.GetStringParameter(4);
				sku = device.GetStringParameter(5050);
			    aPF = DeviceApi.Utilities.GetValueAndServicePackString(device.GetByteArrayParameter(3500));

			}
			catch (Exception ex)
			{
				Logger.Write("GO 6470: SettingsUnsupportedFirmwareVersion constructor exception: " + ex);
			}
			// Add audio name setting
			deviceSettings[audioNameGuid] = new Setting(audioNameGuid, audioNameName, audioNameHelp, true, false, false, false, new StaticTextSettingValue(FirmwareVer));
			
			// Add firmware version setting
            deviceSettings[fwVersionGuid] = new Setting(fwVersionGuid, fwVersionName, fwVersionHelp, true, false, false, false, new StaticTextSettingValue(string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), aPF)));

            // Yes or No comes from comparing ProductId with GO6470_MS_PID; ProductId and
            // FirmwareVersion are read outside the try block, so nothing they throw is caught
            // here.
            deviceSettings[lyncCompliantGuid] = new Setting(lyncCompliantGuid, lyncCompliantName, lyncCompliantHelp, true, false, false, false, new StaticTextSettingValue(device.ProductId == GO6470_MS_PID ? "Yes" : "No"));

			// Add SKU setting
            deviceSettings[skuNoGuid] = new Setting(skuNoGuid, skuNoName, skuNoHelp, true, false, false, false, new StaticTextSettingValue(sku));

            // Add preferred softphone setting
            var ss = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
            // Only this setting passes true as the seventh argument, which SetSetting shows to be
            // IncludeInConfigurationFile; ss is copied into a new list for the value.
            deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true, new ListSettingValue(new List<string>(ss), ss[0]));

            // Must come after all five entries exist, because UpdateSettingsGroups indexes each of
            // them.
            UpdateSettingsGroups();

		}
		#endregion


		#region Public methods

        /// <summary>
        /// Fixed at false for every instance, while HasSettings is fixed at true.
        /// </summary>
        public override bool SupportsSettingsForCurrentFirmwareVersion
        {
            get
            {
                return false;
            }
        }

        public override bool HasSettings
        {
            get { return true; }
        }

        public override ReadOnlyCollection<SettingsGroup> SettingsGroups
        {
            get
            {
                // The softphone group comes before product info; a new collection is built on each
                // call, but it holds the snapshots from the last UpdateSettingsGroups.
                return new ReadOnlyCollection<SettingsGroup>(new List<SettingsGroup> { softphoneGroup, productInfoGroup } );
            }
        }

        /// <summary> Updates all the settings with the current status of the device </summary>
		public override void UpdateSettingsFromDevice()
        {
			Logger.Write("GO 6470: UpdateSettingsFromDevice");
            // Pending edits are dropped here: a value passed to SetSetting but not applied is
            // replaced by the value rebuilt from the device.
            unwrittenSettingIds.Clear();

			try
			{

			    string currentSoftphoneGuidSettingValue = device.GetStringParameter(10005);
				// If parsing fails, spGuid stays Guid.Empty. For a stored "abc", the
				// FormatException is logged, no entry matches, the display falls back to index 0
				// ("Standard softphone"), and SoftphoneInFocus becomes Guid.Empty.
				Guid spGuid = Guid.Empty;
				try {
					spGuid = new Guid(currentSoftphoneGuidSettingValue);
				} catch (Exception ex) {
					Logger.Write("GO 6470: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
				}

                var availableSoftphonesSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                var softphoneSettingsInfo = availableSoftphoneInfos.FirstOrDefault(softphoneInfo => spGuid == softphoneInfo.Id);
                var currentSoftphoneValue = softphoneSettingsInfo != null ? softphoneSettingsInfo.Name : availableSoftphoneInfos[0].Name;

                // Setting value for "Preferred softphone"
                deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true,
                                                          new ListSettingValue(availableSoftphonesSettingValues, currentSoftphoneValue));
			    // The event is raised only when the focused softphone actually changes.
			    if (pluginDevice.SoftphoneInFocus != spGuid)
			    {
			        pluginDevice.SoftphoneInFocus = spGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");
			    }
			    UpdateSettingsGroups();

				// Raised after the groups are rebuilt, so listeners that read SettingsGroups get
				// the new values.
				pluginDevice.NotifyPropertyChanged("Settings");

				Logger.Write("GO 6470: UpdateSettingsFromDevice done");
			}
			catch (Exception ex)
			{
				Logger.Write(string.Format("GO 6470: UpdateSettingsFromDevice exception: {0}", ex));
				// Unlike the constructor and the AvailableSoftphones setter, this method rethrows
				// after logging, so callers see the failure.
				throw;
			}
		}

		public override List<SoftphoneInfo> AvailableSoftphones
		{
			set
			{
                // The list is rebuilt as the standard softphone, then the supplied entries in
                // order, then None; for a value of [A, Lync] it becomes [Standard, A, Lync, None].
                // A null value throws in the loop, outside the try block, after the list was
                // cleared.
                availableSoftphoneInfos.Clear();

                availableSoftphoneInfos.Add(new SoftphoneInfo
                                       {
                                           Id = standardSoftphoneGuid,
                                           Name = standardSoftphoneName
                                       });
				var availableSoftphones = value;
				foreach (var softphoneInfo in availableSoftphones)
				{
					availableSoftphoneInfos.Add(softphoneInfo);
				}
				availableSoftphoneInfos.Add(new SoftphoneInfo
											  {
												  Id = noneSoftphoneGuid,
												  Name = noneSoftphoneName
											  });

                try
                {
                    string currentSoftphoneGuidSettingValue = device.GetStringParameter(10005);
                    // new Guid() equals Guid.Empty, so an unparsable string leaves the empty GUID,
                    // which normally matches nothing and leads to choosing a default.
                    Guid currentSoftphoneGuid = new Guid();
                    try {
                        currentSoftphoneGuid = new Guid(currentSoftphoneGuidSettingValue);
                    } catch (Exception ex) {
                        Logger.Write("GO 6470: Invalid TARGET_SOFTPHONE_GUID value - exception: " + ex);
                    }

                    // A default is chosen and written to the device only when the stored GUID is
                    // absent from the rebuilt list; an existing valid choice is left untouched.
                    bool softphoneWithDeviceGuidExists = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Id == currentSoftphoneGuid).Any();

                    if (!softphoneWithDeviceGuidExists)
                    {
						var lyncSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsLyncSoftphone).FirstOrDefault();

						// For this product ID the Lync softphone wins if present, otherwise the
						// standard one.
						if (device.ProductId == GO6470_MS_PID)
						{
							// Force usage of Lync Optimized for the Lync device
							if (lyncSoftphone != null)
							{
								currentSoftphoneGuid = lyncSoftphone.Id;
							}
							else 
							{
							    currentSoftphoneGuid = standardSoftphoneGuid;
							}
						}
						else
						{
							// First try to find SDK Softphone
							var sdkSoftphone = availableSoftphoneInfos.Where(softphone => softphone.IsSdkSoftphone).FirstOrDefault();
							// For other devices the order of preference is: the first SDK
							// softphone, then Lync if it is the only supplied softphone, then the
							// first supplied non-Lync entry, then Lync, then standard. For value
							// [Lync, B] with no SDK softphone, the count is 2, the loop skips Lync
							// and picks B; [Lync] picks Lync; an empty value picks standard.
							if (sdkSoftphone != null)
							{
								currentSoftphoneGuid = sdkSoftphone.Id;
							}
								// If not, try configuring on Lync
							else if (lyncSoftphone != null && value.Count == 1)
							{
								currentSoftphoneGuid = lyncSoftphone.Id;
							}
							else if (value.Count > 0)
							{
								// Or set to first installed softphone
								currentSoftphoneGuid = Guid.Empty;
								foreach (var softphoneInfo in value)
								{
									if (!softphoneInfo.IsLyncSoftphone)
									{
										currentSoftphoneGuid = softphoneInfo.Id;
										break;
									}
								}

								// Or to standard if no others was found
								if (currentSoftphoneGuid.Equals(Guid.Empty))
								{
									if (lyncSoftphone != null)
									{
										currentSoftphoneGuid = lyncSoftphone.Id;
									}
									else
									{
										currentSoftphoneGuid = standardSoftphoneGuid;
									}
								}
							}
							else
							{
								currentSoftphoneGuid = standardSoftphoneGuid;
							}
						}
						// The default is written to the device here, but
						// pluginDevice.SoftphoneInFocus is not changed on this path.
						device.SetParameter(10005, currentSoftphoneGuid.ToString());
                    }

                    var availableSoftphonesSettingValues = availableSoftphoneInfos.Select(preferredSoftphoneSettingGuidValue => preferredSoftphoneSettingGuidValue.Name).ToList();
                    var softphoneSettingsInfo = availableSoftphoneInfos.FirstOrDefault(softphoneInfo => currentSoftphoneGuid.Equals(softphoneInfo.Id));
                    // If no entry has currentSoftphoneGuid, the shown choice falls back to index
                    // 0, the standard softphone.
                    var currentSoftphoneValue = softphoneSettingsInfo != null ? softphoneSettingsInfo.Name : availableSoftphoneInfos[0].Name;

                    // Setting value for "Preferred softphone"
                    deviceSettings[preferredSoftphoneGuid] = new Setting(preferredSoftphoneGuid, preferredSoftphoneSettingName, preferredSoftphoneSettingHelp, true, false, false, true,
                                                              new ListSettingValue(availableSoftphonesSettingValues, currentSoftphoneValue));
                    UpdateSettingsGroups();
                }
                catch (Exception ex)
                {
                    // Failures are logged and not rethrown, so the setter returns with the list
                    // rebuilt while the preferred-softphone setting may still hold its earlier
                    // value.
                    Logger.Write("GO 6470: Exception during initialization of preferred softphone: " + ex);
                }

			}
		}

        #region Apply

        /// <summary> Indicates if there are unsaved changes </summary>
		public override bool HasUnsavedChanges()
		{
			// Any ID recorded by SetSetting counts, including product-information IDs, which
			// ApplySettings never removes; only UpdateSettingsFromDevice clears them.
			return (unwrittenSettingIds.Count > 0);
		}

		/// <summary> Applies the changes settings </summary>
		public override void ApplySettings()
		{
			Logger.Write(string.Format("GO 6470: ApplySettings - {0} changed settings", unwrittenSettingIds.Count));

			if (!HasUnsavedChanges())
			{
				return;
			}

			// Update device if anything changed
			try
			{
                // Only the preferred-softphone edit is written; any other recorded IDs stay in
                // unwrittenSettingIds.
                if (unwrittenSettingIds.Contains(preferredSoftphoneGuid))
                {
                    var setting = deviceSettings[preferredSoftphoneGuid].Value as ListSettingValue;
                    // The stored choice is a display name, so it is matched back to a GUID by
                    // name. If two softphones share a name, the first in the list wins. If no name
                    // matches, the standard softphone is taken.
                    SoftphoneInfo selectedInfo = availableSoftphoneInfos.Where(softphoneInfo => softphoneInfo.Name == setting.Value)
                                                                    .FirstOrDefault();
                    Guid softphoneInfoGuid = selectedInfo != null ? selectedInfo.Id : standardSoftphoneGuid;

                    // The device is written first; if SetParameter throws, the focus is not
                    // changed and the ID stays pending, so a later ApplySettings tries again.
                    device.SetParameter(10005, softphoneInfoGuid.ToString());
                    pluginDevice.SoftphoneInFocus = softphoneInfoGuid;
                    pluginDevice.NotifyPropertyChanged("SoftphoneInFocus");

                    // Removed only after the device write and the notification have both
                    // succeeded.
                    unwrittenSettingIds.Remove(preferredSoftphoneGuid);
                }

			} catch (Exception ex)
			{
				Logger.Write(string.Format("GO 6470: ApplySettings exception: {0}", ex));
				throw;
			}
		}
		#endregion

		/// <summary> Sets a new settings value </summary>
		/// <param name="id">The ID of the setting that has been updated</param>
		/// <param name="newValue">The new value</param>
		public override void SetSetting(Guid id, IBaseSettingValue newValue)
		{
			Logger.Write(string.Format("GO 6470: Change setting {0}", id));

			// Unknown IDs are logged and ignored, so they never count as unsaved changes.
			if (!deviceSettings.ContainsKey(id))
			{
				Logger.Write(string.Format("GO 6470: Setting '{0}' does not exist in the plugin", id));
				return;
			}

			// The check keeps each ID once, so the count logged by ApplySettings is the number of
			// distinct settings changed.
			if (!unwrittenSettingIds.Contains(id))
				unwrittenSettingIds.Add(id);

			Setting setting = deviceSettings[id];
			// Setting is replaced rather than changed in place: every property is copied and only
			// the value is new.
			deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, 
                setting.IncludeInConfigurationFile, newValue);

			UpdateSettingsGroups();
		}

		#endregion


		#region Private methods 

        private void UpdateSettingsGroups()
        {
            // Indexes all five keys, so a missing entry throws KeyNotFoundException; both groups
            // are rebuilt from whatever deviceSettings holds now.
            softphoneGroup = new SettingsGroup(softphoneGroupGuid, softphoneGroupName, null, true, new List<Setting> { deviceSettings[preferredSoftphoneGuid] });
            productInfoGroup = new SettingsGroup(productInfoGroupGuid, productInfoGroupName, null, false, new List<Setting> { deviceSettings[audioNameGuid], 
                                                                                                                               deviceSettings[fwVersionGuid],
                                                                                                                               deviceSettings[lyncCompliantGuid],
                                                                                                                               deviceSettings[skuNoGuid] });
		}

		#endregion
	}
}
