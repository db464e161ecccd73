/*
 * Drives the BIZ 2400 / LINK 280 plug-in, taken from its assembly's single MEF export, on
 * simulated headsets. Headsets writes their list and sends their function names. Create keeps
 * every plug-in for Dispose and skips the softphone setup and settings read for a plug-in in
 * firmware update mode. Dispose also restores both environment variables and deletes the temporary
 * folder. One test applies buttons, softphone and IntelliTone and reads them back through a new
 * plug-in. The other checks which identifiers the factory takes and how firmware 1.40.0, 1.39.0
 * and 1.20.0 shape the button group.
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
	/// <summary>The BIZ 2400 / LINK 280 plug-in (008) as the host drives it on simulated headsets (GN protocol command 0x08, see its DeviceParameters.xml).</summary>
	[Collection("DevicePlugins")]
	public class Biz2400Tests : IDisposable
	{
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "biz2400-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };
		private static readonly IDeviceFamilyFactoryPart factory =
			new CompositionContainer(new AssemblyCatalog(typeof(BIZ2400_LINK280.FamilyFactory).Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();

		public Biz2400Tests()
		{
			Directory.CreateDirectory(folder);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
			if (!UriParser.IsKnownScheme("pack"))
				UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
		}

		public void Dispose()
		{
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		/// <summary>Writes a list of headsets (product id, firmware) and returns their paths; each offers the mobile, mic mute and hook functions, with their names.</summary>
		private string[] Headsets(params string[] pidAndFirmware)
		{
			string[] paths = pidAndFirmware.Select(p => @"\\?\hid#" + Guid.NewGuid().ToString("N").Substring(0, 8) + "#0").ToArray();
			string file = Path.Combine(folder, "devices.txt");
			// Each entry is "pid:firmware". For example, "2401:1.39.0" writes
			// "<path>|0B0E|2401|FF00|BIZ 2401|1.39.0|2401A1B2C3D4E5" and a newline. Every path
			// gets its own random prefix and index 0.
			File.WriteAllText(file, string.Concat(pidAndFirmware.Select((p, i) => string.Format("{0}|0B0E|{1}|FF00|BIZ {1}|{2}|{1}A1B2C3D4E5\n", paths[i], p.Split(':')[0], p.Split(':')[1]))));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			// Built and dropped at once, after the variable names the file and before any event
			// reaches the paths.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			var names = new Dictionary<byte, string> { { 0x50, "No function" }, { 0x51, "Hook" }, { 0x52, "Mic mute" }, { 0x54, "Mobile" } };
			foreach (string path in paths)
			{
				PelleNex.GNDeviceInterface.SendEvent(path, 0x08, 0x73, 4, 2, 1);
				foreach (var name in names)
					PelleNex.GNDeviceInterface.SendEvent(path, 0x08, name.Key, System.Text.Encoding.ASCII.GetBytes(name.Value + "\0"));
			}
			return paths;
		}

		private static UsbHidDeviceIdentifier Hid(int pid, string path = null)
		{
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = 0xB0E, ProductId = pid, DevicePath = path };
		}

		private IDevicePlugin Create(DeviceIdentifier id)
		{
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			// The cast throws if the plug-in lacks IFirmwareUpdateFeature. A plug-in in update
			// mode is returned with no softphones and no settings read.
			if (((IFirmwareUpdateFeature)plugin).IsInFirmwareUpdateMode)
				return plugin;
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype };
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			// Unlike Single, First lets a repeated name pass and takes the first match, though a
			// missing name still throws.
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).First(s => s.Name == name);
		}

		private static void Set(IDevicePlugin plugin, string name, string value)
		{
			Setting setting = Find(plugin, name);
			// This works only for list settings, and the value is not checked against the offered
			// ones.
			plugin.SetSetting(setting.Id, new ListSettingValue(((ListSettingValue)setting.Value).Values.ToList(), value));
		}

		private static string Value(IDevicePlugin plugin, string name)
		{
			return ((ListSettingValue)Find(plugin, name).Value).Value;
		}

		private static string Groups(IDevicePlugin plugin)
		{
			// Joining the group names lets one assertion check both which groups exist and their
			// order.
			return string.Join(",", plugin.Settings.SettingsGroups.Select(g => g.Name));
		}

		[Fact]
		public void AppliedButtonsAndSoftphoneAreReadByANewPluginAndTheMobileFunctionShowsTheBluetoothGroup()
		{
			string path = Headsets("2400:1.40.0")[0];
			IDevicePlugin plugin = Create(Hid(0x2400, path));
			Assert.Equal("Headset,Softphone (PC),Button Configuration,Product Information", Groups(plugin));
			Set(plugin, "Left soft button function", "Mobile");
			Set(plugin, "Preferred softphone", "Skype");
			Set(plugin, "Audio protection (IntelliTone)", "Level 2: 4 to 8 hours talk time a day");
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0x2400, path));
			Assert.Equal("Mobile", Value(again, "Left soft button function"));
			Assert.Equal("Level 2: 4 to 8 hours talk time a day", Value(again, "Audio protection (IntelliTone)"));
			// Choosing Skype by name shows up as Skype's id in SoftphoneInFocus.
			Assert.Equal(skype.Id, again.SoftphoneInFocus);
			// The Bluetooth group appears once Mobile is assigned to a button and applied.
			Assert.Equal("Headset,Softphone (PC),Button Configuration,Bluetooth,Product Information", Groups(again));
			// Only checks that invoking the pairing action does not throw.
			again.Invoke(Find(again, "Enter pairing mode").Id);
		}

		[Fact]
		public void TopAndBottomButtonsComeWithFirmware140AndOlderFirmwareGetsTheUnsupportedPage()
		{
			// Both ids are accepted as HID, plain USB and offline identifiers.
			foreach (int pid in new[] { 0x2400, 0x2401 })
				Assert.True(factory.CanCreateInstance(Hid(pid)) && factory.CanCreateInstance(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = pid })
					&& factory.CanCreateInstance(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = pid }), pid.ToString("X"));
			// Either acceptance fails the test: a neighbouring id, or an offline identifier
			// without a vendor.
			Assert.False(factory.CanCreateInstance(Hid(0x2402)) || factory.CanCreateInstance(new OfflineDeviceIdentifier { ProductId = 0x2400 }));

			string[] paths = Headsets("2400:1.40.0", "2401:1.39.0", "2401:1.20.0");
			// Takes the first word of each button setting's name, in order, and Single throws if
			// the group is missing.
			Func<IDevicePlugin, string> buttons = p => string.Join(",", p.Settings.SettingsGroups.Single(g => g.Name == "Button Configuration").Settings.Select(s => s.Name.Split(' ')[0]));
			Assert.Equal("Top,Left,Right,Bottom", buttons(Create(Hid(0x2400, paths[0]))));
			Assert.Equal("Left,Right", buttons(Create(Hid(0x2401, paths[1]))));
			IDevicePlugin unsupported = Create(Hid(0x2401, paths[2]));
			// Firmware 1.20.0 is flagged unsupported, and only the softphone and product
			// information groups remain, while the product name still comes through.
			Assert.False(unsupported.Settings.SupportsSettingsForCurrentFirmwareVersion);
			Assert.Equal("Softphone (PC),Product Information", Groups(unsupported));
			Assert.Equal("Fenlario BIZ 2400 Duo USB MS", unsupported.ProductName);
		}
	}
}
