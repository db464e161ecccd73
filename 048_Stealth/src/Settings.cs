/*
 * Exposes a device's editable and read-only properties as settings groups, kept in a dictionary of
 * Setting objects keyed by fixed Guids. The constructor reads static product texts and seeds the
 * editable settings with disabled placeholder values. UpdateSettingsFromDevice then replaces those
 * placeholders with values read under the plugin device's access lock. SetSetting records edits in
 * a pending-id list, and ApplySettings drains that list by writing each changed value to its
 * device parameter. After every change to the dictionary, UpdateSettingsGroups rebuilds both
 * groups, so SettingsGroups always returns the latest Setting instances.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using DevicePluginInterface.Settings;
using DeviceApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using DeviceApi.DataProvider.Parameter;

namespace Stealth
{
	class Settings : SettingsBase
	{
		const string productInfoGroupName = "Product Information";
		const string fwVersionName = "Firmware version";
		const string fwVersionHelp = "The current firmware version in this device.";
		/// <summary>
		/// Each Guid is both the dictionary key and the Setting.Id, so the Guids must stay
		/// distinct: assigning through the indexer silently overwrites an entry with the same key.
		/// </summary>
		Guid fwVersionGuid = new Guid("2488F738-4B3E-4B8F-A9C2-2625A90D1BF9");
		const string skuNoName = "Part number";
		const string skuNoHelp = "Stock keeping unit number.";
		Guid skuNoGuid = new Guid("6D2E47D2-A1D5-4B5F-BB79-956117A3F3EE");
		const string headsetGroupName = "Headset";
		const string soundSettingName = "Sound profile";
		const string soundSettingHelp = "This setting enables you to adjust the headset sound to suit your personal preferences or needs.";
		Guid soundSettingGuid = new Guid("151308FA-E04E-430A-8118-612ADBE8B631");
		/// <summary>
		/// The order matters because a name's index is the byte read from and written to
		/// P_SOUND_CHARACTER; for example "Car" is index 1.
		/// </summary>
		string[] soundSettingValueNames = new string[] { "Office", "Car", "Outdoor" };
		const string audioProtectionSettingName = "Audio protection (SafeTone)";
		const string audioProtectionSettingHelp = "The headset will always use PeakStop to protect you against sound spikes. You can select to also enable SafeTone to let the headset auto adjust the volume level, to limit your daily exposure to audio.";
		Guid audioProtectionSettingGuid = new Guid("99778215-9A35-4E36-B6A2-CF7D6F2D4737");
		/// <summary>
		/// Index 0 corresponds to a P_SAFETONE value of 0. Any positive value read from the device
		/// selects index 1, and ApplySettings writes 3 for it.
		/// </summary>
		string[] audioProtectionSettingValueNames = new string[] { "Basic protection against sound spikes. No auto volume", "Auto adjust volume for 8 hours average daily exposure" };
		const string enableMrtSettingName = "Mute reminder tone";
		const string enableMrtSettingHelp = "When enabled, a reminder tone will be played periodically when the microphone is muted.";
		Guid enableMrtGuid = new Guid("BCF85BA0-3A59-4D82-B5B4-4664DD41DFAF");
		const string voiceControlSettingName = "Voice guidance and control";
		const string voiceControlSettingHelp = "Voice guidance provides speech based information about headset state and can guide you through e.g. Bluetooth pairing. Voice control lets you control the headset with your voice.";
		Guid voiceControlGuid = new Guid("F26B84D6-E01E-451B-9DEF-E930F24F4F07");
		const string autoRejectMobileSettingName = "Auto reject mobile call";
		const string autoRejectMobileSettingHelp = "When enabled, the headset will automatically reject an incoming call if you are busy on another call.";
		Guid autoRejectMobileGuid = new Guid("8338B491-FB4A-4610-A901-8A19254B6275");
		const string languageSettingName = "Voice prompt language";
		const string languageSettingHelp = "The voice prompt language can only be changed by a firmware update.";
		Guid languageGuid = new Guid("7428177D-1FC8-4396-AD25-C28B64662478");

		/// <summary>
		/// device is used for all parameter reads and writes. usbDevice is the same object cast to
		/// IDevice, or null if the cast fails, and is only used by the reset-support check.
		/// </summary>
		readonly IDeviceBase device;
		readonly IDevice usbDevice;
		/// <summary>
		/// Supplies the access lock shared by reads, writes and reset, and the device field whose
		/// null value makes those operations return early.
		/// </summary>
		readonly PluginDevice pluginDevice;
		/// <summary>
		/// Settings are replaced with new instances rather than mutated; UpdateSettingsGroups
		/// indexes this dictionary directly, so every key it reads must be present.
		/// </summary>
		readonly Dictionary<Guid, Setting> deviceSettings;
		/// <summary>
		/// Ids edited through SetSetting and not yet written; SetSetting keeps it free of
		/// duplicates.
		/// </summary>
		readonly List<Guid> unwrittenSettingIds;
		/// <summary>
		/// Stays null if the voice language parameter is unsupported or its read throws; it decides
		/// whether the language setting exists at all.
		/// </summary>
		readonly string languageName;
		SettingsGroup productInfoGroup;
		SettingsGroup headsetGroup;
		/// <summary>
		/// These flags start false, so the editable settings show as disabled until the first
		/// successful device read.
		/// </summary>
		bool soundSettingEnabled = false;
		bool audioProtectionSettingEnabled = false;
		bool enableMrtSettingEnabled = false;
		bool voiceControlSettingEnabled = false;
		bool autoRejectMobileSettingEnabled = false;

		/// <summary>
		/// Any exception from the product-text reads is logged and swallowed, so construction
		/// always completes with every required dictionary entry present.
		/// </summary>
		public Settings(IDeviceBase device, PluginDevice pluginDevice)
		{
			this.device = device;
			this.pluginDevice = pluginDevice;
			this.usbDevice = device as IDevice;
			this.ProtectedParameterIds = new List<int>();
			this.deviceSettings = new Dictionary<Guid, Setting>();
			this.unwrittenSettingIds = new List<Guid>();

			// Shown as the part number when the variant read fails or returns null or empty.
			var productNumberString = "N/A";
			var productNumberKitString = string.Empty;
			this.languageName = null;
			// Reads run in sequence, so a failure keeps whatever was read before it; e.g. a
			// part-number failure still leaves languageName set.
			try
			{
				var productNumber = device.GetStringParameter(ParameterId.P_PRODUCT_VARIANT, DataDirection.Get);
				if (!string.IsNullOrEmpty(productNumber))
				{
					productNumberString = productNumber;
				}
				if (device.IsParameterSupported(ParameterId.P_VOICE_LANGUAGE))
				{
					this.languageName = (DeviceApi.Utilities.GetLanguageName(device.GetIntegerParameter(ParameterId.P_VOICE_LANGUAGE, DataDirection.Get)));
				}
				if (device.IsParameterSupported(ParameterId.P_PARTNUMBER))
				{
					var vspn = device.GetByteArrayParameter(ParameterId.P_PARTNUMBER, DataDirection.Get);
					// The kit string is built only when none of the first three bytes equals 9;
					// otherwise the firmware text shows the bare version.
					productNumberKitString = (vspn[0] != 9 && vspn[1] != 9 && vspn[2] != 9 ? DeviceApi.Utilities.GetValueAndServicePackString(vspn) : string.Empty);
				}
			}
			catch (Exception ex)
			{
				Logger.Write("STEALTH : Exception reading static texts in constructor: " + ex);
			}

			//FW version
			deviceSettings[this.fwVersionGuid] = new Setting(this.fwVersionGuid,
															 fwVersionName,
															 fwVersionHelp,
															 true,
															 false,
															 false,
															 false,
															 new StaticTextSettingValue(!string.IsNullOrEmpty(productNumberKitString)
																						? string.Format("{0} ({1})", device.FirmwareVersion.ToString(3), productNumberKitString)
																						: string.Format(device.FirmwareVersion.ToString(3))));

			// Static text settings are enabled, unprotected, not invokable and excluded from the
			// configuration file, going by the argument order SetSetting uses.
			deviceSettings[this.skuNoGuid] = new Setting(this.skuNoGuid,
															skuNoName,
															skuNoHelp,
															true,
															false,
														 	false,
															false,
															new StaticTextSettingValue(productNumberString));

			// Editable placeholders show the first entry or false, are disabled, and are included
			// in the configuration file.
			deviceSettings[this.soundSettingGuid] = new Setting(this.soundSettingGuid,
																soundSettingName,
																soundSettingHelp,
																this.soundSettingEnabled,
																false,
																false,
																true,
																new ListSettingValue(new List<string>(soundSettingValueNames), soundSettingValueNames[0]));

			deviceSettings[this.audioProtectionSettingGuid] = new Setting(this.audioProtectionSettingGuid,
																		  audioProtectionSettingName,
																		  audioProtectionSettingHelp,
																		  this.audioProtectionSettingEnabled,
																		  false,
																		  false,
																		  true,
																		  new ListSettingValue(new List<string>(audioProtectionSettingValueNames), audioProtectionSettingValueNames[0]));
			deviceSettings[this.enableMrtGuid] = new Setting(this.enableMrtGuid,
															 enableMrtSettingName,
															 enableMrtSettingHelp,
															 this.enableMrtSettingEnabled,
															 false,
															 false,
															 true,
															 new BoolSettingValue(false));
			deviceSettings[this.voiceControlGuid] = new Setting(this.voiceControlGuid,
																voiceControlSettingName,
																voiceControlSettingHelp,
																this.voiceControlSettingEnabled,
																false,
																false,
																true,
																new BoolSettingValue(false));
			deviceSettings[this.autoRejectMobileGuid] = new Setting(this.autoRejectMobileGuid,
																	autoRejectMobileSettingName,
																	autoRejectMobileSettingHelp,
																	this.autoRejectMobileSettingEnabled,
																	false,
																	false,
																	true,
																	new BoolSettingValue(false));
			// The same null-or-empty test guards the lookup in UpdateSettingsGroups, so the
			// language key is only read when this entry was added.
			if (!string.IsNullOrEmpty(this.languageName))
			{
				deviceSettings[this.languageGuid] = new Setting(this.languageGuid,
																languageSettingName,
																languageSettingHelp,
																true,
																false,
																false,
																false,
																new StaticTextSettingValue(this.languageName));
			}

			// This must follow all dictionary assignments, because UpdateSettingsGroups indexes
			// each required key and would throw on a missing one.
			UpdateSettingsGroups();
		}

		public override bool SupportsSettingsForCurrentFirmwareVersion
		{
			get { return true; }
		}

		public override bool HasSettings
		{
			get { return true; }
		}

		/// <summary>
		/// Builds a new list on each call, putting the headset group first and skipping any group
		/// that is null or has no settings.
		/// </summary>
		public override ReadOnlyCollection<SettingsGroup> SettingsGroups
		{
			get
			{
				var result = new List<SettingsGroup>();
				if (headsetGroup != null && this.headsetGroup.Settings.Count > 0)
				{
					result.Add(this.headsetGroup);
				}
				if (productInfoGroup != null && this.productInfoGroup.Settings.Count > 0)
				{
					result.Add(this.productInfoGroup);
				}
				return new ReadOnlyCollection<SettingsGroup>(result);
			}
		}

		public override bool SupportsResetSettingsToDefaultValues
		{
			get 
			{ 
				// Version comparison is component-wise: 1.16.0 gives false, while 1.16.1 or 1.17
				// gives true.
				return usbDevice != null && this.usbDevice.FirmwareVersion > new Version("1.16.0");
			}
		}

		/// <summary>
		/// UpdateSettingsFromDevice marks a setting protected and disabled when its parameter id,
		/// cast to int, is in this list; the constructor starts it empty.
		/// </summary>
		public override List<int> ProtectedParameterIds { get; set; }

		/// <summary>
		/// Rereads every editable setting and rebuilds the groups; callers should expect pending
		/// edits to be lost.
		/// </summary>
		public override void UpdateSettingsFromDevice()
		{
			Logger.Write("STEALTH : UpdateSettingsFromDevice");
			// Pending edits are cleared before the null-device check, so they are discarded even
			// when nothing is read.
			this.unwrittenSettingIds.Clear();
			if (this.pluginDevice.device == null)
			{
				return;
			}
			try
			{
				// Each parameter is read and its Setting replaced in turn, so an exception partway
				// leaves earlier settings refreshed and later ones unchanged.
				lock (this.pluginDevice.deviceAccessLock)
				{
					var soundParameter = this.device.GetByteArrayParameter(ParameterId.P_SOUND_CHARACTER, DataDirection.Get);
					var soundIsProtected = this.ProtectedParameterIds.Contains((int)ParameterId.P_SOUND_CHARACTER);
					this.soundSettingEnabled = !soundIsProtected;
					// The byte at index 4 of the parameter picks the name; for example 2 selects
					// "Outdoor".
					deviceSettings[this.soundSettingGuid] = new Setting(this.soundSettingGuid,
																		soundSettingName,
																		soundSettingHelp,
																		this.soundSettingEnabled,
																		soundIsProtected,
																		false,
																		true,
																		new ListSettingValue(new List<string>(soundSettingValueNames), soundSettingValueNames[soundParameter[4]]));

					var audioProtection = this.device.GetIntegerParameter(ParameterId.P_SAFETONE, DataDirection.Get);
					var audioProtectionIsProtected = this.ProtectedParameterIds.Contains((int)ParameterId.P_SAFETONE);
					this.audioProtectionSettingEnabled = !audioProtectionIsProtected;
					// Any positive value selects the second entry and zero or a negative value the
					// first, e.g. 3 maps to index 1.
					deviceSettings[this.audioProtectionSettingGuid] = new Setting(this.audioProtectionSettingGuid,
																				  audioProtectionSettingName,
																				  audioProtectionSettingHelp,
																				  this.audioProtectionSettingEnabled,
																				  audioProtectionIsProtected,
																				  false,
																				  true,
																				  new ListSettingValue(new List<string>(audioProtectionSettingValueNames), audioProtectionSettingValueNames[audioProtection > 0 ? 1 : 0]));

					var mrt = this.device.GetIntegerParameter(ParameterId.P_MUTE_TONE, DataDirection.Get);
					var mrtIsProtected = this.ProtectedParameterIds.Contains((int)ParameterId.P_MUTE_TONE);
					this.enableMrtSettingEnabled = !mrtIsProtected;
					// The mute tone is shown as on for any positive value.
					deviceSettings[this.enableMrtGuid] = new Setting(this.enableMrtGuid,
																	 enableMrtSettingName,
																	 enableMrtSettingHelp,
																	 this.enableMrtSettingEnabled,
																	 mrtIsProtected,
																	 false,
																	 true,
																	 new BoolSettingValue(mrt > 0));


					var voiceControl = this.device.GetBooleanParameter(ParameterId.P_VOICEOPT, DataDirection.Get);
					var voiceControlIsProtected = this.ProtectedParameterIds.Contains((int)ParameterId.P_VOICEOPT);
					this.voiceControlSettingEnabled = !voiceControlIsProtected;
					deviceSettings[this.voiceControlGuid] = new Setting(this.voiceControlGuid,
																		voiceControlSettingName,
																		voiceControlSettingHelp,
																		this.voiceControlSettingEnabled,
																		voiceControlIsProtected,
																		false,
																		true,
																		new BoolSettingValue(voiceControl));

					var autoRejectMobile = this.device.GetBooleanParameter(ParameterId.P_MOB_AUTO_REJECT, DataDirection.Get);
					var autoRejectMobileIsProtected = this.ProtectedParameterIds.Contains((int)ParameterId.P_MOB_AUTO_REJECT);
					this.autoRejectMobileSettingEnabled = !autoRejectMobileIsProtected;
					deviceSettings[this.autoRejectMobileGuid] = new Setting(this.autoRejectMobileGuid,
																			autoRejectMobileSettingName,
																			autoRejectMobileSettingHelp,
																			this.autoRejectMobileSettingEnabled,
																			autoRejectMobileIsProtected,
																			false,
																			true,
																			new BoolSettingValue(autoRejectMobile));
				}
			}
			catch (Exception ex)
			{
				Logger.Write(string.Format("STEALTH : UpdateSettingsFromDevice exception: {0}", ex));
				// Rethrowing skips UpdateSettingsGroups, so the groups keep the Setting instances
				// from before this call.
				throw;
			}
			UpdateSettingsGroups();
		}

		public override bool HasUnsavedChanges()
		{
			return this.unwrittenSettingIds.Count > 0;
		}

		/// <summary>
		/// None of the settings are created as invokable, so there is nothing to run here.
		/// </summary>
		public override void Invoke(Guid id)
		{
		}

		public override void ApplySettings()
		{
			Logger.Write(string.Format("STEALTH : ApplySettings - {0} changed settings", this.unwrittenSettingIds.Count));
			// Returns before locking when nothing is pending or the device is gone; pending ids
			// then remain.
			if (!this.HasUnsavedChanges() || this.pluginDevice.device == null)
			{
				return;
			}
			try
			{
				lock (this.pluginDevice.deviceAccessLock)
				{
					// Each block writes one setting and then removes its id, so if a write throws,
					// that id and all later ones stay pending for the next call.
					if (unwrittenSettingIds.Contains(this.soundSettingGuid))
					{
						var sound = this.deviceSettings[this.soundSettingGuid].Value as ListSettingValue;
						if (sound != null)
						{
							var values = sound.Values.ToArray();
							// Finds the selected name's position; for example "Outdoor" gives 2,
							// and the bytes written are {1, 2}.
							var index = Array.FindIndex(values, i => i == sound.Value);
							var value = new byte[2];
							value[0] = 1;
							value[1] = (byte)index;
							this.device.SetParameter(ParameterId.P_SOUND_CHARACTER, value, DataDirection.Set);
						}
						// The id is removed even when the value is not a ListSettingValue, in
						// which case nothing was written.
						this.unwrittenSettingIds.Remove(this.soundSettingGuid);
					}

					if (unwrittenSettingIds.Contains(this.audioProtectionSettingGuid))
					{
						var audioProtection = this.deviceSettings[this.audioProtectionSettingGuid].Value as ListSettingValue;
						// The first entry writes 0; any other entry, or a value that is not a
						// list, writes 3.
						this.device.SetParameter(ParameterId.P_SAFETONE, audioProtection != null && audioProtection.Value == audioProtection.Values[0] ? 0 : 3, DataDirection.Set);
						this.unwrittenSettingIds.Remove(this.audioProtectionSettingGuid);
					}

					if (unwrittenSettingIds.Contains(this.enableMrtGuid))
					{
						var mrt = this.deviceSettings[this.enableMrtGuid].Value as BoolSettingValue;
						// true writes 20; false, or a value that is not a BoolSettingValue, writes
						// 0.
						this.device.SetParameter(ParameterId.P_MUTE_TONE, mrt != null && mrt.Value ? 20 : 0, DataDirection.Set);
						this.unwrittenSettingIds.Remove(this.enableMrtGuid);
					}

					if (unwrittenSettingIds.Contains(this.voiceControlGuid))
					{
						var voiceControl = this.deviceSettings[this.voiceControlGuid].Value as BoolSettingValue;
						this.device.SetParameter(ParameterId.P_VOICEOPT, voiceControl != null && voiceControl.Value, DataDirection.Set);
						this.unwrittenSettingIds.Remove(this.voiceControlGuid);
					}

					if (unwrittenSettingIds.Contains(this.autoRejectMobileGuid))
					{
						var autoRejectMobile = this.deviceSettings[this.autoRejectMobileGuid].Value as BoolSettingValue;
						this.device.SetParameter(ParameterId.P_MOB_AUTO_REJECT, autoRejectMobile != null && autoRejectMobile.Value, DataDirection.Set);
						this.unwrittenSettingIds.Remove(this.autoRejectMobileGuid);
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Write(string.Format("STEALTH : ApplySettings exception: {0}", ex));
				throw;
			}
		}

		/// <summary>
		/// Only changes the cached value and the pending list; nothing reaches the device until
		/// ApplySettings runs.
		/// </summary>
		public override void SetSetting(Guid id, IBaseSettingValue newValue)
		{
			Logger.Write(string.Format("STEALTH : Change setting {0}", id));
			// Unknown ids are logged and ignored, so they never enter the pending list.
			if (!this.deviceSettings.ContainsKey(id))
			{
				Logger.Write(string.Format("STEALTH : Setting '{0}' does not exist in the plugin", id));
				return;
			}
			if (!this.unwrittenSettingIds.Contains(id))
			{
				this.unwrittenSettingIds.Add(id);
			}

			var setting = this.deviceSettings[id];
			// Copies every other property of the old Setting, so only the value changes.
			this.deviceSettings[id] = new Setting(setting.Id, setting.Name, setting.HelpText, setting.Enabled, setting.IsProtected, setting.CanInvoke, setting.IncludeInConfigurationFile, newValue);
			this.UpdateSettingsGroups();
		}

		/// <summary>
		/// Triggers a device reset, waits for it to complete, notifies listeners and rereads all
		/// settings, all while holding the access lock.
		/// </summary>
		public override void ResetSettingsToDefaultValues()
		{
			Logger.Write("STEALTH : Resetting settings to default values");
			if (this.pluginDevice.device == null)
			{
				return;
			}
			lock (this.pluginDevice.deviceAccessLock)
			{
				try
				{
					// Writes 1 to the reset parameter, then polls it every 500 ms until a read
					// returns nonzero.
					this.device.SetParameter(ParameterId.P_FACTORY_RESET, 1, DataDirection.Set);
					// Any exception while polling ends the wait silently, and the method continues
					// as if the reset had finished.
					try
					{
						do
						{
							Thread.Sleep(500);
						}
						while (this.device.GetIntegerParameter(ParameterId.P_FACTORY_RESET, DataDirection.Get) == 0);
					}
					catch (Exception)
					{
					}

					this.pluginDevice.NotifyPropertyChanged("Settings");
				}
				catch (Exception ex)
				{
					Logger.Write("STEALTH : ResetSettingsToDefaultValues exception: " + ex.Message);
					throw;
				}
				// UpdateSettingsFromDevice takes the same lock again; C# locks are re-entrant for
				// the owning thread, so the nested lock does not block.
				UpdateSettingsFromDevice();
			}
		}

		/// <summary>
		/// Rebuilds both groups from the current dictionary entries. The headset order is sound,
		/// audio protection, voice control, mute tone and auto reject, followed by language when it
		/// is known.
		/// </summary>
		private void UpdateSettingsGroups()
		{
			var headsetGroupSettings = new List<Setting> 
										  {
											  deviceSettings[this.soundSettingGuid], 
											  deviceSettings[this.audioProtectionSettingGuid], 
											  deviceSettings[this.voiceControlGuid], 
											  deviceSettings[this.enableMrtGuid], 
											  deviceSettings[this.autoRejectMobileGuid]
										  };
			if (!string.IsNullOrEmpty(this.languageName))
			{
				headsetGroupSettings.Add(deviceSettings[this.languageGuid]);
			}
			this.headsetGroup = new SettingsGroup(SettingsGroup.SharedGroupId0, headsetGroupName, null, true, headsetGroupSettings);

			this.productInfoGroup = new SettingsGroup(SettingsGroup.SharedGroupId2,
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
