/*
 * Checks that the BasicSupport plug-in, taken as the single MEF export of its assembly, decides
 * from the identifier alone. A live HID identifier's own product name, firmware and serial become
 * its static texts, and an offline one gives a named product with no settings. A table of
 * identifiers then probes CanCreateInstance with a wrong vendor, a wrong product, a non-HID USB
 * identifier and incomplete offline ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The BasicSupport plug-in as the host drives it: it recognises its products from the identifier alone.</summary>
	public class BasicSupportTests
	{
		/// <summary>
		/// Both tests share this factory, and Single throws unless the assembly exports exactly one
		/// factory.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart factory =
			new CompositionContainer(new AssemblyCatalog(typeof(BasicSupport.FamilyFactory).Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();

		public BasicSupportTests()
		{
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		private static UsbHidDeviceIdentifier Hid(int vid, int pid)
		{
			// Only the vendor and product vary. The fixed name, firmware and serial are what the
			// first test expects back as AudioName and as the static texts.
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = vid, ProductId = pid, ProductName = "GN 9350", FirmwareVersion = new Version(3, 1, 0), SerialNumber = "9350C1D2E3F4" };
		}

		[Fact]
		public void ALiveDeviceShowsItsProductAndIdentifierDataAndAnOfflineLink44HasNoAudioNameOrSoftphone()
		{
			IDevicePlugin plugin = factory.CreateInstance(Hid(0xB0E, 0x9350));
			plugin.AvailableSoftphones = new List<SoftphoneInfo>();
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			Assert.True(plugin.ProductName == "Fenlario GN9350" && plugin.AudioName == "GN 9350" && plugin.SupportsSoftphoneIntegration);
			Assert.Equal("pack://application:,,,/BasicSupport_Part;component/Resources/GN9350_80x80.png", plugin.ThumbnailImageUri.ToString());
			// The groups flatten to three static texts in order: the identifier's product name,
			// its firmware as Version.ToString prints three parts (3.1.0), and its serial.
			Assert.Equal(new[] { "GN 9350", "3.1.0", "9350C1D2E3F4" },
				plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Select(s => ((StaticTextSettingValue)s.Value).Text));
			Assert.False(plugin.HasUnsavedChanges());

			IDevicePlugin offline = factory.CreateInstance(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 2117, SerialNumber = "0845AABBCCDD" });
			Assert.True(offline.ProductName == "Fenlario LINK 44" && !offline.HasAudioName && !offline.SupportsSoftphoneIntegration);
			Assert.Equal("0845AABBCCDD", offline.SerialNumber);
			Assert.Empty(offline.Settings.SettingsGroups);
		}

		[Fact]
		public void FactoryAcceptsExactlyTheNamedProductsLiveAndOffline()
		{
			// Each identifier maps to whether CanCreateInstance must accept it. The initializer
			// calls Add, so two keys that compare equal would throw before any check runs.
			var table = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0xB0E, 2116), true }, { Hid(0xB0E, 41784), true }, { Hid(0xB0E, 864), true }, { Hid(0xB0E, 868), true }, { Hid(0xB0E, 869), false },
				{ Hid(0xB0E, 0x9351), false }, { Hid(0xB1E, 0x9350), false }, { new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x9350 }, false },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x8120 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0 }, false },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E }, false }, { new OfflineDeviceIdentifier { ProductId = 0x8120 }, false }, { new ChildDeviceIdentifier(), false }
			};
			foreach (var row in table)
				Assert.True(row.Value == factory.CanCreateInstance(row.Key), row.Key.GetType().Name + " " + row.Value);
			// A rejected identifier makes CreateInstance return null rather than throw.
			Assert.Null(factory.CreateInstance(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x9350 }));
		}
	}
}
