/*
 * Exercises the GO 6470 and PRO 920/930 factories, loaded once through MEF, against simulated HID
 * devices in a list file. Each test writes that file with Devices, may push events into a device
 * with SendEvent before a plug-in reads it, and builds plug-ins through Create, which checks
 * acceptance, records the plug-in for disposal and reads the device unless it is in update mode.
 * RoundTrip applies list values and checks them on a second plug-in for the same path. The list
 * and XDG_CONFIG_HOME are process-wide variables, so they are saved and restored, and the shared
 * xUnit collection keeps these classes from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>
	/// The GO 6470 (023) and PRO 920/930 (040) plug-ins as the host drives them (MEF factory, plug-in, settings) on
	/// simulated devices of the USB driver stand-in. Their product ids are the placeholders of the README.
	/// </summary>
	[Collection("DevicePlugins")]
	public class Go6470AndPro920930Tests : IDisposable
	{
		/// <summary>
		/// Read at construction, before the test changes it, so Dispose can put the process's
		/// previous list back; a null restores the variable's absence.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		/// <summary>
		/// Saved for the same reason; the constructor points XDG_CONFIG_HOME at the per-test
		/// folder.
		/// </summary>
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		/// <summary>
		/// xUnit builds a new instance for each test, so the GUID gives every test its own folder
		/// for the device list and the redirected configuration, removed in Dispose.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "go6470pro9x0-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Every plug-in made by Create is added here at once, so Dispose reaches it even when an
		/// assertion fails later in the test.
		/// </summary>
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		/// <summary>
		/// The ids are random per run, so the tests pick these softphones by name.
		/// </summary>
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };
		private static readonly SoftphoneInfo teams = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Teams" };

		/// <summary>
		/// Static fields, so each factory is composed once for the class; a failing composition
		/// surfaces as a type initializer error in every test of the class.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart go6470 = Factory(typeof(GO6470.FamilyFactory).Assembly);
		private static readonly IDeviceFamilyFactoryPart pro9x0 = Factory(typeof(PRO920_930.FamilyFactory).Assembly);

		public Go6470AndPro920930Tests()
		{
			// The folder must exist before Devices writes the list into it; XDG_CONFIG_HOME now
			// resolves to it for anything the plug-ins store there.
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			// UriParser.Register throws for a scheme already registered, and a registration lasts
			// for the process, so the check lets every test instance run this.
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			// Plug-ins are disposed while the list and folder still exist, then both variables are
			// restored and the folder is removed with its contents.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		private static IDeviceFamilyFactoryPart Factory(Assembly plugin)
		{
			// The catalog holds only the given assembly; Single throws unless that assembly
			// exports exactly one IDeviceFamilyFactoryPart.
			return new CompositionContainer(new AssemblyCatalog(plugin)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();
		}

		/// <summary>Writes the device list (lines "pid|firmware", vendor 0B0E) and returns the paths, in order.</summary>
		private string[] Devices(params string[] lines)
		{
			// Eight hex characters of a new GUID, shared by all paths of one call, so a later call
			// does not reuse an earlier path; the index keeps devices within a call apart.
			string id = Guid.NewGuid().ToString("N").Substring(0, 8);
			string[] paths = lines.Select((l, i) => string.Format(@"\\?\hid#{0}#{1}", id, i)).ToArray();
			string file = Path.Combine(folder, "devices.txt");
			// Each line becomes "path|0B0E|pid|FF00|Device i|firmware|A1B2C3D4E5F6": "6470|4.5.17"
			// at index 0 gives "\\?\hid#<id>#0|0B0E|6470|FF00|Device 0|4.5.17|A1B2C3D4E5F6". Every
			// device gets the same serial, a line without '|' throws, and the file is replaced on
			// each call.
			File.WriteAllLines(file, lines.Select((l, i) => string.Join("|", paths[i], "0B0E", l.Split('|')[0], "FF00", "Device " + i, l.Split('|')[1], "A1B2C3D4E5F6")));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			// An interface instance is created and disposed right after the variable points at the
			// new file, before any plug-in or event uses the returned paths.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			return paths;
		}

		/// <summary>A GO 6470 base's lists: languages 0409/0407, hook lifter types 0, 1, 2 (and auto), service pack 1.</summary>
		private static void Go6470Lists(string path)
		{
			// The three events go out before any plug-in exists for the path, so the first
			// UpdateSettingsFromDevice already sees these lists; the path must come from Devices
			// first.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x10, 0x02, 0x09, 0x04, 0x07, 0x04);
			PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x11, 0x04, 0x00, 0x01, 0x02, 0x08);
			PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x01, 0x03, 0x01);
		}

		/// <summary>
		/// The path is optional: identifiers without one are only asked CanCreateInstance in the
		/// factory table.
		/// </summary>
		private static UsbHidDeviceIdentifier Hid(int vid, int pid, string path = null)
		{
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = vid, ProductId = pid, DevicePath = path };
		}

		private IDevicePlugin Create(IDeviceFamilyFactoryPart factory, DeviceIdentifier id)
		{
			// Acceptance is asserted first, so a factory that refuses the identifier fails the
			// test here rather than inside CreateInstance.
			Assert.True(factory.CanCreateInstance(id));
			IDevicePlugin plugin = factory.CreateInstance(id);
			// Recorded before any further call, so Dispose covers the plug-in even if reading the
			// device throws.
			plugins.Add(plugin);
			// The direct cast throws for a plug-in without IFirmwareUpdateFeature; a plug-in in
			// update mode is returned unread and without softphones.
			if (((IFirmwareUpdateFeature)plugin).IsInFirmwareUpdateMode)
				return plugin;
			// The offered softphones and an empty protected-parameter list are set before the
			// read; the tests query Settings only after UpdateSettingsFromDevice.
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype, teams };
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string group, string name)
		{
			// Both lookups use Single, so a missing or duplicated group or setting name throws
			// instead of returning a wrong match.
			return plugin.Settings.SettingsGroups.Single(g => g.Name == group).Settings.Single(s => s.Name == name);
		}

		/// <summary>Sets list settings (group, name, value), applies, and reads them back from a new plug-in on the same device.</summary>
		private void RoundTrip(IDeviceFamilyFactoryPart factory, DeviceIdentifier id, params string[][] values)
		{
			// Each entry of values is {group, name, value}.
			IDevicePlugin plugin = Create(factory, id);
			foreach (string[] v in values)
			{
				Setting setting = Find(plugin, v[0], v[1]);
				// The new value reuses the entries the setting already offers and selects v[2] by
				// its text, e.g. {"Base", "Wireless range", "Low"} selects "Low".
				plugin.SetSetting(setting.Id, new ListSettingValue(((ListSettingValue)setting.Value).Values.ToList(), v[2]));
			}
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			// Disposed before the second plug-in opens the same path, so the values read next must
			// come from the device and not from this instance.
			plugin.Dispose();

			IDevicePlugin again = Create(factory, id);
			foreach (string[] v in values)
				Assert.Equal(v[2], ((ListSettingValue)Find(again, v[0], v[1]).Value).Value);
		}

		[Fact]
		public void Go6470SettingsAreWrittenToTheBaseInAndOutOfConfigurationModeAndReadByANewPlugin()
		{
			// One base at 4.5.17, given the lists before the round trip so its list settings have
			// entries to choose among.
			string path = Devices("6470|4.5.17")[0];
			Go6470Lists(path);
			RoundTrip(go6470, Hid(0xB0E, 0x6470, path),
				new[] { "Headset", "Tone setting", "Bass" },
				new[] { "Base", "Touch screen backlight level", "8" },
				new[] { "Base", "Touch screen language", "German (Germany)" },
				new[] { "Base", "Wireless range", "Low" },
				new[] { "Softphone (PC)", "Preferred softphone", "Teams" });
		}

		[Fact]
		public void Go6470FirmwareBelow4517GetsTheUnsupportedFirmwareSettings()
		{
			// The same family at 4.5.17 and at 4.5.16 (pid 6471); only the newer base gets the
			// lists.
			string[] paths = Devices("6470|4.5.17", "6471|4.5.16");
			Go6470Lists(paths[0]);
			IDevicePlugin vp3 = Create(go6470, Hid(0xB0E, 0x6470, paths[0]));
			IDevicePlugin old = Create(go6470, Hid(0xB0E, 0x6471, paths[1]));
			// At 4.5.17 all six groups appear; at 4.5.16 the plug-in flags the firmware as
			// unsupported and keeps only two groups, with "No" as the static text checked last.
			Assert.True(vp3.Settings.SupportsSettingsForCurrentFirmwareVersion);
			Assert.Equal(new[] { "Headset", "Base", "Softphone (PC)", "Desk Phone", "Mobile Phone", "Product Information" }, vp3.Settings.SettingsGroups.Select(g => g.Name));
			Assert.False(old.Settings.SupportsSettingsForCurrentFirmwareVersion);
			Assert.Equal(new[] { "Softphone (PC)", "Product Information" }, old.Settings.SettingsGroups.Select(g => g.Name));
			Assert.Equal("No", ((StaticTextSettingValue)Find(old, "Product Information", "Optimized for Microsoft Lync").Value).Text);
		}

		[Fact]
		public void Pro930SettingsAreWrittenToTheBaseInAndOutOfConfigurationModeAndReadByANewPlugin()
		{
			// Both bases offer the ringtone types 0, 2, 4: the chosen entry's type id is written, not its list position.
			string[] paths = Devices("1015|2.4.0", "1015|2.4.0");
			// Each base gets the 0x04 event with a different value, before any plug-in reads it.
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x20, 0x04, 14);
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x20, 0x04, 13);
			foreach (string path in paths)
				PelleNex.GNDeviceInterface.SendEvent(path, 0x20, 0x15, 0x03, 0x00, 0x02, 0x04);
			// Only the second base also gets the event that Go6470Lists sends second, with the
			// same bytes.
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x20, 0x11, 0x04, 0x00, 0x01, 0x02, 0x08);
			// The bases are round-tripped separately on their own paths, the second one first, so
			// each read-back checks one device's store.
			RoundTrip(pro9x0, Hid(0xB0E, 0x1015, paths[1]), new[] { "Headset", "Ringtone in headset", "Ringtone 4" });
			// "Standard softphone" is a list entry that is neither of the two offered softphones.
			RoundTrip(pro9x0, Hid(0xB0E, 0x1015, paths[0]),
				new[] { "Headset", "Tone setting", "Treble" },
				new[] { "Base", "Base ringtone", "Ringtone 4" },
				new[] { "Base", "Wireless range", "Very low" },
				new[] { "Softphone (PC)", "Preferred softphone", "Standard softphone" });
		}

		[Fact]
		public void APro9x0IsNamedPro920OnlyWhenItsChipIdIs000D()
		{
			// Three identical bases at 2.3.0; only the first two get a 0x17 event, with 000D and
			// 000E.
			string[] paths = Devices("1015|2.3.0", "1015|2.3.0", "1015|2.3.0");
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x20, 0x17, 0x00, 0x0D);
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x20, 0x17, 0x00, 0x0E);
			// Select is lazy, so the plug-ins are created inside Assert.Equal in path order; the
			// base with no chip id event is named PRO 930 like the 000E one.
			Assert.Equal(new[] { "Contoso PRO 920", "Contoso PRO 930", "Contoso PRO 930" }, paths.Select(p => Create(pro9x0, Hid(0xB0E, 0x1015, p)).ProductName));
		}

		[Fact]
		public void FactoriesServeTheirProductsLiveInUpdateModeAndOffline()
		{
			// This offline identifier carries a serial and firmware; the one for pid 1015 further
			// down has neither.
			var offline = new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x6471, SerialNumber = "6471AABBCCDD", FirmwareVersion = new Version(4, 5, 17) };
			// Each row holds whether the GO 6470 and the PRO 920/930 factory accept the
			// identifier: pids 6470/6471 go to the first, 1015/1016 to the second, and pid 6472,
			// vendor 0B1E, an offline id without vendor and a child id to neither.
			var table = new Dictionary<DeviceIdentifier, bool[]>
			{
				// identifier: { GO 6470 accepts, PRO 920/930 accepts }
				{ Hid(0xB0E, 0x6470), new[] { true, false } }, { Hid(0xB0E, 0x6471), new[] { true, false } },
				{ Hid(0xB0E, 0x1015), new[] { false, true } }, { Hid(0xB0E, 0x1016), new[] { false, true } },
				{ Hid(0xB0E, 0x6472), new[] { false, false } }, { Hid(0xB1E, 0x1015), new[] { false, false } },
				{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x6470 }, new[] { true, false } },
				{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1015 }, new[] { false, true } },
				{ offline, new[] { true, false } }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1015 }, new[] { false, true } },
				{ new OfflineDeviceIdentifier { ProductId = 0x1015 }, new[] { false, false } },
				{ new ChildDeviceIdentifier { ChildDeviceMajorType = 1, ChildDeviceSubType = 1 }, new[] { false, false } }
			};
			// The message is only the identifier's type name, so a failing row is told apart by
			// type and not by ids.
			foreach (var row in table)
				Assert.True(row.Value[0] == go6470.CanCreateInstance(row.Key) && row.Value[1] == pro9x0.CanCreateInstance(row.Key), row.Key.GetType().Name);

			// A plain USB identifier is the GO 6470 in update mode; the PRO 920/930 accepts one but makes no plug-in:
			// its update mode comes as a HID device with the update mode product id.
			Assert.True(((IFirmwareUpdateFeature)Create(go6470, new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x6470 })).IsInFirmwareUpdateMode);
			// Called on the factory directly: through Create the null result would be recorded and
			// then hit the IFirmwareUpdateFeature cast.
			Assert.Null(pro9x0.CreateInstance(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1015 }));
			// The path is in no device list, yet pid 1016 still yields a plug-in in update mode.
			Assert.True(((IFirmwareUpdateFeature)Create(pro9x0, Hid(0xB0E, 0x1016, @"\\?\hid#absent"))).IsInFirmwareUpdateMode);
			// The offline plug-in keeps the identifier's serial and offers no settings groups.
			IDevicePlugin stored = Create(go6470, offline);
			Assert.Equal("6471AABBCCDD", stored.SerialNumber);
			Assert.Empty(stored.Settings.SettingsGroups);
			// Offline, with no chip id to read, the plug-in is named PRO 920, while a live base
			// without a chip id event is named PRO 930.
			Assert.Equal("Contoso PRO 920", Create(pro9x0, new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1015 }).ProductName);
		}
	}
}
