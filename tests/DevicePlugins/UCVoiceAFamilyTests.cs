/*
 * Drives the factory of one plug-in assembly against a single simulated device that each test
 * instance lists in its constructor. Unlike the other classes, Create only creates and records the
 * plug-in; each test offers softphones and calls UpdateSettingsFromDevice itself, so a test can
 * read settings with no softphone list at all. Hid points at the listed device unless given a
 * path. The tests cover the softphone written to the device, the value shown when the stored
 * target cannot be read, and which identifiers the factory accepts.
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
	/// <summary>The UC Voice a-family plug-in (050) as the host drives it, on the simulated devices of the USB driver stand-in.</summary>
	[Collection("DevicePlugins")]
	public class UCVoiceAFamilyTests : IDisposable
	{
		/// <summary>
		/// Captured at construction and restored in Dispose, because environment variables are
		/// process-wide.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "ucva-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };
		/// <summary>
		/// Composed once per class; Single throws unless the assembly exports exactly one factory
		/// part.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart factory =
			new CompositionContainer(new AssemblyCatalog(typeof(UCVoiceAFamily_Part.FamilyFactory).Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();

		public UCVoiceAFamilyTests()
		{
			Directory.CreateDirectory(folder);
			// The config home points into the per-test folder that Dispose deletes.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			// Register would throw for a known scheme, so pack is registered once per process.
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
			// A fresh simulated device (its store holds zeros) on a path of this test only.
			string file = Path.Combine(folder, "devices.txt");
			// The path carries a whole new GUID and ends in #1; the record gives product 0343,
			// firmware 1.3.0 and serial 0343A1B2C3D4E5.
			File.WriteAllText(file, @"\\?\hid#ucva" + Guid.NewGuid().ToString("N") + "#1|0B0E|0343|FF00|UC VOICE 150a|1.3.0|0343A1B2C3D4E5\n");
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			// Constructed and disposed once after the list is named, before any test creates a
			// plug-in.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
		}

		public void Dispose()
		{
			// Every recorded plug-in is disposed, including one a test disposed itself.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		private IDevicePlugin Create(DeviceIdentifier id)
		{
			// No CanCreateInstance check and no settings step here; the tests do those themselves.
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			return plugin;
		}

		private UsbHidDeviceIdentifier Hid(int pid, string path = null)
		{
			// Without a path the identifier points at the first and only device in the list; its
			// serial 034DF1E2D3C4B5 differs from the listed one.
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx
			{
				VendorId = 0xB0E, ProductId = pid, SerialNumber = "034DF1E2D3C4B5", DevicePath = path ?? SimulatedDevices.SimulatedDeviceList.Load()[0].Path
			};
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			// Single throws when no setting, or more than one, carries the name.
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
		}

		private static string Value(IDevicePlugin plugin, string name)
		{
			var value = Find(plugin, name).Value;
			// Only list and static text values are read; any other kind fails the cast.
			return value is ListSettingValue ? ((ListSettingValue)value).Value : ((StaticTextSettingValue)value).Text;
		}

		[Fact]
		public void PreferredSoftphoneIsWrittenToTheDeviceAndReadByANewPlugin()
		{
			IDevicePlugin plugin = Create(Hid(0x343));
			// Offered before the first read, so the plug-in can pick a softphone for the empty
			// device.
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			plugin.UpdateSettingsFromDevice();
			// The device held no softphone: the only (non-Lync) softphone offered was chosen and written.
			Assert.Equal("Skype", Value(plugin, "Preferred softphone"));
			Setting preferred = Find(plugin, "Preferred softphone");
			var list = (ListSettingValue)preferred.Value;
			// Sets the exact text Standard softphone while keeping the same choices.
			plugin.SetSetting(preferred.Id, new ListSettingValue(list.Values.ToList(), "Standard softphone"));
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			// Disposed before a second plug-in opens the same device.
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0x343));
			again.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			again.UpdateSettingsFromDevice();
			Assert.Equal("Standard softphone", Value(again, "Preferred softphone"));
			// Choosing Standard softphone yields this fixed focus id.
			Assert.Equal(new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A"), again.SoftphoneInFocus);
			Assert.Equal("Contoso UC VOICE 150a", again.ProductName);
			Assert.Equal("UC VOICE 150a", Value(again, "Windows audio device name"));
			Assert.Equal("1.3.0", Value(again, "Firmware version"));
			// The live device reports the list serial 0343A1B2C3D4E5 cut to twelve characters, not
			// the identifier's 034DF1E2D3C4B5.
			Assert.Equal("0343A1B2C3D4", again.SerialNumber);
			Assert.Equal("https://firmware.example/firmwareinfo_UC_VOICE_150a_duo_PID0343.xml", ((IFirmwareUpdateFeature)again).FirmwareUpdateCheckUrl.ToString());
		}

		[Fact]
		public void AnUnreadableTargetSoftphoneShowsTheStandardSoftphoneUntilTheSoftphoneListRewritesIt()
		{
			IDevicePlugin plugin = Create(Hid(0x343));
			// Read with no softphone list offered at all.
			plugin.UpdateSettingsFromDevice();
			Assert.Equal("Standard softphone", Value(plugin, "Preferred softphone"));
			// An empty list is offered and settings are read again; the value stays Standard
			// softphone.
			plugin.AvailableSoftphones = new List<SoftphoneInfo>();
			plugin.UpdateSettingsFromDevice();
			Assert.Equal("Standard softphone", Value(plugin, "Preferred softphone"));
		}

		[Fact]
		public void FactoryAcceptsTheFamilyLiveOfflineAndInUpdateMode()
		{
			// Accepted HID products run from 0x342 to 0x34F; 0x341 and 0x350 fall just outside,
			// and another vendor or an offline identifier with no product id is refused.
			var table = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0x342), true }, { Hid(0x34F), true }, { Hid(0x341), false }, { Hid(0x350), false },
				{ new UsbHidDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x343 }, false }, { new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x343 }, true },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x34A }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E }, false },
				{ new OfflineDeviceIdentifier { VendorId = 0xB1E, ProductId = 0x34A }, false }, { new ChildDeviceIdentifier(), false }
			};
			foreach (var row in table)
				Assert.True(row.Value == factory.CanCreateInstance(row.Key), row.Key.GetType().Name + " " + row.Value);
			// CanCreateInstance accepts this USB identifier, yet CreateInstance returns null for
			// it.
			Assert.Null(factory.CreateInstance(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x343 }));

			// Offline, the product name follows product id 0x34A and the serial stays as given,
			// with no settings groups.
			IDevicePlugin offline = Create(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x34A, SerialNumber = "034AAABBCCDD", FirmwareVersion = new Version(1, 3, 0) });
			Assert.Equal("Contoso UC VOICE 550a", offline.ProductName);
			Assert.Empty(offline.Settings.SettingsGroups);
			Assert.Equal("034AAABBCCDD", offline.SerialNumber);

			// A HID device the driver layer does not open is in firmware update mode.
			var update = (IFirmwareUpdateFeature)Create(Hid(0x34D, @"\\?\hid#absent"));
			Assert.True(update.IsInFirmwareUpdateMode && update.CanStartFirmwareUpdate);
			// With no device to read, the serial is the identifier's 034DF1E2D3C4B5 cut to twelve
			// characters.
			Assert.Equal("034DF1E2D3C4", ((IDevicePlugin)update).SerialNumber);
			Assert.Equal("https://firmware.example/firmwareinfo_UC_VOICE_750a_duo_PID034D.xml", update.FirmwareUpdateCheckUrl.ToString());
		}
	}
}
