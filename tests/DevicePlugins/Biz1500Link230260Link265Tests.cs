/*
 * Drives three plug-in assemblies, each loaded by name and found through its single MEF factory
 * export, against simulated devices listed in a temporary file. A test writes its devices with
 * Devices, then makes plug-ins with Create, which keeps them for Dispose. RoundTrip checks values
 * by setting them, applying them, disposing the plug-in and reading them back through a fresh
 * plug-in on the same path. The device-list variable and XDG_CONFIG_HOME are process-wide, so the
 * constructor and Dispose swap them and restore them. The DevicePlugins collection keeps these
 * classes from running in parallel with the others in that collection.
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
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>
	/// The BIZ 1500, LINK 230/260 and LINK 265 plug-ins as the host drives them (MEF factory, plug-in, settings) on
	/// simulated devices with their placeholder product ids.
	/// </summary>
	[Collection("DevicePlugins")]
	public class Biz1500Link230260Link265Tests : IDisposable
	{
		/// <summary>
		/// Field initializers run before the constructor body, so these hold the values from before
		/// this test. Dispose puts them back, and putting back a null leaves the variable unset.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own folder and its own
		/// device list.
		/// </summary>
		private readonly string folder = Path.Combine(Path.GetTempPath(), "link2xx-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };

		/// <summary>
		/// Each factory is loaded once per class, and Single throws unless the named assembly
		/// exports exactly one factory.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart biz1500 = Factory("BIZ1500_Part");
		private static readonly IDeviceFamilyFactoryPart link230260 = Factory("LINK230_260_Part");
		private static readonly IDeviceFamilyFactoryPart link265 = Factory("LINK265_Part");

		public Biz1500Link230260Link265Tests()
		{
			Directory.CreateDirectory(folder);
			// Anything kept under XDG_CONFIG_HOME during the test lands in the folder that Dispose
			// deletes.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			// The plug-ins are disposed before the environment is restored and the folder is
			// deleted.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		/// <summary>The plug-ins' types are internal: the host finds the factory by its export.</summary>
		private static IDeviceFamilyFactoryPart Factory(string assembly)
		{
			return new CompositionContainer(new AssemblyCatalog(Assembly.Load(assembly))).GetExportedValues<IDeviceFamilyFactoryPart>().Single();
		}

		/// <summary>
		/// Writes the device list (lines "pid|firmware", vendor 0B0E) and returns the paths, in order. Each device
		/// holds SafeTone limits in range (85 and 79 dB), as the settings index their lists with them.
		/// </summary>
		private string[] Devices(params string[] lines)
		{
			// A random prefix keeps one test's paths apart from another's, and the index after it
			// separates devices in the same list, e.g. \\?\hid#<id>#0 and \\?\hid#<id>#1.
			string id = Guid.NewGuid().ToString("N").Substring(0, 8);
			string[] paths = lines.Select((l, i) => string.Format(@"\\?\hid#{0}#{1}", id, i)).ToArray();
			string file = Path.Combine(folder, "devices.txt");
			File.WriteAllLines(file, lines.Select((l, i) =>
			{
				string[] f = l.Split('|');
				// The fields are path, vendor, product id, FF00, name, firmware and serial. So
				// "0260|1.6.0" becomes "<path>|0B0E|0260|FF00|Device 0260|1.6.0|0260A1B2C3D4", and
				// its id digits match the hex literal the tests pass to Create, here 0x260.
				return string.Join("|", paths[i], "0B0E", f[0], "FF00", "Device " + f[0], f[1], f[0] + "A1B2C3D4");
			}));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			// The interface is built and dropped at once, after the variable names the new file
			// and before any event reaches its paths.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			foreach (string path in paths)
			{
				PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x46, 85, 0, 0, 0);
				PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x47, 79, 0, 0, 0);
			}
			return paths;
		}

		private IDevicePlugin Create(IDeviceFamilyFactoryPart factory, int pid, string path)
		{
			var id = new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = 0xB0E, ProductId = pid, DevicePath = path };
			// A refused identifier fails the test here instead of surfacing later as a null
			// plug-in.
			Assert.True(factory.CanCreateInstance(id));
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			// Softphones and protected ids are set before the first read of the device.
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			// Single makes a missing or repeated setting name fail the test.
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
		}

		/// <summary>A list setting is set by choosing one of its values, a bool or text setting by a new value.</summary>
		private static void Set(IDevicePlugin plugin, string name, object value)
		{
			Setting setting = Find(plugin, name);
			var list = setting.Value as ListSettingValue;
			// The bool check comes first, so a bool always yields a BoolSettingValue. A string on
			// a list setting must match one offered value exactly, or Single throws. Any other
			// string becomes a TextSettingValue.
			plugin.SetSetting(setting.Id, value is bool ? new BoolSettingValue((bool)value)
				: list != null ? new ListSettingValue(list.Values.ToList(), list.Values.Single(v => v == (string)value))
				: (IBaseSettingValue)new TextSettingValue((string)value, 0, 55, "", ""));
		}

		private static string Value(IDevicePlugin plugin, string name)
		{
			var value = Find(plugin, name).Value;
			// Bools come back through ToString as "True" or "False", which is what RoundTrip
			// compares a bool against. A value outside these four types falls to the static-text
			// cast and throws.
			return value is ListSettingValue ? ((ListSettingValue)value).Value : value is BoolSettingValue ? ((BoolSettingValue)value).Value.ToString()
				: value is TextSettingValue ? ((TextSettingValue)value).Value : ((StaticTextSettingValue)value).Text;
		}

		/// <summary>Sets, applies, and reads the values back from a new plug-in on the same device.</summary>
		private void RoundTrip(IDeviceFamilyFactoryPart factory, int pid, string path, Dictionary<string, object> values)
		{
			IDevicePlugin plugin = Create(factory, pid, path);
			foreach (var v in values)
				Set(plugin, v.Key, v.Value);
			// Changes pending before the apply and none after it show that ApplySettings took
			// every set value.
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			// A fresh plug-in on the same path has to read the values back, so they cannot come
			// from the first plug-in's memory.
			IDevicePlugin again = Create(factory, pid, path);
			foreach (var v in values)
				Assert.Equal(v.Value.ToString(), Value(again, v.Key));
		}

		[Fact]
		public void Biz1500SettingsAreWrittenOnceTheDeviceIsIdleAndReadByANewPlugin()
		{
			string path = Devices("1500|1.2.0")[0];
			var values = new Dictionary<string, object> { { "Tone setting", "Bass" }, { "Mute reminder tone", true }, { "Softphone integration", true } };
			IDevicePlugin plugin = Create(biz1500, 0x1500, path);
			foreach (var v in values)
				Set(plugin, v.Key, v.Value);
			// Assert.Throws needs exactly Exception, not a subclass. Before the device event sent
			// below, the apply fails with this message.
			Assert.Contains("not in a state", Assert.Throws<Exception>(() => plugin.ApplySettings()).Message);
			// A failed apply leaves the changes pending.
			Assert.True(plugin.HasUnsavedChanges());
			plugin.Dispose();

			// Once this event is sent to the same path, the round trip's apply goes through.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x50, 1);
			RoundTrip(biz1500, 0x1500, path, values);
		}

		[Fact]
		public void Link260SettingsAreWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0260|1.6.0")[0];
			// The LINK 260 gets the same event as the BIZ 1500 before its round trip.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x50, 1);
			RoundTrip(link230260, 0x260, path, new Dictionary<string, object>
			{
				{ "Cross button tap action", "Push to talk" }, { "Voice mail number", "+4512345678" },
				{ "Preferred softphone", "None (Audio only)" }, { "Mute reminder tone", true }
			});
		}

		[Fact]
		public void Link265SettingsAreWrittenToTheDeviceAndReadByANewPlugin()
		{
			string path = Devices("0265|1.1.0")[0];
			// The LINK 265 gets no such event before its round trip.
			RoundTrip(link265, 0x265, path, new Dictionary<string, object>
			{
				{ "Button sounds", true }, { "Triangle button tap action", "Custom button 2" }, { "Preferred softphone", "Standard softphone" }
			});
		}

		[Fact]
		public void AProtectedPressActionStaysLockedAndKeepsItsValueWhenTheTapActionChanges()
		{
			string[] paths = Devices("0265|1.1.0", "0260|1.6.0");
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x10, 0x50, 1);
			foreach (var device in new[] { Tuple.Create(link265, 0x265, paths[0]), Tuple.Create(link230260, 0x260, paths[1]) })
			{
				// Stores Answer/end call as the press action first.
				RoundTrip(device.Item1, device.Item2, device.Item3, new Dictionary<string, object> { { "Cross button press action", "Answer/end call" } });
				IDevicePlugin plugin = Create(device.Item1, device.Item2, device.Item3);
				// Protected ids are taken in with the settings, so a second
				// UpdateSettingsFromDevice is needed after giving 3670.
				plugin.ProtectedParameterIds = new List<int> { 3670 };
				plugin.UpdateSettingsFromDevice();
				// Changing the tap action must leave the press action protected, disabled and
				// holding its stored value.
				Set(plugin, "Cross button tap action", "Mute microphone");
				Assert.True(Find(plugin, "Cross button press action").IsProtected);
				Assert.False(Find(plugin, "Cross button press action").Enabled);
				Assert.Equal("Answer/end call", Value(plugin, "Cross button press action"));
				plugin.ApplySettings();
				// After the apply, a new plug-in still reads the stored press action from the
				// device.
				Assert.Equal("Answer/end call", Value(Create(device.Item1, device.Item2, device.Item3), "Cross button press action"));
			}
		}

		[Fact]
		public void AStoredSoftphoneThatIsNoLongerOfferedGivesWayToALyncOneWhenOnlyLyncSoftphonesAreOffered()
		{
			IDevicePlugin plugin = Create(biz1500, 0x1500, Devices("1500|1.2.0")[0]);
			// Replacing the offered softphones with two Lync ones and no Skype switches the
			// preferred softphone to the first of them, with no further read.
			plugin.AvailableSoftphones = new List<SoftphoneInfo>
			{
				new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Lync A", IsLyncSoftphone = true },
				new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Lync B", IsLyncSoftphone = true }
			};
			Assert.Equal("Lync A", Value(plugin, "Preferred softphone"));
		}

		[Fact]
		public void TheProductIdChoosesLink230OrLink260SettingsAndTheNameTagComesWithFirmware150()
		{
			// Two LINK 230 units on either side of firmware 1.5.0 and a LINK 260 below it, all
			// served by one factory.
			string[] paths = Devices("0230|1.4.9", "0230|1.5.0", "0260|1.4.9");
			IDevicePlugin old230 = Create(link230260, 0x230, paths[0]);
			Assert.Equal("Fenlario LINK 230", old230.ProductName);
			// The LINK 230 gets only General and Product Information, while the LINK 260 also gets
			// the softphone and button groups.
			Assert.Equal(new[] { "General", "Product Information" }, old230.Settings.SettingsGroups.Select(g => g.Name));
			Assert.DoesNotContain("Name tag", old230.Settings.SettingsGroups.SelectMany(g => g.Settings).Select(s => s.Name));

			IDevicePlugin old260 = Create(link230260, 0x260, paths[2]);
			Assert.Equal("Fenlario LINK 260", old260.ProductName);
			Assert.Equal(new[] { "General", "Softphone (PC)", "Button Configuration", "Product Information" }, old260.Settings.SettingsGroups.Select(g => g.Name));
			Assert.DoesNotContain("Name tag", old260.Settings.SettingsGroups.SelectMany(g => g.Settings).Select(s => s.Name));

			// From firmware 1.5.0 the name tag exists as a text setting, so Set gives it a
			// TextSettingValue.
			RoundTrip(link230260, 0x230, paths[1], new Dictionary<string, object> { { "Name tag", "Desk 12" } });
		}
	}
}
