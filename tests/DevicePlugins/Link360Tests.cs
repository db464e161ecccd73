/*
 * Drives the LINK 360 factory through the shared host path on two simulated adapters, one per
 * product id. Settings applied through one plug-in must be read back by a fresh plug-in, and the
 * softphone choice must also appear when the sibling id is opened.
 */
using System;
using DevicePluginInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The LINK 360 plug-in (033) as the host drives it on simulated adapters (both product ids).</summary>
	[Collection("DevicePlugins")]
	public class Link360Tests : OldLayerHostPath
	{
		public Link360Tests() : base(typeof(LINK360.FamilyFactory))
		{
		}

		[Fact]
		public void SettingsAreWrittenToTheDeviceAndReadByANewPluginAndTheSoftphoneByTheSiblingId()
		{
			// paths[0] is the A346 adapter and paths[1] the A345 one; the device stores start from
			// zeros.
			string[] paths = Devices("0B0E|A346|FF00|LINK 360|1.10.0|A346A1B2C3D4", "0B0E|A345|FF00|LINK 360 MS|1.10.0|A345A1B2C3D4");
			foreach (string path in paths)
				PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x58, 0x01);   // wireless range Normal
			IDevicePlugin plugin = Create(Hid(0xB0E, 0xA346, paths[0]), Skype);
			Assert.Equal("Normal", Value(plugin, "Wireless range"));
			Assert.Equal("Skype", Value(plugin, "Preferred softphone (Bluetooth)"));
			Set(plugin, "Wireless range", "Low");
			Set(plugin, "Preferred softphone (Bluetooth)", "None (Audio only)");
			Set(plugin, "PC audio", "true");
			plugin.ApplySettings();
			// ApplySettings must clear the pending changes that the three Set calls made.
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0xB0E, 0xA346, paths[0]), Skype);
			Assert.Equal("Low", Value(again, "Wireless range"));
			Assert.Equal("None (Audio only)", Value(again, "Preferred softphone (Bluetooth)"));
			// Set parsed "true", but Value returns bool.ToString(), so the read-back is
			// capitalised.
			Assert.Equal("True", Value(again, "PC audio"));

			// Unmirrored, the other (Lync) id would hold no softphone and take the standard one.
			IDevicePlugin sibling = Create(Hid(0xB0E, 0xA345, paths[1]), Skype);
			Assert.Equal("None (Audio only)", Value(sibling, "Preferred softphone (Bluetooth)"));
			// Both ids must report the same softphone in focus, not just the same list text.
			Assert.Equal(again.SoftphoneInFocus, sibling.SoftphoneInFocus);
		}
	}
}
