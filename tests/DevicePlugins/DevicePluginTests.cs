/*
 * Drives the two device-family factories through MEF and exercises their plug-ins against
 * simulated HID devices that are listed in a text file whose path is passed through an environment
 * variable. Each test calls Devices to write that list with fresh paths and Create to build
 * plug-ins, which are tracked for disposal. Set, Value and Find edit and read settings by group
 * name and setting name. Several tests apply settings on one plug-in, dispose it, and build a
 * second plug-in for the same path to check what it reads back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>
	/// The device plug-ins as the host drives them: MEF factory, plug-in, settings, on the simulated
	/// devices of the USB driver stand-in. Each test writes its own device list with fresh paths.
	/// </summary>
	[CollectionDefinition("DevicePlugins", DisableParallelization = true)]
	public class DevicePluginsCollection
	{
	}

	/// <summary>
	/// xUnit builds a new instance for every test, so the constructor and Dispose run around each
	/// one; the non-parallel collection keeps tests from overwriting the process-wide environment
	/// variables and the device list at the same time.
	/// </summary>
	[Collection("DevicePlugins")]
	public class DevicePluginTests : IDisposable
	{
		/// <summary>
		/// Both previous values are captured before the constructor changes them so Dispose can put
		/// them back; a null value passed back to SetEnvironmentVariable removes the variable.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		/// <summary>
		/// A GUID in the name gives every test its own folder, which holds the device list and the
		/// redirected config data and is deleted recursively in Dispose.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "plugins-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every plug-in made by Create lands here, so it is disposed even when its test fails
		/// before reaching its own Dispose call.
		/// </summary>
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		/// <summary>
		/// Static, so one Guid serves the whole run; Create hands this entry to every plug-in as
		/// its only available softphone.
		/// </summary>
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };

		public DevicePluginTests()
		{
			// The folder is created before XDG_CONFIG_HOME points at it.
			Directory.CreateDirectory(folder);
			// The plug-ins keep PC-side values under the user's application data folder.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			// The constructor runs once per test, but UriParser.Register throws if the scheme is
			// already registered, so the check keeps the "pack" scheme registered only once per
			// process.
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			// Plug-ins are disposed first, while the device list and folder still exist; then the
			// variables are restored, and the folder is deleted last.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		private static IDeviceFamilyFactoryPart Factory(Assembly plugin)
		{
			// Single demands exactly one IDeviceFamilyFactoryPart export from the assembly; none
			// or several throws, and because the static fields below call this, the error surfaces
			// as a type-initialisation failure for every test.
			return new CompositionContainer(new AssemblyCatalog(plugin)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();
		}

		private static readonly IDeviceFamilyFactoryPart link30 = Factory(typeof(LINK30_32_33_41.PluginDevice).Assembly);
		private static readonly IDeviceFamilyFactoryPart motionOffice = Factory(typeof(MOTIONOFFICE.FamilyFactory).Assembly);

		/// <summary>Writes the device list (lines "vid|pid|serial[|parent]") and returns the paths, in order.</summary>
		private string[] Devices(params string[] lines)
		{
			// The first 8 hex characters of a new GUID keep paths distinct between tests; line i
			// gets the path \\?\hid#<id>#i.
			string id = Guid.NewGuid().ToString("N").Substring(0, 8);
			string[] paths = lines.Select((l, i) => string.Format(@"\\?\hid#{0}#{1}", id, i)).ToArray();
			string file = Path.Combine(folder, "devices.txt");
			// Each row becomes path, vid, pid, "FF00", "Device " plus pid, "2.10.0", serial and
			// parent path. For example, "0B0E|1063|1063A9B8C7D6|0" resolves index 0 to paths[0],
			// making that device a child of the first line. A parent index must be a number naming
			// a line in the same call.
			File.WriteAllLines(file, lines.Select((l, i) =>
			{
				string[] f = l.Split('|');
				return string.Join("|", paths[i], f[0], f[1], "FF00", "Device " + f[1], "2.10.0", f[2], f.Length > 3 ? paths[int.Parse(f[3])] : "");
			}));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			// Paths come back in the order of the lines.
			return paths;
		}

		private static UsbHidDeviceIdentifier Hid(int vid, int pid, string path = null)
		{
			// The path defaults to null, which the factory table test uses for most HID rows.
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = vid, ProductId = pid, DevicePath = path };
		}

		private IDevicePlugin Create(IDeviceFamilyFactoryPart factory, DeviceIdentifier id)
		{
			// Checking CanCreateInstance first makes a refusal fail the test here instead of
			// yielding a null plug-in. The plug-in is recorded for disposal before the setters
			// run.
			Assert.True(factory.CanCreateInstance(id));
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			plugin.ProtectedParameterIds = new List<int>();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string group, string name)
		{
			// Single throws when the group or the setting is missing or appears twice, so names
			// must match exactly.
			return plugin.Settings.SettingsGroups.Single(g => g.Name == group).Settings.Single(s => s.Name == name);
		}

		/// <summary>A list setting is set by choosing one of its values, the others by a new value.</summary>
		private static void Set(IDevicePlugin plugin, string group, string name, object value)
		{
			// A bool becomes a BoolSettingValue; anything else is cast to string and wrapped with
			// a copy of the current list's values, so a setting whose value isn't a
			// ListSettingValue throws InvalidCastException.
			Setting setting = Find(plugin, group, name);
			plugin.SetSetting(setting.Id, value is bool ? new BoolSettingValue((bool)value)
				: (IBaseSettingValue)new ListSettingValue(((ListSettingValue)setting.Value).Values.ToList(), (string)value));
		}

		private static string Value(IDevicePlugin plugin, string group, string name)
		{
			var value = Find(plugin, group, name).Value;
			// Bools come back as "True" or "False" through ToString; any value that is neither
			// list nor bool is cast to StaticTextSettingValue, which is how the firmware version
			// is read.
			return value is ListSettingValue ? ((ListSettingValue)value).Value : value is BoolSettingValue ? ((BoolSettingValue)value).Value.ToString() : ((StaticTextSettingValue)value).Text;
		}

		/// <summary>The MOTION OFFICE base's lists (languages, ringtones, hook lifters) as the simulated base holds them.</summary>
		private static void MotionOfficeLists(string path)
		{
			// The tests that call this send these events to the base path before creating a
			// plug-in for it.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x10, 0x02, 0x09, 0x04, 0x07, 0x04);
			PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x11, 0x03, 0x00, 0x01, 0x02);
			PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x12, 0x03, 0x00, 0x01, 0x02);
		}

		/// <summary>
		/// A MOTION OFFICE plug-in whose headset attaches after it is made, once the plug-in has handled the attach: it
		/// reads its settings again on a task of its own, dropping edits made meanwhile.
		/// </summary>
		private IDevicePlugin MotionOfficeWithHeadset(string[] paths)
		{
			// The headset at paths[1] is removed first, so the plug-in starts without it; a second
			// call on the same paths removes and reattaches it again.
			PelleNex.GNDeviceInterface.Remove(paths[1]);
			var plugin = Create(motionOffice, Hid(0xB0E, 0x1060, paths[0]));
			var refreshed = new ManualResetEventSlim();
			// The handler is attached before Attach so the Settings change is not missed, and it
			// only fires once the headset reports as connected, so an earlier Settings change
			// doesn't count.
			plugin.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == "Settings" && ((ConnectedHeadsetFeatureInterface.IConnectedHeadsetFeature)plugin).IsHeadsetConnected)
					refreshed.Set();
			};
			Assert.True(PelleNex.GNDeviceInterface.Attach(paths[1]));
			Assert.True(refreshed.Wait(10000));
			return plugin;
		}

		private static void WaitFor(Func<bool> condition)
		{
			// Polls up to 100 times at 50 ms, about five seconds, then asserts once more so a
			// condition that turned true during the last sleep still passes; the condition is
			// evaluated repeatedly and so must have no side effects.
			for (int i = 0; i < 100 && !condition(); i++)
				Thread.Sleep(50);
			Assert.True(condition());
		}

		[Fact]
		public void Link30PreferredSoftphoneIsWrittenToTheDeviceAndReadByANewPlugin()
		{
			// Setting a value marks changes unsaved, applying clears the flag, and a second
			// plug-in on the same path must read the new value and the firmware column written by
			// Devices.
			string path = Devices("0B1E|0925|0925A1B2C3D4")[0];
			IDevicePlugin plugin = Create(link30, Hid(0xB1E, 0x925, path));
			plugin.UpdateSettingsFromDevice();
			Assert.Equal("Skype", Value(plugin, "Softphone (PC)", "Preferred softphone"));
			Assert.Equal("Device 0925", plugin.AudioName);

			Set(plugin, "Softphone (PC)", "Preferred softphone", "Standard softphone");
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			IDevicePlugin again = Create(link30, Hid(0xB1E, 0x925, path));
			again.UpdateSettingsFromDevice();
			Assert.Equal("Standard softphone", Value(again, "Softphone (PC)", "Preferred softphone"));
			Assert.Equal("2.10.0", Value(again, "Product Information", "Firmware version"));
		}

		[Fact]
		public void MotionOfficeSettingsOfEveryKindAreAppliedAndReadByANewPlugin()
		{
			// The trailing "|0" makes the headset a child of the base at paths[0].
			string[] paths = Devices("0B0E|1060|1060E5F6A7B8", "0B0E|1063|1063A9B8C7D6|0");
			MotionOfficeLists(paths[0]);
			var plugin = MotionOfficeWithHeadset(paths);
			// Settings are read from the device before any Set, so every edit starts from the
			// device state.
			plugin.UpdateSettingsFromDevice();
			Set(plugin, "Headset", "Sound profile", "Outdoor");
			Set(plugin, "Headset", "Busylight", true);
			Set(plugin, "Base", "Wireless range", "Very low");
			Set(plugin, "Base", "Touch screen language", "German (Germany)");
			Set(plugin, "Softphone (PC)", "Connect to softphone (PC)", true);
			Set(plugin, "Desk Phone", "Hook lifter type", "MSH");
			Set(plugin, "Mobile Phone", "Base ringtone volume", "High");
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			// The same helper rebuilds the headset attachment before the values are compared;
			// bools are compared as "True" because Value uses ToString.
			var again = MotionOfficeWithHeadset(paths);
			again.UpdateSettingsFromDevice();
			Assert.Equal("Outdoor", Value(again, "Headset", "Sound profile"));
			Assert.Equal("True", Value(again, "Headset", "Busylight"));
			Assert.Equal("Very low", Value(again, "Base", "Wireless range"));
			Assert.Equal("German (Germany)", Value(again, "Base", "Touch screen language"));
			Assert.Equal("True", Value(again, "Softphone (PC)", "Connect to softphone (PC)"));
			Assert.Equal("MSH", Value(again, "Desk Phone", "Hook lifter type"));
			Assert.Equal("High", Value(again, "Mobile Phone", "Base ringtone volume"));
		}

		[Fact]
		public void MotionOfficeFeaturesFollowTheDeviceEvents()
		{
			string[] paths = Devices("0B0E|1060|1060E5F6A7B8", "0B0E|1063|1063A9B8C7D6|0");
			MotionOfficeLists(paths[0]);
			var plugin = Create(motionOffice, Hid(0xB0E, 0x1060, paths[0]));
			var headset = (ConnectedHeadsetFeatureInterface.IConnectedHeadsetFeature)plugin;
			var link = (CommunicationLinkFeatureInterface.ICommunicationLinkFeature)plugin;
			// No settings refresh is awaited here; the test only polls until the headset and the
			// settable link appear.
			WaitFor(() => headset.IsHeadsetConnected && link.CanSetCommunicationLink);

			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x0B, 0x01, 0x03, 15);
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x0C, 0x06, 1);
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x0C, 0x02, 1);
			// The same captured object is read on every poll, so the test passes only if the
			// plug-in changes that object's values.
			var battery = ((BatteryStatusFeatureInterface.IBatteryStatusFeature)plugin).BatteryStatus;
			WaitFor(() => battery.PercentageLevel == 15 && battery.Charging && battery.BatteryLow);
			var dock = (DockableHeadsetFeatureInterface.IDockableHeadsetFeature)plugin;
			WaitFor(() => dock.IsHeadsetDocked && link.CommunicationLink);
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x0C, 0x07, 1);
			WaitFor(() => !dock.IsHeadsetDocked);

			// Removing the child device must clear both the headset flag and the link's settable
			// flag.
			PelleNex.GNDeviceInterface.Remove(paths[1]);
			WaitFor(() => !headset.IsHeadsetConnected && !link.CanSetCommunicationLink);
			Assert.Contains("No base Bluecore error codes", ((DiagnosticsDataFeatureInterface.IDiagnosticsDataFeature)plugin).DiagnosticsData);
		}

		[Fact]
		public void FactoriesAcceptTheirProductsLiveOfflineAndInUpdateMode()
		{
			// Each table row pairs an identifier with the expected answer; the assertion message
			// is the identifier's type name so a failing row shows which kind failed.
			Devices("0B1E|0925|0925A1B2C3D4");
			var link30Table = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0xB1E, 0x925), true }, { Hid(0xB1E, 0x928), true }, { Hid(0xB0E, 0x925), false }, { Hid(0xB1E, 0x929), false },
				{ Hid(0xB1E, 0x9350, @"\\?\hid#absent"), false }, { new UsbDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x9350 }, false },
				{ new UsbDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x926 }, true },
				{ new OfflineDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x927 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x926 }, false },
				{ new OfflineDeviceIdentifier { VendorId = 0xB1E }, false }, { new ChildDeviceIdentifier(), false }
			};
			var motionTable = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0xB0E, 0x1060), true }, { Hid(0xB0E, 0x1065), true }, { Hid(0xB0E, 0x1063), false }, { Hid(0xB1E, 0x1060), false },
				{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1062 }, true },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1061 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1060 }, false }
			};
			foreach (var row in link30Table)
				Assert.True(row.Value == link30.CanCreateInstance(row.Key), row.Key.GetType().Name);
			foreach (var row in motionTable)
				Assert.True(row.Value == motionOffice.CanCreateInstance(row.Key), row.Key.GetType().Name);
			// For a vendor it doesn't handle, the factory returns null rather than throwing.
			Assert.Null(link30.CreateInstance(Hid(0xB0E, 0x925)));

			foreach (var factory in new[] { link30, motionOffice })
			{
				// A plain USB identifier for each factory must yield a plug-in in firmware update
				// mode with an https check URL.
				var id = new UsbDeviceIdentifier { VendorId = factory == link30 ? 0xB1E : 0xB0E, ProductId = factory == link30 ? 0x926 : 0x1060 };
				var update = (FirmwareUpdateFeatureInterface.IFirmwareUpdateFeature)Create(factory, id);
				Assert.True(update.IsInFirmwareUpdateMode && update.CanStartFirmwareUpdate);
				Assert.StartsWith("https://", update.FirmwareUpdateCheckUrl.ToString());
			}
			Assert.Equal("LINK 33/41", Create(link30, new UsbDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x926 }).ProductName);
		}

		[Fact]
		public void SerialNumbersAreCutToTwelveCharactersAndRefusedWhenShortOrOneRepeatedCharacter()
		{
			// "0925A1B2C3D4EEFF" is cut to its first 12 characters, "0925A1B2C3D4";
			// "000000000000XY" cut to 12 becomes one repeated character, and "A1B2" is too short,
			// so both are refused.
			string[] paths = Devices("0B1E|0925|0925A1B2C3D4EEFF", "0B1E|0925|000000000000XY", "0B1E|0925|A1B2");
			IDevicePlugin[] created = paths.Select(p => Create(link30, Hid(0xB1E, 0x925, p))).ToArray();
			Assert.True(created[0].SupportsSerialNumber);
			Assert.Equal("0925A1B2C3D4", created[0].SerialNumber);
			Assert.False(created[1].SupportsSerialNumber || created[2].SupportsSerialNumber);
		}

		[Fact]
		public void OfflinePluginsShowNoSettingsAndKeepTheStoredIdentity()
		{
			foreach (var factory in new[] { link30, motionOffice })
			{
				// Offline identifiers touch no device list; update and apply must not fail,
				// settings exist but show no groups, and serial and firmware come from the
				// identifier.
				var plugin = Create(factory, new OfflineDeviceIdentifier
				{
					VendorId = factory == link30 ? 0xB1E : 0xB0E, ProductId = factory == link30 ? 0x925 : 0x1062,
					SerialNumber = "0925A1B2C3D4", FirmwareVersion = new Version(1, 52, 0)
				});
				plugin.UpdateSettingsFromDevice();
				plugin.ApplySettings();
				Assert.True(plugin.Settings.HasSettings);
				Assert.False(plugin.Settings.SupportsSettingsForCurrentFirmwareVersion);
				Assert.Empty(plugin.Settings.SettingsGroups);
				Assert.False(plugin.HasUnsavedChanges());
				Assert.Equal("0925A1B2C3D4", plugin.SerialNumber);
				Assert.Equal(new Version(1, 52, 0), plugin.FirmwareVersion);
			}
		}

		[Fact]
		public void MotionOfficeKeepsConfigurationChangesPendingWhileTheDeviceRefusesConfiguration()
		{
			string path = Devices("0B0E|1060|1060E5F6A7B8")[0];
			MotionOfficeLists(path);
			var plugin = Create(motionOffice, Hid(0xB0E, 0x1060, path));
			plugin.UpdateSettingsFromDevice();
			// After the event ending in 0, applying and resetting both throw and the edit stays
			// pending. The event ending in 1 lets apply succeed, and the fixed sleeps stand in for
			// any completion signal.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x32, 0x01, 0);
			Thread.Sleep(500);

			Set(plugin, "Base", "Wireless range", "Low");
			Assert.Throws<Exception>(() => plugin.ApplySettings());
			Assert.True(plugin.HasUnsavedChanges());
			Assert.Throws<Exception>(() => plugin.ResetSettingsToDefaultValues());

			PelleNex.GNDeviceInterface.SendEvent(path, 0x32, 0x01, 1);
			Thread.Sleep(500);
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			Set(plugin, "Softphone (PC)", "Preferred softphone", "Skype");
			plugin.ApplySettings();
			// Reset after applying "Skype" must bring the preferred softphone back to "Standard
			// softphone" on the next read.
			plugin.ResetSettingsToDefaultValues();
			plugin.UpdateSettingsFromDevice();
			Assert.Equal("Standard softphone", Value(plugin, "Softphone (PC)", "Preferred softphone"));
		}
	}
}
