/*
 * Runs the LINK 180a and LINK 850 plug-ins through OldLayerHostPath, which loads the factory for
 * the type passed to its constructor and supplies Devices, Create, Value and Set. List lines here
 * are complete "VID|PID|pages|name|firmware|serial" entries. Each class checks that a preferred
 * softphone set and applied is read back by a second plug-in with a fixed focus id, and which
 * identifiers its factory accepts, including update-mode and offline ones. The LINK 850 tests also
 * check that a live identifier whose path is in no list fails to create.
 */
using System;
using System.Collections.Generic;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using FirmwareUpdateFeatureInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The LINK 180a plug-in (028) as the host drives it on a simulated device.</summary>
	[Collection("DevicePlugins")]
	public class Link180aTests : OldLayerHostPath
	{
		/// <summary>
		/// The base class composes the factory from this type's assembly.
		/// </summary>
		public Link180aTests() : base(typeof(LINK180a.FamilyFactory))
		{
		}

		[Fact]
		public void ChosenSoftphoneIsWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0B0E|0180|FF00|LINK 180a|1.6.0|0180A1B2C3D4")[0];
			// Only one softphone is offered; a fresh device reports it as the preferred one.
			IDevicePlugin plugin = Create(Hid(0xB0E, 0x180, path), Skype);
			Assert.Equal("Skype", Value(plugin, "Preferred softphone"));
			Assert.Equal("LINK 180a", Value(plugin, "Windows audio device name"));
			// Firmware and audio device name come straight from the list line.
			Assert.Equal("1.6.0", Value(plugin, "Firmware version"));
			Set(plugin, "Preferred softphone", "Standard softphone");
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0xB0E, 0x180, path), Skype);
			Assert.Equal("Standard softphone", Value(again, "Preferred softphone"));
			// Not one of the offered ids: the focus id that goes with "Standard softphone" is
			// fixed.
			Assert.Equal(new Guid("1B623F9B-1318-468E-A0A8-63DA7BA0B29E"), again.SoftphoneInFocus);
		}

		[Fact]
		public void FactoryServesThePlaceholderIdLiveOfflineAndInUpdateModeWhenTheDeviceLayerCantOpenIt()
		{
			// Only HID and offline identifiers with vendor 0B0E and pid 0180 are accepted; a plain
			// USB identifier, another pid or vendor, a missing pid and a child are refused.
			var table = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0xB0E, 0x180), true }, { Hid(0xB0E, 0x181), false }, { Hid(0xB1E, 0x180), false },
				{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x180 }, false },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x180 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E }, false },
				{ new ChildDeviceIdentifier(), false }
			};
			foreach (var row in table)
				Assert.True(row.Value == Factory.CanCreateInstance(row.Key), row.Key.GetType().Name + " " + row.Value);

			// Same pid as the live device but pages FF01 and firmware 0.9.0; the serial is passed
			// in the identifier as well.
			string loader = Devices("0B0E|0180|FF01|LINK 180a (loader)|0.9.0|0180F1E2D3C4")[0];
			var update = (IFirmwareUpdateFeature)Create(Hid(0xB0E, 0x180, loader, "0180F1E2D3C4"));
			Assert.True(update.IsInFirmwareUpdateMode && update.CanStartFirmwareUpdate);
			Assert.Equal("0180F1E2D3C4", ((IDevicePlugin)update).SerialNumber);
			// An offline plug-in has no settings at all.
			IDevicePlugin offline = Create(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x180, SerialNumber = "0180AABBCCDD", FirmwareVersion = new Version(1, 6, 0) });
			Assert.False(offline.Settings.HasSettings);
			Assert.Empty(offline.Settings.SettingsGroups);
		}
	}

	/// <summary>The LINK 850 plug-in (034) as the host drives it on a simulated device.</summary>
	[Collection("DevicePlugins")]
	public class Link850Tests : OldLayerHostPath
	{
		public Link850Tests() : base(typeof(LINK850.FamilyFactory))
		{
		}

		[Fact]
		public void ChosenSoftphoneIsWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0B0E|0850|FF00|LINK 850|2.3.0|0850A1B2C3D4")[0];
			// The event is sent before Create so the first read already includes the part number
			// checked below.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x32, 0x4C, 0x38, 0x35, 0x30, 0x00);
			IDevicePlugin plugin = Create(Hid(0xB0E, 0x850, path), Skype);
			Assert.Equal("Skype", Value(plugin, "Preferred softphone"));
			Assert.Equal("L850", Value(plugin, "Part number"));
			Assert.Equal("LINK 850", Value(plugin, "Windows audio device name"));
			Set(plugin, "Preferred softphone", "Standard softphone");
			plugin.ApplySettings();
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0xB0E, 0x850, path), Skype);
			Assert.Equal("Standard softphone", Value(again, "Preferred softphone"));
			// A fixed focus id, different from the one LINK 180a reports.
			Assert.Equal(new Guid("C34617AC-B4F5-43FD-BDFD-D55DB5C17FBD"), again.SoftphoneInFocus);
		}

		[Fact]
		public void FactoryServesThePlaceholderIdLiveAndOfflineAndTheUpdateModeIdWithoutOpeningIt()
		{
			// Live identifiers with pid 0850 and 0851 are accepted, offline only 0850.
			var table = new Dictionary<DeviceIdentifier, bool>
			{
				{ Hid(0xB0E, 0x850), true }, { Hid(0xB0E, 0x851), true }, { Hid(0xB0E, 0x852), false }, { Hid(0xB1E, 0x850), false },
				{ new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x850 }, false },
				{ new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x850 }, true }, { new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x851 }, false },
				{ new ChildDeviceIdentifier(), false }
			};
			foreach (var row in table)
				Assert.True(row.Value == Factory.CanCreateInstance(row.Key), row.Key.GetType().Name + " " + row.Value);

			// The path is in no list, so the serial can only come from the identifier and the
			// update-mode plug-in is made without the device.
			var update = (IFirmwareUpdateFeature)Create(Hid(0xB0E, 0x851, @"\\?\hid#absent", "0851F1E2D3C4"));
			Assert.True(update.IsInFirmwareUpdateMode && update.CanStartFirmwareUpdate);
			Assert.Equal("0851F1E2D3C4", ((IDevicePlugin)update).SerialNumber);
			Assert.Empty(Create(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x850, SerialNumber = "0850AABBCCDD" }).Settings.SettingsGroups);
			// An empty list leaves no device at any path.
			Devices();
			// Assert.Throws needs exactly Exception, not a subclass, and the message must contain
			// the creation failure text.
			Assert.Contains("Failed to create HID device instance", Assert.Throws<Exception>(() => Factory.CreateInstance(Hid(0xB0E, 0x850, @"\\?\hid#absent"))).Message);
		}
	}
}
