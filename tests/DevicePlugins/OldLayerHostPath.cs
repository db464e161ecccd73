using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using FirmwareUpdateFeatureInterface;

namespace Fenlario.Tests.DevicePlugins
{
	/// <summary>
	/// The host's part for one old-layer plug-in in a test: its MEF-exported factory, a device list of the test's
	/// own (fresh paths, so the simulated stores hold zeros), plug-ins created and read as the host does.
	/// </summary>
	public abstract class OldLayerHostPath : IDisposable
	{
		protected static readonly SoftphoneInfo Skype = new SoftphoneInfo { Id = Guid.NewGuid(), Name = "Skype" };
		private readonly string previousList = Environment.GetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable);
		private readonly string previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
		private readonly string folder = Path.Combine(Path.GetTempPath(), "oldlayer-" + Guid.NewGuid().ToString("N"));
		private readonly List<IDevicePlugin> plugins = new List<IDevicePlugin>();
		protected readonly IDeviceFamilyFactoryPart Factory;

		protected OldLayerHostPath(Type factoryType)
		{
			Factory = new CompositionContainer(new AssemblyCatalog(factoryType.Assembly)).GetExportedValues<IDeviceFamilyFactoryPart>().Single();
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

		/// <summary>Writes the device list (each line "VID|PID|pages|name|firmware|serial[|parent path]") and returns the devices' paths.</summary>
		protected string[] Devices(params string[] lines)
		{
			string[] paths = lines.Select(l => @"\\?\hid#" + Guid.NewGuid().ToString("N").Substring(0, 12) + "#1").ToArray();
			string file = Path.Combine(folder, "devices.txt");
			File.WriteAllLines(file, lines.Select((l, i) => paths[i] + "|" + l));
			Environment.SetEnvironmentVariable(SimulatedDevices.SimulatedDeviceList.EnvironmentVariable, file);
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
			{
			}
			return paths;
		}

		protected static UsbHidDeviceIdentifier Hid(int vid, int pid, string path = null, string serial = null)
		{
			return new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx { VendorId = vid, ProductId = pid, DevicePath = path, SerialNumber = serial };
		}

		/// <summary>Creates the plug-in as the host does and, unless it is in update mode, offers the softphones and reads the device.</summary>
		protected IDevicePlugin Create(DeviceIdentifier id, params SoftphoneInfo[] softphones)
		{
			IDevicePlugin plugin = Factory.CreateInstance(id);
			plugins.Add(plugin);
			var update = plugin as IFirmwareUpdateFeature;
			if (update != null && update.IsInFirmwareUpdateMode)
				return plugin;
			plugin.AvailableSoftphones = softphones.ToList();
			plugin.ProtectedParameterIds = new List<int>();
			plugin.UpdateSettingsFromDevice();
			return plugin;
		}

		protected static Setting Find(IDevicePlugin plugin, string name)
		{
			return plugin.Settings.SettingsGroups.SelectMany(g => g.Settings).Single(s => s.Name == name);
		}

		protected static string Value(IDevicePlugin plugin, string name)
		{
			IBaseSettingValue value = Find(plugin, name).Value;
			if (value is ListSettingValue) return ((ListSettingValue)value).Value;
			if (value is BoolSettingValue) return ((BoolSettingValue)value).Value.ToString();
			return ((StaticTextSettingValue)value).Text;
		}

		/// <summary>Sets a list setting to one of its values, or a switch to true/false.</summary>
		protected static void Set(IDevicePlugin plugin, string name, string value)
		{
			Setting setting = Find(plugin, name);
			var list = setting.Value as ListSettingValue;
			plugin.SetSetting(setting.Id, list != null ? (IBaseSettingValue)new ListSettingValue(list.Values.ToList(), value) : new BoolSettingValue(bool.Parse(value)));
		}
	}
}
