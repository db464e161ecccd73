/*
 * Runs the LINK 350 plug-in through OldLayerHostPath against simulated adapters. One test primes a
 * device with two events, sets tone, wireless range, preferred softphone and a PC audio switch,
 * applies them and reads them back from a second plug-in, checking the communication link control
 * on both. The other compares firmware 4.5.16 and 4.5.17 on pid A340 to show which groups each one
 * gets.
 */
using System.Linq;
using DevicePluginInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The LINK 350 plug-in (032) as the host drives it on simulated adapters.</summary>
	[Collection("DevicePlugins")]
	public class Link350Tests : OldLayerHostPath
	{
		public Link350Tests() : base(typeof(LINK350.FamilyFactory))
		{
		}

		[Fact]
		public void HeadsetAndSoftphoneSettingsAreWrittenToTheDeviceAndReadByANewPlugin()
		{
			// Pid A342 at firmware 4.5.20.
			string path = Devices("0B0E|A342|FF00|LINK 350|4.5.20|A342A1B2C3D4")[0];
			// Value pack 3, service pack 1 (wireless range offered), range stored as Normal (1).
			PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x46, 0x03, 0x01);
			// Sent before Create, like the first event, so the first read sees the stored range.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x58, 0x01);
			IDevicePlugin plugin = Create(Hid(0xB0E, 0xA342, path), Skype);
			Assert.Equal("Skype", Value(plugin, "Preferred softphone"));
			Set(plugin, "Tone setting", "Bass");
			Set(plugin, "Wireless range", "Low");
			Set(plugin, "Preferred softphone", "Standard softphone");
			// A switch takes its value as text that Set parses, so it must be "true" or "false".
			Set(plugin, "Manual control of PC audio from Direct Dashboard", "true");
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			// Checked on both plug-ins, before and after the read-back.
			Assert.True(((CommunicationLinkFeatureInterface.ICommunicationLinkFeature)plugin).ShowCommunicationLinkControl);
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0xB0E, 0xA342, path), Skype);
			Assert.Equal("Bass", Value(again, "Tone setting"));
			Assert.Equal("Low", Value(again, "Wireless range"));
			Assert.Equal("Standard softphone", Value(again, "Preferred softphone"));
			// The switch reads back as bool.ToString, hence "True".
			Assert.Equal("True", Value(again, "Manual control of PC audio from Direct Dashboard"));
			Assert.True(((CommunicationLinkFeatureInterface.ICommunicationLinkFeature)again).ShowCommunicationLinkControl);
		}

		[Fact]
		public void FirmwareBelow4517GetsTheUnsupportedFirmwarePage()
		{
			// Two devices with the same pid at 4.5.16 and 4.5.17, each with its own serial.
			string[] paths = Devices("0B0E|A340|FF00|LINK 350|4.5.16|A340A1B2C3D4", "0B0E|A340|FF00|LINK 350|4.5.17|A340E5F6A7B8");
			IDevicePlugin old = Create(Hid(0xB0E, 0xA340, paths[0]), Skype);
			// At 4.5.16 the firmware is flagged unsupported, two groups remain and reset is not
			// offered.
			Assert.False(old.Settings.SupportsSettingsForCurrentFirmwareVersion);
			Assert.Equal(new[] { "Softphone (PC)", "Product Information" }, old.Settings.SettingsGroups.Select(g => g.Name));
			Assert.Equal("Yes", Value(old, "Optimized for Microsoft Lync"));
			Assert.False(old.SupportsResetSettingsToDefaultValues);

			IDevicePlugin vp3 = Create(Hid(0xB0E, 0xA340, paths[1]), Skype);
			Assert.True(vp3.Settings.SupportsSettingsForCurrentFirmwareVersion);
			// At 4.5.17 the plug-in offers four groups.
			Assert.Equal(new[] { "Headset", "Softphone (PC)", "Bluetooth Connections", "Product Information" }, vp3.Settings.SettingsGroups.Select(g => g.Name));
		}
	}
}
