/*
 * Drives three plug-in factories, each loaded from its own assembly through MEF, against devices
 * described in a text file that the simulated device list finds through an environment variable.
 * Each test first writes that file with Devices, may queue device events with SendEvent, then
 * builds plug-ins through Create, which follows a host's order: check CanCreateInstance, create,
 * offer softphones, then read settings from the device. RoundTrip applies values on one plug-in
 * and reads them back through a second plug-in for the same identifier. Every plug-in created is
 * kept in plugins and disposed in Dispose, which also restores the two environment variables and
 * deletes the per-test folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BatteryStatusFeatureInterface;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>
	/// The SPEAK 450, STEALTH and UC Voice plug-ins as the host drives them (MEF factory, plug-in, settings) on
	/// the simulated devices of the USB driver stand-in; a headset behind a dongle gets a child identifier.
	/// </summary>
	[Collection("DevicePlugins")]
	public class OldLayerPluginTests : IDisposable
	{
		/// <summary>
		/// Environment variables are process-wide, so both previous values are captured when the
		/// instance is built and put back in Dispose; a null previous value removes the variable
		/// again.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		/// <summary>
		/// A new folder per test instance; the GUID in its name keeps runs apart, and Dispose
		/// deletes it with its contents.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "oldplugins-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		/// <summary>
		/// The one softphone Create offers every plug-in; its Id is a new GUID on each run.
		/// </summary>
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };

		/// <summary>
		/// Static, so all tests share these three factory instances; only the plug-ins they create
		/// belong to one test.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart speak450 = Factory(typeof(SPEAK450.FamilyFactory).Assembly);
		private static readonly IDeviceFamilyFactoryPart stealth = Factory(typeof(Stealth.PluginDevice).Assembly);
		private static readonly IDeviceFamilyFactoryPart ucVoice = Factory(typeof(UCVoiceFamily.FamilyFactory).Assembly);

		public OldLayerPluginTests()
		{
			Directory.CreateDirectory(folder);
			// On Unix .NET resolves the per-user application data folder from XDG_CONFIG_HOME, so
			// anything stored there lands in the folder Dispose deletes.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			// UriParser.Register throws for a scheme that is already known, and the registration
			// lasts for the whole process, so only the first test instance registers pack.
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			// Disposes every plug-in Create recorded, including one a test already disposed
			// itself, such as the first plug-in in RoundTrip.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			// The recursive delete removes devices.txt and whatever was written under the config
			// home.
			Directory.Delete(folder, true);
		}

		private static IDeviceFamilyFactoryPart Factory(Assembly plugin)
		{
			// AssemblyCatalog exposes the exports of that one assembly; Single throws unless it
			// exports exactly one factory part.
			return new CompositionContainer(new AssemblyCatalog(plugin)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();
		}

		/// <summary>Writes the device list (lines "pid|serial[|parent index]", vendor 0B0E) and returns the paths, in order.</summary>
		private string[] Devices(params string[] lines)
		{
			// Eight hex characters of a new GUID make this call's paths differ from any earlier
			// call's; within the call the line index tells them apart, giving #0, #1, #2 in order.
			string id = Guid.NewGuid().ToString("N").Substring(0, 8);
			string[] paths = lines.Select((l, i) => string.Format(@"\\?\hid#{0}#{1}", id, i)).ToArray();
			string file = Path.Combine(folder, "devices.txt");
			File.WriteAllLines(file, lines.Select((l, i) =>
			{
				string[] f = l.Split('|');
				// Each line becomes path|0B0E|pid|FF00|Device pid|2.10.0|serial|parent path; for
				// "0963|0963E5F6A7B8|0" as the second line the record starts with paths[1] and
				// ends with paths[0], while a line with no third field gets an empty parent.
				return string.Join("|", paths[i], "0B0E", f[0], "FF00", "Device " + f[0], "2.10.0", f[1], f.Length > 2 ? paths[int.Parse(f[2])] : "");
			}));
			// The list is pointed at the file only after the file is fully written.
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			// An interface instance is constructed and disposed right after the list is switched,
			// before any plug-in is created.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			return paths;
		}

		private static UsbHidDeviceIdentifier Hid(int pid, string path = null)
		{
			// Vendor 0xB0E matches the 0B0E that Devices writes; without a path the identifier
			// serves the CanCreateInstance tables.
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = 0xB0E, ProductId = pid, DevicePath = path };
		}

		private static ChildDeviceIdentifier Child(int major, int sub, string parentPath = null)
		{
			// Parent product id 0xA346 matches the dongle line A346 the tests write; the tables
			// use it without a parent path.
			return new ChildDeviceIdentifier { ChildDeviceMajorType = major, ChildDeviceSubType = sub, ParentDeviceProductId = 0xA346, ParentDeviceUsbDevicePath = parentPath };
		}

		private IDevicePlugin Create(IDeviceFamilyFactoryPart factory, DeviceIdentifier id)
		{
			// Fails the test at once if the factory refuses the identifier, before CreateInstance
			// can return null or throw.
			Assert.True(factory.CanCreateInstance(id));
			IDevicePlugin plugin = factory.CreateInstance(id);
			// Recorded before any later step, so Dispose still releases it if a later call throws.
			plugins.Add(plugin);
			// As a host does: a device in firmware update mode has no settings.
			if ((plugin as FirmwareUpdateFeatureInterface.IFirmwareUpdateFeature)?.IsInFirmwareUpdateMode == true)
				return plugin;
			// Softphones and protected ids are given before the settings are read from the device;
			// the empty list leaves no parameter protected by the host.
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			// Searches every group; Single throws when no setting, or more than one, carries the
			// name.
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
		}

		/// <summary>A list setting is set by choosing one of its values, a bool or text setting by a new value.</summary>
		private static void Set(IDevicePlugin plugin, string name, object value)
		{
			Setting setting = Find(plugin, name);
			var list = setting.Value as ListSettingValue;
			// A bool becomes a BoolSettingValue; for a list, the first value starting with the
			// given text is chosen, so "Auto" picks the first entry beginning with Auto, and First
			// throws if none does; anything else is sent as text.
			plugin.SetSetting(setting.Id, value is bool ? new BoolSettingValue((bool)value)
				: list != null ? new ListSettingValue(list.Values.ToList(), list.Values.First(v => v.StartsWith((string)value)))
				: (IBaseSettingValue)new TextSettingValue((string)value, 1, 25, "", ""));
		}

		private static string Value(IDevicePlugin plugin, string name)
		{
			var value = Find(plugin, name).Value;
			// Reduces each setting kind to text, a bool as "True" or "False"; a value of any other
			// kind fails the StaticTextSettingValue cast.
			return value is ListSettingValue ? ((ListSettingValue)value).Value : value is BoolSettingValue ? ((BoolSettingValue)value).Value.ToString()
				: value is TextSettingValue ? ((TextSettingValue)value).Value : ((StaticTextSettingValue)value).Text;
		}

		/// <summary>Sets, applies, and reads the values back from a new plug-in on the same device.</summary>
		private void RoundTrip(IDeviceFamilyFactoryPart factory, DeviceIdentifier id, Dictionary<string, object> values)
		{
			IDevicePlugin plugin = Create(factory, id);
			foreach (var v in values)
				Set(plugin, v.Key, v.Value);
			// Setting values must leave pending changes, and ApplySettings must clear them.
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			// The first plug-in is disposed before a second one is created for the same
			// identifier.
			plugin.Dispose();

			IDevicePlugin again = Create(factory, id);
			// Compared with StartsWith on the value's ToString, so true matches "True" and a
			// prefix such as "Auto" matches the full list entry.
			foreach (var v in values)
				Assert.StartsWith(v.Value.ToString(), Value(again, v.Key));
		}

		[Fact]
		public void Speak450SettingsAreWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0948|0948C5D6E7F8")[0];
			// Queued on the device before the plug-in exists, so it is in place when Create first
			// reads the settings.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x31, 0x01, 0x48, 0x53, 0x34, 0x35, 0x30, 0x00);
			RoundTrip(speak450, Hid(0x948, path), new Dictionary<string, object>
			{
				{ "Ringtone in speakerphone", true }, { "Device name", "Meeting room" }, { "Preferred softphone (USB)", "Standard softphone" }
			});
			// Last is the second plug-in RoundTrip created, the one that read the values back.
			IDevicePlugin plugin = plugins.Last();
			// The audio name is the name field Devices writes, "Device " followed by the product
			// id text.
			Assert.Equal("Device 0948", plugin.AudioName);
			Assert.Equal("Device 0948", Value(plugin, "Windows audio device name (USB)"));
			Assert.Equal("HS450", Value(plugin, "Part number"));
			// After "Standard softphone" was chosen, the focus is this fixed id, not the generated
			// id of skype.
			Assert.Equal(new Guid("BCC3187A-A384-4258-97BF-D63B906F3F85"), plugin.SoftphoneInFocus);
		}

		[Fact]
		public void StealthSettingsAreWrittenToTheDeviceAndReadByANewPluginAndResetIsWaitedFor()
		{
			string path = Devices("0962|0962B1C2D3E4")[0];
			RoundTrip(stealth, Hid(0x962, path), new Dictionary<string, object>
			{
				{ "Sound profile", "Outdoor" }, { "Audio protection (SafeTone)", "Auto" }, { "Mute reminder tone", true },
				{ "Voice guidance and control", true }, { "Auto reject mobile call", true }
			});
			IDevicePlugin plugin = plugins.Last();
			Assert.True(plugin.SupportsResetSettingsToDefaultValues);
			// Car is left pending; after the reset there are no unsaved changes and the profile
			// reads the applied Outdoor, not Car.
			Set(plugin, "Sound profile", "Car");
			plugin.ResetSettingsToDefaultValues();
			Assert.False(plugin.HasUnsavedChanges());
			Assert.Equal("Outdoor", Value(plugin, "Sound profile"));
		}

		[Fact]
		public void UcVoicePreferredSoftphoneIsWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0752|0752A1B2C3D4E5")[0];
			RoundTrip(ucVoice, Hid(0x752, path), new Dictionary<string, object> { { "Preferred softphone", "Standard softphone" } });
			IDevicePlugin plugin = plugins.Last();
			Assert.Equal("Device 0752", Value(plugin, "Windows audio device name"));
			// The plug-in reports the first seven characters of the list serial 0752A1B2C3D4E5.
			Assert.Equal("0752A1B", plugin.SerialNumber);
			// The firmware update feature is reached by casting the plug-in itself.
			Assert.Equal("https://www.vendorco.example/firmwareinfo_VOICE_750_MS_stereo_PID0756.xml", ((IFirmwareUpdateFeature)plugin).FirmwareUpdateCheckUrl.ToString());
		}

		[Fact]
		public void HeadsetsBehindADongleAreFoundByTheirTypeAndReachedThroughIt()
		{
			// The dongle A346 is index 0, and both other lines name index 0 as parent, so their
			// records carry paths[0] as parent path.
			string[] paths = Devices("A346|A346A1B2C3D4", "0963|0963E5F6A7B8|0", "0949|0949F1E2D3C4|0");
			// Queued on the headset's own path, not the dongle's, before the child plug-in is
			// created.
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x30, 0x0A, 0x30, 0x39, 0x36, 0x33, 0x41, 0x42, 0x43, 0x44, 0x45, 0x46, 0x30, 0x31, 0x00);
			// Type 1/38 together with the dongle's path selects the headset behind it.
			RoundTrip(stealth, Child(1, 38, paths[0]), new Dictionary<string, object> { { "Auto reject mobile call", true }, { "Sound profile", "Car" } });
			IDevicePlugin headset = plugins.Last();
			// The expected serial differs from the one the device list gives paths[1].
			Assert.Equal("0963ABCDEF01", headset.SerialNumber);
			// 2.10.0 is the firmware version Devices writes for every line.
			Assert.Equal(new Version(2, 10, 0), headset.FirmwareVersion);
			Assert.False(headset.SupportsResetSettingsToDefaultValues);

			// The second child is named by type 8/2 and by the serial of its own list line,
			// 0949F1E2D3C4.
			var speakerphone = Create(speak450, new ChildDeviceIdentifier
			{
				ChildDeviceMajorType = 8, ChildDeviceSubType = 2, ChildDeviceSerialNumber = "0949F1E2D3C4", ParentDeviceProductId = 0xA346, ParentDeviceUsbDevicePath = paths[0]
			});
			// This child gets only the product information group.
			Assert.Equal(new[] { "Product Information" }, speakerphone.Settings.SettingsGroups.Select(g => g.Name));
			Assert.Equal("2.10.0", Value(speakerphone, "Firmware version"));
			Assert.Equal("0949F1E2D3C4", speakerphone.SerialNumber);
		}

		[Fact]
		public void BatteryIsReadAsAnArrayUntilTheDeviceSendsABatteryEventThenAsSingleValues()
		{
			string path = Devices("0948|0948C5D6E7F8")[0];
			// Sent before Create, so the first battery read sees level 55 and charging.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x0B, 0x02, 0x01, 55, 0, 0);
			BatteryStatus battery = ((IBatteryStatusFeature)Create(speak450, Hid(0x948, path))).BatteryStatus;
			Assert.True(battery.PercentageLevel == 55 && battery.Charging && !battery.BatteryLow);

			PelleNex.GNDeviceInterface.SendEvent(path, 0x0B, 0x01, 0x02, 15);
			// The BatteryStatus object is fetched once, so the later event must change this same
			// object; the loop waits at most 100 × 50 ms, about 5 s, for level 15 before the
			// assert.
			for (int i = 0; i < 100 && battery.PercentageLevel != 15; i++)
				Thread.Sleep(50);
			Assert.True(battery.PercentageLevel == 15 && !battery.Charging && battery.BatteryLow);
		}

		[Fact]
		public void FactoriesAcceptTheirProductsLiveInUpdateModeOfflineAndBehindADongle()
		{
			// A device list exists although no identifier below carries a path.
			Devices("0948|0948C5D6E7F8");
			// Expected CanCreateInstance result per identifier and factory; offline product ids
			// 2377 and 2403 are 0x949 and 0x963, while 2376 and 2402 are 0x948 and 0x962.
			var tables = new Dictionary<IDeviceFamilyFactoryPart, Dictionary<DeviceIdentifier, bool>>
			{
				{ speak450, new Dictionary<DeviceIdentifier, bool>
				{
					{ Hid(0x948), true }, { Hid(0x949), true }, { Hid(0x94A), false }, { new UsbHidDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x948 }, false },
					{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x948 }, true },
					{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 2377 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 2376 }, false },
					{ new OfflineDeviceIdentifier { MajorType = 8, SubType = 2 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 1, MajorType = 8, SubType = 2 }, false },
					{ Child(8, 2), true }, { Child(8, 3), false }, { Child(1, 38), false }
				} },
				{ stealth, new Dictionary<DeviceIdentifier, bool>
				{
					{ Hid(0x962), true }, { Hid(0x963), true }, { Hid(0x961), false }, { new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x963 }, true },
					{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 2403 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 2402 }, false },
					{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 1, MajorType = 1, SubType = 38 }, true },
					{ Child(1, 38), true }, { Child(1, 37), false }, { Child(8, 2), false }
				} },
				{ ucVoice, new Dictionary<DeviceIdentifier, bool>
				{
					{ Hid(0x30), true }, { Hid(0x341), true }, { Hid(0x753), true }, { Hid(0x754), false }, { new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x30 }, true },
					{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x43 }, true }, { new OfflineDeviceIdentifier { MajorType = 1, SubType = 1 }, false }, { Child(1, 38), false }
				} }
			};
			foreach (var table in tables)
				foreach (var row in table.Value)
					Assert.True(row.Value == table.Key.CanCreateInstance(row.Key), table.Key.GetType().FullName + " " + row.Key.GetType().Name);
			// Its table row says CanCreateInstance accepts this USB identifier, yet CreateInstance
			// returns null for it.
			Assert.Null(ucVoice.CreateInstance(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x30 }));

			foreach (var factory in new[] { speak450, stealth })
			{
				// A plain USB identifier for a known product yields a plug-in in firmware update
				// mode, so Create skips the settings step.
				var update = (IFirmwareUpdateFeature)Create(factory, new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = factory == stealth ? 0x962 : 0x948 });
				Assert.True(update.IsInFirmwareUpdateMode && update.CanStartFirmwareUpdate);
			}
			foreach (var factory in new[] { speak450, stealth, ucVoice })
			{
				// Offline plug-ins keep the serial given in the identifier and have no settings
				// groups even after UpdateSettingsFromDevice.
				var offline = Create(factory, new OfflineDeviceIdentifier
				{
					VendorId = 0xB0E, ProductId = factory == speak450 ? 2377 : factory == stealth ? 2403 : 0x30, SerialNumber = "0963A1B2C3D4", FirmwareVersion = new Version(1, 2, 0)
				});
				Assert.Empty(offline.Settings.SettingsGroups);
				Assert.Equal("0963A1B2C3D4", offline.SerialNumber);
			}
		}

		[Fact]
		public void PluginsRefuseADeviceThatIsNotThereAndAHeadsetThatNeverAttaches()
		{
			// Only the dongle is listed, so the headset asked for below never appears.
			string dongle = Devices("A346|A346A1B2C3D4")[0];
			// Assert.Throws matches the exact type Exception, not a derived one; each factory has
			// its own message.
			Assert.Contains("could not create an instance", Assert.Throws<Exception>(() => speak450.CreateInstance(Hid(0x948, @"\\?\hid#absent"))).Message);
			Assert.Contains("could not create an instance", Assert.Throws<Exception>(() => stealth.CreateInstance(Hid(0x962, @"\\?\hid#absent"))).Message);
			Assert.Contains("Failed to create", Assert.Throws<Exception>(() => ucVoice.CreateInstance(Hid(0x30, @"\\?\hid#absent"))).Message);
			// With no child line of type 1/38 behind the dongle, the stealth factory throws
			// instead of returning a plug-in.
			Assert.Contains("Child device not detected", Assert.Throws<Exception>(() => stealth.CreateInstance(Child(1, 38, dongle))).Message);
		}
	}
}
