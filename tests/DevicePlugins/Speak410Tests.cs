/*
 * Drives the factory of one plug-in assembly against a single simulated device. Device writes a
 * one-line list and names it through the environment variable; Create checks that the factory
 * accepts an identifier, creates and records the plug-in and, unless it is in firmware update
 * mode, offers the given softphones before reading settings. One test follows the softphone choice
 * from a new device through ApplySettings to a second plug-in; the other covers which identifiers
 * the factory accepts and how it behaves in update mode, offline and with an absent path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The SPEAK 410 plug-in as the host drives it (MEF factory, plug-in, settings) on a simulated device.</summary>
	[Collection("DevicePlugins")]
	public class Speak410Tests : IDisposable
	{
		/// <summary>
		/// Captured at construction and restored in Dispose, because environment variables are
		/// process-wide.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "speak410-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };
		private static readonly SoftphoneInfo lync = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Lync", IsLyncSoftphone = true };
		/// <summary>
		/// Composed once per class; Single throws unless the assembly exports exactly one factory
		/// part.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart factory =
			new CompositionContainer(new AssemblyCatalog(typeof(SPEAK410.FamilyFactory).Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();

		public Speak410Tests()
		{
			Directory.CreateDirectory(folder);
			// The config home points into the per-test folder that Dispose deletes.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			// Register would throw for a known scheme, so pack is registered once per process.
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			// Every recorded plug-in is disposed, including one a test disposed itself.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		/// <summary>Writes a one-device list (a SPEAK 410) and returns its path.</summary>
		private string Device()
		{
			// A new eight-character id per call, so each call yields a new path.
			string path = @"\\?\hid#" + Guid.NewGuid().ToString("N").Substring(0, 8) + "#0";
			string file = Path.Combine(folder, "devices.txt");
			// One record: path, vendor 0B0E, product 0410, FF00, name, firmware 1.4.0, serial
			// 0410A1B2C3D4.
			File.WriteAllText(file, path + "|0B0E|0410|FF00|Device 0410|1.4.0|0410A1B2C3D4\n");
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			return path;
		}

		/// <summary>
		/// Vendor is a parameter so the table can try another vendor, 0xB1E.
		/// </summary>
		private static UsbHidDeviceIdentifier Hid(int vid, int pid, string path = null)
		{
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = vid, ProductId = pid, DevicePath = path };
		}

		/// <summary>
		/// The softphones are offered in the order given; with none passed the plug-in gets an
		/// empty list.
		/// </summary>
		private IDevicePlugin Create(DeviceIdentifier id, params SoftphoneInfo[] softphones)
		{
			Assert.True(factory.CanCreateInstance(id));
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			if (((IFirmwareUpdateFeature)plugin).IsInFirmwareUpdateMode)
				return plugin;
			plugin.AvailableSoftphones = softphones.ToList();
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
		}

		[Fact]
		public void ANewDeviceTakesTheLyncSoftphoneAndAChosenSoftphoneIsWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Device();
			// Queued before Create, so it is in place when settings are first read.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x32, 0x4D, 0x53, 0x34, 0x31, 0x30, 0x00);
			// Both are offered; on this new device the plug-in focuses lync, the one flagged
			// IsLyncSoftphone.
			IDevicePlugin plugin = Create(Hid(0xB0E, 0x410, path), skype, lync);
			Assert.Equal(lync.Id, plugin.SoftphoneInFocus);
			// Serial and audio name come from the record Device wrote.
			Assert.Equal("0410A1B2C3D4", plugin.SerialNumber);
			Assert.Equal("Device 0410", plugin.AudioName);
			Assert.Equal("MS410", ((StaticTextSettingValue)Find(plugin, "Part number").Value).Text);
			Assert.Equal("Yes", ((StaticTextSettingValue)Find(plugin, "Optimized for Microsoft Lync").Value).Text);

			var list = (ListSettingValue)Find(plugin, "Preferred softphone").Value;
			// Sets the exact text Skype while keeping the same choices.
			plugin.SetSetting(Find(plugin, "Preferred softphone").Id, new ListSettingValue(list.Values.ToList(), "Skype"));
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			// Disposed before a second plug-in opens the same path.
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0xB0E, 0x410, path), skype, lync);
			// The new plug-in reads the stored choice instead of taking lync again.
			Assert.Equal(skype.Id, again.SoftphoneInFocus);
			Assert.Equal("Skype", ((ListSettingValue)Find(again, "Preferred softphone").Value).Value);
		}

		[Fact]
		public void FactoryServesTheNamedProductLiveInUpdateModeAndOfflineAndRefusesAnAbsentDevice()
		{
			// Expected CanCreateInstance per identifier: only vendor 0xB0E with product 0x410 is
			// accepted, and an offline identifier needs both ids.
			var table = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0xB0E, 0x410), true }, { Hid(0xB0E, 0x411), false }, { Hid(0xB1E, 0x410), false },
				{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x410 }, true },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x410 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x411 }, false },
				{ new OfflineDeviceIdentifier { ProductId = 0x410 }, false }, { new ChildDeviceIdentifier { ChildDeviceMajorType = 8, ChildDeviceSubType = 2 }, false }
			};
			foreach (var row in table)
				Assert.True(row.Value == factory.CanCreateInstance(row.Key), row.Key.GetType().Name);
			// A refused HID identifier gives null rather than an exception.
			Assert.Null(factory.CreateInstance(Hid(0xB0E, 0x411)));

			// Both creates run before this test writes any device list.
			var update = (IFirmwareUpdateFeature)Create(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x410 });
			Assert.True(update.IsInFirmwareUpdateMode && update.CanStartFirmwareUpdate);
			// The offline plug-in keeps the identifier's serial and has no settings groups.
			IDevicePlugin offline = Create(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x410, SerialNumber = "0410FFEEDDCC", FirmwareVersion = new Version(1, 4, 0) });
			Assert.Empty(offline.Settings.SettingsGroups);
			Assert.Equal("0410FFEEDDCC", offline.SerialNumber);

			// A list exists again but the path below is not in it, so CreateInstance throws;
			// Assert.Throws matches type Exception exactly.
			Device();
			Assert.Contains("could not create an instance", Assert.Throws<Exception>(() => factory.CreateInstance(Hid(0xB0E, 0x410, @"\\?\hid#absent"))).Message);
		}
	}
}
