/*
 * Exercises the EVOLVE 65, Motion, SPEAK 510 and Supreme factories, each loaded once through MEF,
 * against simulated devices reached over USB or, through a child identifier, behind a base device.
 * Devices writes a list whose entries may name a parent entry, Create asserts acceptance, records
 * the plug-in and reads the device, and RoundTrip sets bool, text or list values by prefix,
 * applies them and checks them on a second plug-in for the same identifier. Several tests compare
 * two firmware versions to show which settings or actions appear. The device list and
 * XDG_CONFIG_HOME variables are redirected per test and restored in Dispose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CustomNameFeatureInterface;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>
	/// The EVOLVE 65, Motion, SPEAK 510 and Supreme plug-ins as the host drives them (MEF factory, plug-in, settings) on
	/// simulated devices, over USB or behind a Bluetooth base (a child identifier with the plug-in's major and sub type).
	/// </summary>
	[Collection("DevicePlugins")]
	public class HeadsetFamilyTests : IDisposable
	{
		/// <summary>
		/// Saved before the test changes it; Dispose restores it, removing the variable when it was
		/// unset.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		/// <summary>
		/// xUnit creates one instance per test, so each test gets a new folder, deleted in Dispose.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "headsetfamily-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		/// <summary>
		/// Only one softphone is offered here; its random id is checked against SoftphoneInFocus
		/// after choosing it by name.
		/// </summary>
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };

		/// <summary>
		/// Four factories, each composed once for the class from its own assembly; Single in
		/// Factory throws unless the assembly exports exactly one.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart evolve65 = Factory(typeof(EVOLVE65.FamilyFactory).Assembly);
		private static readonly IDeviceFamilyFactoryPart motion = Factory(typeof(Motion_Part.FamilyFactory).Assembly);
		private static readonly IDeviceFamilyFactoryPart speak510 = Factory(typeof(SPEAK510Family.FamilyFactory).Assembly);
		private static readonly IDeviceFamilyFactoryPart supreme = Factory(typeof(Supreme_Part.FamilyFactory).Assembly);

		public HeadsetFamilyTests()
		{
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			// Register throws for an already registered scheme, so the check lets every test
			// instance reach this line.
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			// Plug-ins go first, while the list and folder they may use still exist.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		private static IDeviceFamilyFactoryPart Factory(Assembly plugin)
		{
			return new CompositionContainer(new AssemblyCatalog(plugin)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();
		}

		/// <summary>Writes the device list (lines "pid|firmware[|parent index]", vendor 0B0E) and returns the paths, in order.</summary>
		private string[] Devices(params string[] lines)
		{
			// Shared by all paths of one call, so paths from an earlier call are not reused; the
			// index separates devices within the call.
			string id = Guid.NewGuid().ToString("N").Substring(0, 8);
			string[] paths = lines.Select((l, i) => string.Format(@"\\?\hid#{0}#{1}", id, i)).ToArray();
			string file = Path.Combine(folder, "devices.txt");
			File.WriteAllLines(file, lines.Select((l, i) =>
			{
				string[] f = l.Split('|');
				// Fields: path|0B0E|pid|FF00|Device pid|firmware|serial|parent path, the serial
				// being pid, "A1B2C3D" and index; e.g. "1070|1.41.0|0" at index 1 gives ...|Device
				// 1070|1.41.0|1070A1B2C3D1|\\?\hid#<id>#0. A parent index must be a number naming
				// an entry of the same call, otherwise the parse or the array index throws.
				return string.Join("|", paths[i], "0B0E", f[0], "FF00", "Device " + f[0], f[1], f[0] + "A1B2C3D" + i, f.Length > 2 ? paths[int.Parse(f[2])] : "");
			}));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			// An interface instance is created and disposed right after the variable points at the
			// new list, before any plug-in uses the paths.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			return paths;
		}

		/// <summary>
		/// The vendor is fixed at 0B0E and a path is required.
		/// </summary>
		private static UsbHidDeviceIdentifier Hid(int pid, string path)
		{
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = 0xB0E, ProductId = pid, DevicePath = path };
		}

		private static ChildDeviceIdentifier Child(int major, int sub, string parentPath)
		{
			// The parent is always given product id A346, the pid the tests list for the base,
			// plus the base's path; major and sub type pick the headset plug-in (1/40, 1/41 and
			// 1/8 here).
			return new ChildDeviceIdentifier { ChildDeviceMajorType = major, ChildDeviceSubType = sub, ParentDeviceProductId = 0xA346, ParentDeviceUsbDevicePath = parentPath };
		}

		private IDevicePlugin Create(IDeviceFamilyFactoryPart factory, DeviceIdentifier id)
		{
			Assert.True(factory.CanCreateInstance(id));
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			// No update-mode check here: every plug-in is offered the softphone and reads the
			// device.
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			// Searches every group by name; SingleOrDefault gives null for a setting the firmware
			// does not offer, which the version tests assert, but still throws when two groups
			// share the name.
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).SingleOrDefault(s => s.Name == name);
		}

		private static string Value(IDevicePlugin plugin, string name)
		{
			var value = Find(plugin, name).Value;
			// Picks the text by value type: a list's chosen entry, a bool as "True" or "False", a
			// text's value, and anything else cast to StaticTextSettingValue, which throws for
			// other types.
			return value is ListSettingValue ? ((ListSettingValue)value).Value : value is BoolSettingValue ? ((BoolSettingValue)value).Value.ToString()
				: value is TextSettingValue ? ((TextSettingValue)value).Value : ((StaticTextSettingValue)value).Text;
		}

		/// <summary>Sets (a list value by its start, a bool, or a text), applies, and reads the values back from a new plug-in on the same device.</summary>
		private IDevicePlugin RoundTrip(IDeviceFamilyFactoryPart factory, DeviceIdentifier id, Dictionary<string, object> values)
		{
			IDevicePlugin plugin = Create(factory, id);
			foreach (var v in values)
			{
				Setting setting = Find(plugin, v.Key);
				var list = setting.Value as ListSettingValue;
				// A bool becomes a switch value; for a list the first offered entry starting with
				// the given text is chosen, and First throws if none does; any other setting gets
				// a text value.
				plugin.SetSetting(setting.Id, v.Value is bool ? new BoolSettingValue((bool)v.Value)
					: list != null ? new ListSettingValue(list.Values.ToList(), list.Values.First(x => x.StartsWith((string)v.Value)))
					: (IBaseSettingValue)new TextSettingValue((string)v.Value, 1, 25, "", ""));
			}
			// At least one value must differ from what the device held, or nothing is pending and
			// this fails.
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			IDevicePlugin again = Create(factory, id);
			foreach (var v in values)
				Assert.StartsWith(v.Value.ToString(), Value(again, v.Key));
			// The second plug-in is returned, still recorded for Dispose.
			return again;
		}

		[Fact]
		public void Evolve65SettingsAreWrittenToTheDeviceAndReadByANewPluginAndTheMobileNameFollowsTheHeadset()
		{
			string path = Devices("030C|2.8.0")[0];
			IDevicePlugin plugin = RoundTrip(evolve65, Hid(0x30C, path), new Dictionary<string, object>
			{
				{ "Tone setting", "Treble" }, { "Mute reminder tone", true }, { "Busylight", true }, { "Preferred softphone (USB)", "Skype" }
			});
			// Choosing the offered softphone by name makes its id the one in focus.
			Assert.Equal(skype.Id, plugin.SoftphoneInFocus);
			// The audio device name is the list's "Device " + pid entry.
			Assert.Equal("Device 030C", Value(plugin, "Windows audio device name (USB)"));
			Assert.Equal("Yes", Value(plugin, "Optimized for Microsoft Lync (USB)"));

			// index 2, five bytes of UTF-8 name
			PelleNex.GNDeviceInterface.SendEvent(path, 0x30, 0x03, 0x02, 0x05, 0x50, 0x68, 0x6F, 0x6E, 0x65);
			// Up to 100 checks 50 ms apart, about five seconds, leave time for the pushed name to
			// reach the plug-in; the assert after the loop reports the last value if it never
			// does.
			for (int i = 0; i < 100 && Value(plugin, "Connected mobile phone") != "Phone"; i++)
				Thread.Sleep(50);
			Assert.Equal("Phone", Value(plugin, "Connected mobile phone"));
		}

		[Fact]
		public void Evolve65ResetIsOfferedOnlyOverUsbWithoutAPasswordAndOutsidePowerOffMode()
		{
			// Two USB headsets (030E, 0310), a base A346, and a 030E headset whose parent is entry
			// 2, the base.
			string[] paths = Devices("030E|2.8.0", "0310|2.8.0", "A346|1.10.0", "030E|2.8.0|2");
			IDevicePlugin usb = Create(evolve65, Hid(0x30E, paths[0]));
			Assert.True(usb.SupportsResetSettingsToDefaultValues);
			// Reset is offered over USB, and after it nothing is pending.
			usb.ResetSettingsToDefaultValues();
			Assert.False(usb.HasUnsavedChanges());

			// After this event and a fresh read the same plug-in no longer offers reset.
			PelleNex.GNDeviceInterface.SendEvent(paths[0], 0x30, 0x07, 0x01);
			usb.UpdateSettingsFromDevice();
			Assert.False(usb.SupportsResetSettingsToDefaultValues);
			Assert.False(Create(evolve65, Hid(0x310, paths[1])).SupportsResetSettingsToDefaultValues);
			// Behind the base, reached through its path and sub type 40, no reset is offered
			// either.
			Assert.False(Create(evolve65, Child(1, 40, paths[2])).SupportsResetSettingsToDefaultValues);
		}

		[Fact]
		public void MotionSettingsBehindABaseAreWrittenToTheHeadsetAndReadByANewPlugin()
		{
			// The headset at 1.41.0 names entry 0, the base, as its parent.
			string[] paths = Devices("A346|1.10.0", "1070|1.41.0|0");
			IDevicePlugin plugin = RoundTrip(motion, Child(1, 41, paths[0]), new Dictionary<string, object>
			{
				{ "Sound profile", "Outdoor" }, { "Audio protection (SafeTone)", "Auto" }, { "Power nap", true }, { "Intelligent volume control", true }, { "Auto reject mobile call", true }
			});
			// The version is the headset's 1.41.0 from its own list line, not the base's 1.10.0.
			Assert.Equal(new Version(1, 41, 0), plugin.FirmwareVersion);
			Assert.False(plugin.SupportsResetSettingsToDefaultValues);
		}

		[Fact]
		public void MotionLanguageIsShownReadOnlyFromFirmware141()
		{
			string[] paths = Devices("1070|1.40.0", "1070|1.41.0");
			foreach (string path in paths)
				PelleNex.GNDeviceInterface.SendEvent(path, 0x30, 0x0A, 0x09, 0x04, 0x00, 0x00);
			// At 1.40.0 the setting is absent, so Find returns null.
			Assert.Null(Find(Create(motion, Hid(0x1070, paths[0])), "Voice prompt language"));
			Setting language = Find(Create(motion, Hid(0x1070, paths[1])), "Voice prompt language");
			// At 1.41.0 it appears as static text, so it cannot be changed.
			Assert.Equal("English (United States)", ((StaticTextSettingValue)language.Value).Text);
		}

		[Fact]
		public void Speak510SettingsAreWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0422|1.2.0")[0];
			IDevicePlugin plugin = RoundTrip(speak510, Hid(0x422, path), new Dictionary<string, object>
			{
				{ "Voice guidance", true }, { "Device name", "Meeting room" }, { "Preferred softphone (USB)", "Skype" }
			});
			// The text set for "Device name" is also the plug-in's custom name.
			Assert.Equal("Meeting room", ((ICustomNameFeature)plugin).CustomName);
			Assert.Equal(skype.Id, plugin.SoftphoneInFocus);
			// The action is invoked by its setting's id; the test only requires that this does not
			// throw.
			plugin.Invoke(Find(plugin, "Clear pairing list").Id);
		}

		[Fact]
		public void SupremeSettingsBehindABaseAreWrittenToTheHeadsetAndReadByANewPlugin()
		{
			string[] paths = Devices("A346|1.10.0", "0908|4.19.0|0");
			// Reached through sub type 8 on the base; "7" chooses the first level entry that
			// starts with 7.
			RoundTrip(supreme, Child(1, 8, paths[0]), new Dictionary<string, object>
			{
				{ "Sound profile", "Outdoor" }, { "Active noise cancellation level", "7" }, { "Mute reminder tone", true }
			});
		}

		[Fact]
		public void SupremeMuteReminderIsOfferedFromFirmware4190()
		{
			string[] paths = Devices("0908|4.18.0", "0908|4.19.0");
			// At 4.18.0 the setting is absent, at 4.19.0 it is present.
			Assert.Null(Find(Create(supreme, Hid(0x908, paths[0])), "Mute reminder tone"));
			Assert.NotNull(Find(Create(supreme, Hid(0x908, paths[1])), "Mute reminder tone"));
		}
	}
}
