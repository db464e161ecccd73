/*
 * Drives the DIAL 550 plug-in through the OldLayerHostPath helpers on two simulated handsets, one
 * per product id. The constructor writes both handsets and sends each the same ringtone list and
 * stored ringtone type. The tests then round-trip handset settings, read odd ringtone data, and
 * check that a softphone chosen on one id shows on the other.
 */
using System;
using DevicePluginInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The DIAL 550 plug-in (013) as the host drives it on simulated handsets (both product ids).</summary>
	[Collection("DevicePlugins")]
	public class Dial550Tests : OldLayerHostPath
	{
		private readonly string[] paths;

		public Dial550Tests() : base(typeof(DIAL550.FamilyFactory))
		{
			// paths[0] is used with product id 4177 (0x1051) and paths[1] with 4178 (0x1052),
			// matching the ids in these lines.
			paths = Devices("0B0E|1051|FF00|DIAL 550|1.12.0|1051A1B2C3D4", "0B0E|1052|FF00|DIAL 550 MS|1.12.0|1052A1B2C3D4");
			// The handsets' ringtone lists (count, then the ids; 254 is not offered) and stored ringtone types.
			foreach (string path in paths)
			{
				PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x45, 0x04, 0x01, 0xFE, 0x02, 0x03);
				PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x42, 0x01);
			}
		}

		[Fact]
		public void HandsetAndSoftphoneSettingsAreWrittenToTheDeviceAndReadByANewPlugin()
		{
			IDevicePlugin plugin = Create(Hid(0xB0E, 4177, paths[0]), Skype);
			Assert.Equal("Skype", Value(plugin, "Preferred softphone"));
			// The stored type 0x01 reads as "Ringtone 1".
			Assert.Equal("Ringtone 1", Value(plugin, "Ringtone type"));
			Set(plugin, "Keypad click tone level", "Medium");
			Set(plugin, "Ringtone volume", "High");
			Set(plugin, "Ringtone type", "Ringtone 3");
			Set(plugin, "Mute reminder tone", "true");
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0xB0E, 4177, paths[0]), Skype);
			Assert.Equal("Medium", Value(again, "Keypad click tone level"));
			Assert.Equal("High", Value(again, "Ringtone volume"));
			Assert.Equal("Ringtone 3", Value(again, "Ringtone type"));
			Assert.Equal("True", Value(again, "Mute reminder tone"));
			// Matches the name field of the first device line.
			Assert.Equal("DIAL 550", again.AudioName);
		}

		[Fact]
		public void AHandsetWithAnEmptyRingtoneListOrAnUnlistedRingtoneTypeStillGetsItsSettings()
		{
			// 0x07 is not among the listed ids 0x01, 0xFE, 0x02 and 0x03, yet the type still reads
			// as "Ringtone 1".
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x10, 0x42, 0x07);
			Assert.Equal("Ringtone 1", Value(Create(Hid(0xB0E, 4177, paths[0]), Skype), "Ringtone type"));
			// A list count of zero leaves the setting with no values rather than failing.
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x10, 0x45, 0x00);
			Assert.Empty(((DevicePluginInterface.Settings.ListSettingValue)Find(Create(Hid(0xB0E, 4178, paths[1]), Skype), "Ringtone type").Value).Values);
		}

		[Fact]
		public void PreferredSoftphoneChosenOnOneProductIdIsReadOnTheOther()
		{
			IDevicePlugin plugin = Create(Hid(0xB0E, 4177, paths[0]), Skype);
			Set(plugin, "Preferred softphone", "Standard softphone");
			plugin.ApplySettings();
			plugin.Dispose();

			// Unmirrored, the other id would hold no softphone and take Skype.
			IDevicePlugin other = Create(Hid(0xB0E, 4178, paths[1]), Skype);
			Assert.Equal("Standard softphone", Value(other, "Preferred softphone"));
			// The standard softphone has this fixed id, unlike Skype's, which is new on every run.
			Assert.Equal(new Guid("2496C9C6-E2DC-4585-9916-B30C9AC9505A"), other.SoftphoneInFocus);
		}
	}
}
