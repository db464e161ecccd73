/*
 * Drives the factory of one plug-in assembly against simulated bases listed in a text file, in a
 * host's order: create, offer softphones and protected ids, then read settings. Bases writes the
 * list and, for value pack 3 bases, queues protocol events on each path before any plug-in opens
 * it. Tests apply settings on one plug-in and read them through a new plug-in, or through a
 * plug-in for another product id, and check groups, protection and reset. Create records every
 * plug-in so Dispose can release it, then Dispose restores the environment and deletes the
 * temporary folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using CommunicationLinkFeatureInterface;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;
using Xunit;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>The PRO 94x0 plug-in (041) as the host drives it on simulated bases (GN protocol command 0x41, see its DeviceParameters.xml).</summary>
	[Collection("DevicePlugins")]
	public class Pro94x0Tests : IDisposable
	{
		/// <summary>
		/// Captured at construction and restored in Dispose, because environment variables are
		/// process-wide.
		/// </summary>
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "pro94x0-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		/// <summary>
		/// Two softphones are offered, so a chosen one other than the first can be told apart from
		/// the first-offered one; their ids are new on each run.
		/// </summary>
		private static readonly SoftphoneInfo skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };
		private static readonly SoftphoneInfo teams = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Teams" };
		/// <summary>
		/// Composed once per class; Single throws unless the assembly exports exactly one factory
		/// part.
		/// </summary>
		private static readonly IDeviceFamilyFactoryPart factory =
			new CompositionContainer(new AssemblyCatalog(typeof(PRO94X0Family.FamilyFactory).Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();

		public Pro94x0Tests()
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
			// Every recorded plug-in is disposed, including one a test already disposed itself.
			plugins.ForEach(p => p.Dispose());
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, previousList);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfig);
			Directory.Delete(folder, true);
		}

		/// <summary>Writes a list of bases (product ids) and returns their paths; a VP3 base holds value pack 3, an e-hook list and the configuration grant.</summary>
		private string[] Bases(bool vp3, params int[] pids)
		{
			// Each path gets its own random eight-character id and the suffix #0.
			string[] paths = pids.Select(p => @"\\?\hid#" + Guid.NewGuid().ToString("N").Substring(0, 8) + "#0").ToArray();
			string file = Path.Combine(folder, "devices.txt");
			// For pid 0x1061 the line reads path|0B0E|1061|FF00|PRO 1061|4.3.0|1061A1B2C3D4; X4
			// gives four uppercase hex digits.
			File.WriteAllText(file, string.Concat(pids.Select((p, i) => string.Format("{0}|0B0E|{1:X4}|FF00|PRO {1:X4}|4.3.0|{1:X4}A1B2C3D4\n", paths[i], p))));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			// The events are queued after the list is loaded and before any plug-in opens a base;
			// a base written with vp3 false gets none of them.
			if (vp3)
				foreach (string path in paths)
				{
					PelleNex.GNDeviceInterface.SendEvent(path, 0x41, 0xA0, 3, 0, 0, 0);
					PelleNex.GNDeviceInterface.SendEvent(path, 0x41, 0x24, 3, 0, 1, 8);
					PelleNex.GNDeviceInterface.SendEvent(path, 0x41, 0x1C, 1);
				}
			return paths;
		}

		private static UsbHidDeviceIdentifier Hid(int pid, string path = null)
		{
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = 0xB0E, ProductId = pid, DevicePath = path };
		}

		private IDevicePlugin Create(DeviceIdentifier id)
		{
			// No CanCreateInstance check here; the cast below throws if the plug-in lacks the
			// firmware update feature.
			IDevicePlugin plugin = factory.CreateInstance(id);
			plugins.Add(plugin);
			// A base in firmware update mode gets no settings.
			if (((IFirmwareUpdateFeature)plugin).IsInFirmwareUpdateMode)
				return plugin;
			// skype comes first in the list, so it is the first softphone offered.
			plugin.AvailableSoftphones = new List<SoftphoneInfo> { skype, teams };
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		private static Setting Find(IDevicePlugin plugin, string name)
		{
			// First, not Single: a name found in several groups resolves to its first occurrence,
			// while an absent name still throws.
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).First(s => s.Name == name);
		}

		private static void Set(IDevicePlugin plugin, string name, object value)
		{
			Setting setting = Find(plugin, name);
			var list = setting.Value as ListSettingValue;
			// Lists take the exact value text; any other setting is treated as bool, and a value
			// that is not a bool fails the cast.
			plugin.SetSetting(setting.Id, list != null ? (IBaseSettingValue)new ListSettingValue(list.Values.ToList(), (string)value) : new BoolSettingValue((bool)value));
		}

		private static string Value(IDevicePlugin plugin, string name)
		{
			IBaseSettingValue value = Find(plugin, name).Value;
			// Only list and bool settings are handled; a bool reads "True" or "False".
			return value is ListSettingValue ? ((ListSettingValue)value).Value : ((BoolSettingValue)value).Value.ToString();
		}

		[Fact]
		public void AppliedSettingsAreReadByANewPluginAndTheSoftphoneAndLinkControlAreMirroredToTheSiblingId()
		{
			string[] paths = Bases(true, 0x1061, 0x1062);
			IDevicePlugin plugin = Create(Hid(0x1061, paths[0]));
			Set(plugin, "Tone setting", "Bass");
			Set(plugin, "Wireless range", "Low");
			// Not the fallback (the first softphone offered), so the new plug-ins must read what was kept.
			Set(plugin, "Preferred softphone", "Teams");
			Set(plugin, "Manual control of PC audio from Direct Dashboard", true);
			Assert.True(plugin.HasUnsavedChanges());
			plugin.ApplySettings();
			Assert.False(plugin.HasUnsavedChanges());
			// After applying, the plug-in shows the link control.
			Assert.True(((ICommunicationLinkFeature)plugin).ShowCommunicationLinkControl);
			// Disposed before a new plug-in opens the same base.
			plugin.Dispose();

			IDevicePlugin again = Create(Hid(0x1061, paths[0]));
			Assert.Equal("Bass", Value(again, "Tone setting"));
			Assert.Equal("Low", Value(again, "Wireless range"));
			// The focus is the teams id, not that of skype, the first softphone offered.
			Assert.Equal(teams.Id, again.SoftphoneInFocus);

			// A plug-in on the other base, where nothing was set, reads the same softphone and
			// manual control values.
			IDevicePlugin sibling = Create(Hid(0x1062, paths[1]));
			Assert.Equal("Teams", Value(sibling, "Preferred softphone"));
			Assert.Equal("True", Value(sibling, "Manual control of PC audio from Direct Dashboard"));
			Assert.True(((ICommunicationLinkFeature)sibling).ShowCommunicationLinkControl);
		}

		[Fact]
		public void BasicAndPerformanceIdsGetTheirSettingsFromValuePack3AndOlderFirmwareTheUnsupportedPage()
		{
			// Each product id must be accepted as HID, USB and offline identifier; the message
			// shows the failing id in hex.
			foreach (int pid in new[] { 0x1061, 0x1062, 0x1041, 0x1042, 0x1043 })
				Assert.True(factory.CanCreateInstance(Hid(pid)) && factory.CanCreateInstance(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = pid })
					&& factory.CanCreateInstance(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = pid }), pid.ToString("X"));
			// 0x1060 is refused, and so is an offline identifier with no vendor id.
			Assert.False(factory.CanCreateInstance(Hid(0x1060)) || factory.CanCreateInstance(new OfflineDeviceIdentifier { ProductId = 0x1061 }));
			// A USB identifier yields a plug-in in update mode; an offline one yields no settings
			// groups.
			Assert.True(((IFirmwareUpdateFeature)Create(new UsbDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1042 })).IsInFirmwareUpdateMode);
			Assert.Empty(Create(new OfflineDeviceIdentifier { VendorId = 0xB0E, ProductId = 0x1041 }).Settings.SettingsGroups);

			string[] paths = Bases(true, 0x1061, 0x1042);
			// These two events go only to the 0x1042 base, before its plug-in is created.
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x41, 0xA8, 0x00, 0x0C);
			PelleNex.GNDeviceInterface.SendEvent(paths[1], 0x41, 0x1B, 1, 0x09, 0x04);
			// Joins the group names in order with commas, so a whole layout compares as one
			// string.
			Func<IDevicePlugin, string> groups = p => string.Join(",", p.Settings.SettingsGroups.Select(g => g.Name));
			IDevicePlugin basic = Create(Hid(0x1061, paths[0]));
			Assert.Equal("Headset,Base,Softphone (PC),Desk Phone,Product Information", groups(basic));
			IDevicePlugin advanced = Create(Hid(0x1042, paths[1]));
			// The 0x1042 base adds the Mobile Phone group between Desk Phone and Product
			// Information.
			Assert.Equal("Headset,Base,Softphone (PC),Desk Phone,Mobile Phone,Product Information", groups(advanced));
			Assert.Equal("1 (Darkest)", Value(advanced, "Touch screen backlight level"));

			// Without the value pack 3 events the plug-in reports no settings support for the
			// current firmware and keeps two groups.
			string old = Bases(false, 0x1043)[0];
			IDevicePlugin unsupported = Create(Hid(0x1043, old));
			Assert.False(unsupported.Settings.SupportsSettingsForCurrentFirmwareVersion);
			Assert.Equal("Softphone (PC),Product Information", groups(unsupported));
		}

		[Fact]
		public void AResetOnAnAdvancedBaseClearsTheLinkControlKeptForTheOtherTwoIds()
		{
			// Three value pack 3 bases, each sent the same 0x1B event before any plug-in is
			// created.
			string[] paths = Bases(true, 0x1041, 0x1042, 0x1043);
			foreach (string path in paths)
				PelleNex.GNDeviceInterface.SendEvent(path, 0x41, 0x1B, 1, 0x09, 0x04);
			IDevicePlugin plugin = Create(Hid(0x1042, paths[1]));
			Set(plugin, "Preferred softphone", "Teams");
			Set(plugin, "Manual control of PC audio from Direct Dashboard", true);
			// Applied first so the values reach the device, then the reset runs on the 0x1042 base
			// only.
			plugin.ApplySettings();
			plugin.ResetSettingsToDefaultValues();
			// i of 0 and 2 picks product ids 0x1041 and 0x1043 with their paths; a new plug-in on
			// each must read manual control as False.
			foreach (int i in new[] { 0, 2 })
				Assert.Equal("False", Value(Create(Hid(0x1041 + i, paths[i])), "Manual control of PC audio from Direct Dashboard"));
		}

		[Fact]
		public void APasswordProtectsItsSettingsAndRefusesTheResetUntilItIsCleared()
		{
			string path = Bases(true, 0x1061)[0];
			// Sent before Create, so the plug-in reads the base as password protected.
			PelleNex.GNDeviceInterface.SendEvent(path, 0x41, 0x10, 1, 2, 3, 4);
			IDevicePlugin plugin = Create(Hid(0x1061, path));
			// While protected, reset is unsupported, and Wireless range is marked protected while
			// Tone setting is not.
			Assert.False(plugin.SupportsResetSettingsToDefaultValues);
			Assert.True(Find(plugin, "Wireless range").IsProtected);
			Assert.False(Find(plugin, "Tone setting").IsProtected);

			plugin.ResetDevicePassword();
			// Settings are read again so the protection flags follow the cleared password.
			plugin.UpdateSettingsFromDevice();
			Assert.True(plugin.SupportsResetSettingsToDefaultValues);
			Assert.False(Find(plugin, "Wireless range").IsProtected);
			Set(plugin, "Preferred softphone", "Skype");
			plugin.ApplySettings();
			Assert.Equal(skype.Id, plugin.SoftphoneInFocus);
			plugin.ResetSettingsToDefaultValues();
			// After the reset and a fresh read, the focus is Guid.Empty rather than the id of
			// skype.
			plugin.UpdateSettingsFromDevice();
			Assert.Equal(Guid.Empty, plugin.SoftphoneInFocus);
		}
	}
}
