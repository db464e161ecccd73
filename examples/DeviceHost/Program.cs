// Example device host: does the host program's part for the device plug-ins (the host itself is not in
// the repo). It MEF-loads every IDeviceFamilyFactoryPart from the plug-in folders given on the command
// line, builds an identifier for each simulated attached device (and for --offline / --update devices),
// lets the first factory that accepts it create the plug-in, and then runs typed commands from stdin.
// Usage: DeviceHost.exe <plug-in folder>... [--offline VID:PID[:serial[:firmware]]] [--update VID:PID]
//        [--softphone name] [--device-value N:MAIN:SUB:HEXBYTES] [--child-type N:MAJOR:SUB]
//        (ids hex, types decimal; type "help" for the commands)
// --device-value and the "device" command act on the simulated device N (the USB driver stand-in):
// a value the device holds before the plug-ins start, and an event, removal or return of the device.
// --child-type gives headset N (one behind a base) the major type and sub type the real host learns from the base.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AudioLinkFeatureInterface;
using BatteryStatusFeatureInterface;
using BluetoothDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface;
using BluetoothLowEnergyDongleFeatureInterface.Types;
using CommunicationLinkFeatureInterface;
using ConnectedHeadsetFeatureInterface;
using CustomNameFeatureInterface;
using DeviceFamilyFactoryPartInterface;
using DevicePluginInterface;
using DevicePluginInterface.Settings;
using DiagnosticsDataFeatureInterface;
using DockableHeadsetFeatureInterface;
using FirmwareUpdateFeatureInterface;
using FirmwareUpdateOtaFeatureInterface;
using SimulatedDevices;
using UsbHidDeviceIdentifierEx;

namespace DeviceHost
{
	internal static class Program
	{
		private const string Help = "commands: list | show N | read N | set N SETTING VALUE | apply N | invoke N SETTING | reset N\n" +
			"  password N (clear the device password) | features N | feature N CommunicationLink|AudioLink|AutoPairing true|false\n" +
			"  bluetooth N pairing|clear|pairmode|connect|disconnect | bluetooth N search [MS] | bluetooth N pair|connect|disconnect|delete ADDRESS\n" +
			"  wait MS | quit\n" +
			"  device N event MAIN SUB HEXBYTES | device N remove | device N attach   (simulated device N)\n" +
			"  (N = device number from list; SETTING = id or name; quote words with spaces)";

		private class Entry { public int Number; public string Name; public DeviceIdentifier Id; public IDeviceFamilyFactoryPart Factory; public IDevicePlugin Plugin; }

		private static readonly List<Entry> devices = new List<Entry>();

		private static int Main(string[] args)
		{
			// The plug-ins build pack:// image URIs; without WPF the scheme must be registered.
			UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
			// The suite's installer makes the folder the plug-ins keep their PC-side settings in.
			Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenlario", "Direct"));
			var catalog = new AggregateCatalog();
			var softphones = new List<SoftphoneInfo>();
			var extra = new List<Entry>();
			var values = new List<string[]>();
			var childTypes = new List<string[]>();
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--offline" && i + 1 < args.Length)
				{
					string[] f = args[++i].Split(':');
					extra.Add(new Entry { Name = "offline " + args[i], Id = new OfflineDeviceIdentifier
					{
						VendorId = Hex(f[0]), ProductId = Hex(f[1]), SerialNumber = f.Length > 2 ? f[2] : null,
						SupportsFirmwareVersion = f.Length > 3, FirmwareVersion = f.Length > 3 ? new Version(f[3]) : null
					} });
				}
				else if (args[i] == "--update" && i + 1 < args.Length)
				{
					string[] f = args[++i].Split(':');
					extra.Add(new Entry { Name = "update mode " + args[i], Id = new UsbDeviceIdentifier { VendorId = Hex(f[0]), ProductId = Hex(f[1]) } });
				}
				else if (args[i] == "--device-value" && i + 1 < args.Length)
					values.Add(args[++i].Split(':'));
				else if (args[i] == "--child-type" && i + 1 < args.Length)
					childTypes.Add(args[++i].Split(':'));
				else if (args[i] == "--softphone" && i + 1 < args.Length)
				{
					// The real host builds this list from the softphone parts; the id is derived from the name so it stays the same between runs.
					string name = args[++i];
					softphones.Add(new SoftphoneInfo { Id = new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name))), Name = name });
				}
				else if (!Directory.Exists(args[i]))
				{
					Console.Error.WriteLine("no plug-in folder " + args[i]);
					return 1;
				}
				else
				{
					// DirectoryCatalog needs an absolute path (a relative one is taken against the exe's folder).
					catalog.Catalogs.Add(new DirectoryCatalog(Path.GetFullPath(args[i])));
				}
			}
			var factories = new CompositionContainer(catalog).GetExportedValues<IDeviceFamilyFactoryPart>().ToList();
			Console.WriteLine("{0} device family part(s) loaded", factories.Count);

			List<SimulatedDevice> attached = SimulatedDeviceList.Load();
			foreach (SimulatedDevice d in attached)
				devices.Add(new Entry { Number = devices.Count + 1, Name = d.Name + " " + d.Path, Id = Identifier(d, attached) });
			foreach (string[] t in childTypes)
			{
				var child = devices[int.Parse(t[0]) - 1].Id as ChildDeviceIdentifier;
				if (child == null)
				{
					Console.Error.WriteLine("device {0} is not behind a base", t[0]);
					return 1;
				}
				child.ChildDeviceMajorType = int.Parse(t[1]);
				child.ChildDeviceSubType = int.Parse(t[2]);
			}
			// The driver stand-in knows the simulated devices once a driver instance has read the list.
			using (new PelleNex.GNDeviceInterface(false, null, null, null, null, null, null, 0, 0))
				foreach (string[] v in values)
					Simulate(attached[int.Parse(v[0]) - 1].Path, new[] { "event", v[1], v[2], v.Length > 3 ? v[3] : "" });
			// --offline / --update devices are numbered from 101, so the simulated devices' list can grow.
			for (int i = 0; i < extra.Count; i++)
				extra[i].Number = 101 + i;
			devices.AddRange(extra);
			foreach (Entry e in devices)
				Attach(e, factories, softphones);
			List();

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				string[] w = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Cast<Match>().Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
				if (w.Length == 0 || w[0].StartsWith("#"))
					continue;
				Console.WriteLine("> " + line.Trim());
				if (w[0] == "quit")
					break;
				try
				{
					Run(w);
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + e.GetBaseException().Message);
				}
			}
			foreach (Entry e in devices.Where(e => e.Plugin != null))
				e.Plugin.Dispose();
			return 0;
		}

		private static int Hex(string s)
		{
			return Convert.ToInt32(s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? s.Substring(2) : s, 16);
		}

		/// <summary>A live HID device gets the extended identifier (its top-level collections), a headset behind a base a child identifier.</summary>
		private static DeviceIdentifier Identifier(SimulatedDevice d, List<SimulatedDevice> all)
		{
			Version fw;
			Version.TryParse(d.FirmwareVersion, out fw);
			string instanceId = string.Format(@"HID\VID_{0:X4}&PID_{1:X4}\{2}", d.VendorId, d.ProductId, d.SerialNumber);
			SimulatedDevice parent = all.FirstOrDefault(p => p.Path == d.ParentPath);
			if (parent != null)
			{
				var child = new ChildDeviceIdentifierEx.ChildDeviceIdentifierEx
				{
					ChildDeviceName = d.Name, ChildDeviceSerialNumber = d.SerialNumber, ParentDeviceName = parent.Name,
					ParentDeviceProductId = parent.ProductId, ParentDeviceSerialNumber = parent.SerialNumber, ParentDeviceUsbDevicePath = parent.Path,
					ParentDeviceVendorId = parent.VendorId, ParentDeviceInstanceId = string.Format(@"HID\VID_{0:X4}&PID_{1:X4}\{2}", parent.VendorId, parent.ProductId, parent.SerialNumber)
				};
				Version.TryParse(parent.FirmwareVersion, out fw);
				child.ParentDeviceFirmwareVersion = fw;
				foreach (int page in parent.UsagePages)
					child.ParentDeviceTopLevelCollections.Add(new ChildDeviceIdentifierEx.TopLevelCollection
					{
						VendorId = parent.VendorId, ProductId = parent.ProductId, Name = parent.Name, FirmwareVersion = fw, SerialNumber = parent.SerialNumber,
						DevicePath = parent.TopLevelCollectionPath(page), MainUsagePage = page, ParentDeviceInstanceId = child.ParentDeviceInstanceId
					});
				return child;
			}
			var id = new UsbHidDeviceIdentifierEx.UsbHidDeviceIdentifierEx
			{
				VendorId = d.VendorId, ProductId = d.ProductId, ProductName = d.Name, FirmwareVersion = fw,
				SerialNumber = d.SerialNumber, DevicePath = d.Path, DeviceInstanceId = instanceId
			};
			foreach (int page in d.UsagePages)
				id.TopLevelCollections.Add(new TopLevelCollection
				{
					VendorId = d.VendorId, ProductId = d.ProductId, Name = d.Name, FirmwareVersion = fw, SerialNumber = d.SerialNumber,
					DevicePath = d.TopLevelCollectionPath(page), MainUsagePage = page, ParentDeviceInstanceId = instanceId
				});
			return id;
		}

		private static void Attach(Entry e, List<IDeviceFamilyFactoryPart> factories, List<SoftphoneInfo> softphones)
		{
			e.Factory = factories.FirstOrDefault(f => f.CanCreateInstance(e.Id));
			if (e.Factory == null)
				return;
			try
			{
				e.Plugin = e.Factory.CreateInstance(e.Id);
				if (e.Plugin == null)
					return;
				int n = e.Number;
				e.Plugin.PropertyChanged += (s, a) => { if (a.PropertyName != "Settings") Console.WriteLine("[#{0} {1} changed]", n, a.PropertyName); };
				e.Plugin.ExceptionFromWorkerThread += (s, x, critical) => Console.WriteLine("[#{0} worker exception{1}: {2}]", n, critical ? " (critical)" : "", x.Message);
				// A device in firmware update mode only offers the update: it has no settings.
				var update = e.Plugin as IFirmwareUpdateFeature;
				if (update != null && update.IsInFirmwareUpdateMode)
					return;
				e.Plugin.AvailableSoftphones = softphones;
				e.Plugin.ProtectedParameterIds = new List<int>();
				e.Plugin.UpdateSettingsFromDevice();
			}
			catch (Exception x)
			{
				Console.WriteLine("{0}: {1}", e.Name, x.GetBaseException().Message);
			}
		}

		private static void List()
		{
			foreach (Entry e in devices)
			{
				Console.WriteLine("#{0} {1} [{2}] -> {3}", e.Number, e.Name, e.Id.GetType().Name,
					e.Factory == null ? "no plug-in" : string.Format("{0} {1}{2}", e.Factory.GetType().Assembly.GetName().Name, e.Factory.Id, e.Plugin == null ? " (not created)" : ": " + e.Plugin.ProductName));
			}
		}

		private static void Run(string[] w)
		{
			if (w[0] == "list") { List(); return; }
			if (w[0] == "wait") { System.Threading.Thread.Sleep(int.Parse(w[1])); return; }
			if (w[0] == "help" || w.Length < 2) { Console.WriteLine(Help); return; }
			if (w[0] == "device") { Simulate(SimulatedDeviceList.Load()[int.Parse(w[1]) - 1].Path, w.Skip(2).ToArray()); return; }
			IDevicePlugin p = devices.Where(e => e.Number == int.Parse(w[1])).Select(e => e.Plugin).FirstOrDefault();
			if (p == null)
				throw new InvalidOperationException("no plug-in for device " + w[1]);
			switch (w[0])
			{
				case "show": Show(p); break;
				case "read": p.UpdateSettingsFromDevice(); Show(p); break;
				case "set": p.SetSetting(Find(p, w[2]).Id, Parse(Find(p, w[2]), w[3])); Console.WriteLine("unsaved changes: {0}", p.HasUnsavedChanges()); break;
				case "apply": p.ApplySettings(); Console.WriteLine("unsaved changes: {0}", p.HasUnsavedChanges()); break;
				case "invoke": p.Invoke(Find(p, w[2]).Id); break;
				case "reset":
					if (!p.SupportsResetSettingsToDefaultValues)
						throw new InvalidOperationException("the plug-in does not support reset");
					p.ResetSettingsToDefaultValues();
					break;
				case "password": p.ResetDevicePassword(); break;
				case "features": Features(p); break;
				case "bluetooth": Bluetooth(p, w[2], w.Length > 3 ? w[3] : null); break;
				case "feature":
					bool on = Bool(w[3]);
					if (w[2] == "CommunicationLink" && p is ICommunicationLinkFeature) ((ICommunicationLinkFeature)p).CommunicationLink = on;
					else if (w[2] == "AudioLink" && p is IAudioLinkFeature) ((IAudioLinkFeature)p).AudioLink = on;
					else if (w[2] == "AutoPairing" && p is IBluetoothDongleFeature) ((IBluetoothDongleFeature)p).AutoPairing = on;
					else throw new InvalidOperationException("the plug-in has no settable feature " + w[2]);
					break;
				default: Console.WriteLine(Help); break;
			}
		}

		/// <summary>The dongle jobs: its pairing list, a search, and pairing, connecting or forgetting one address or the dongle's headset.</summary>
		private static void Bluetooth(IDevicePlugin p, string job, string address)
		{
			var dongle = p as IBluetoothDongleFeature;
			var le = p as IBluetoothLowEnergyDongleFeature;
			if (dongle == null || le == null || !le.SupportsBluetoothDeviceScanner)
				throw new InvalidOperationException("the plug-in is no Bluetooth dongle");
			IBluetoothDeviceScannerFeature scanner = le.BluetoothDeviceScanner;
			switch (address == null || job == "search" ? job : job + " address")
			{
				case "pairing":
					Console.WriteLine("auto pairing {0}; headset connected {1}", dongle.AutoPairing, dongle.IsChildConnected);
					foreach (BluetoothDeviceInfo d in scanner.PairingList)
						Console.WriteLine("  {0} {1} {2} (GNP address {3})", d.BluetoothAddress, d.BluetoothName, d.ConnectionInfo.ConnectionState, d.ConnectionInfo.GnpAddress);
					break;
				case "search":
					scanner.StartSearch(SearchType.Classic, scanner.DefaultSearchTimeout);
					System.Threading.Thread.Sleep(address == null ? 1000 : int.Parse(address));
					foreach (SearchResultInfo r in scanner.DeviceSearchResults)
						Console.WriteLine("  found {0} {1} rssi {2}", r.BluetoothAddress, r.BluetoothName, r.Rssi);
					Console.WriteLine("searching {0}", scanner.IsSearching);
					break;
				case "clear": dongle.ClearPairingList(); break;
				case "pairmode": dongle.EnterPairingMode(); break;
				case "connect": dongle.BluetoothConnect(); break;
				case "disconnect": dongle.BluetoothDisconnect(); break;
				case "pair address": le.PairAddress(address, false); break;
				case "connect address": le.ConnectAddress(address, false); break;
				case "delete address": le.DeletePairingListRecord(address); break;
				case "disconnect address":
					BluetoothDeviceInfo paired = scanner.PairingList.FirstOrDefault(d => d.BluetoothAddress == address);
					if (paired == null)
						throw new ArgumentException(address + " is not in the pairing list");
					le.DisconnectAddress(address, false, paired.ConnectionInfo.GnpAddress);
					break;
				default: throw new ArgumentException("no Bluetooth job " + job);
			}
		}

		private static void Simulate(string path, string[] w)
		{
			byte[] data = Enumerable.Range(0, (w.Length > 3 ? w[3] : "").Length / 2).Select(i => Convert.ToByte(w[3].Substring(2 * i, 2), 16)).ToArray();
			bool done = w[0] == "remove" ? PelleNex.GNDeviceInterface.Remove(path) : w[0] == "attach" ? PelleNex.GNDeviceInterface.Attach(path)
				: PelleNex.GNDeviceInterface.SendEvent(path, (byte)Hex(w[1]), (byte)Hex(w[2]), data);
			// The HID headset stand-in of the newer plug-ins sends it too, as a GN protocol packet (the sub-command first).
			if (w[0] == "event")
				UsbHidDevice.UsbHidDevice.SimulateEvent(path, (byte)Hex(w[1]), new[] { (byte)Hex(w[2]) }.Concat(data).ToArray());
			if (!done)
				Console.WriteLine("simulated device {0}: not done", path);
		}

		private static IEnumerable<Setting> AllSettings(IDevicePlugin p)
		{
			return ((IEnumerable<SettingsGroup>)p.Settings.SettingsGroups ?? new SettingsGroup[0]).SelectMany(g => g.Settings);
		}

		private static Setting Find(IDevicePlugin p, string key)
		{
			Guid id;
			bool isId = Guid.TryParse(key, out id);
			Setting s = AllSettings(p).FirstOrDefault(x => isId ? x.Id == id : string.Equals(x.Name, key, StringComparison.OrdinalIgnoreCase));
			if (s == null)
				throw new ArgumentException("no setting " + key);
			return s;
		}

		/// <summary>A new value of the setting's own kind: values are immutable, so every change passes a new instance.</summary>
		private static IBaseSettingValue Parse(Setting s, string text)
		{
			var list = s.Value as ListSettingValue;
			if (list != null)
			{
				string chosen = list.Values.FirstOrDefault(v => string.Equals(v, text, StringComparison.OrdinalIgnoreCase));
				if (chosen == null)
					throw new ArgumentException(string.Format("'{0}' is not one of: {1}", text, string.Join(" | ", list.Values)));
				return new ListSettingValue(list.Values.ToList(), chosen);
			}
			if (s.Value is BoolSettingValue)
				return new BoolSettingValue(Bool(text));
			var t = s.Value as TextSettingValue;
			if (t != null)
				return new TextSettingValue(text, t.MinLength, t.MaxLength, t.RegexPattern, t.RegexPatternErrorMessage);
			throw new ArgumentException(s.Name + " cannot be set (" + s.Value.GetType().Name + ")");
		}

		private static bool Bool(string text)
		{
			return text == "on" || text == "1" || (text != "off" && text != "0" && bool.Parse(text));
		}

		private static string Text(IBaseSettingValue v)
		{
			if (v is ListSettingValue) return string.Format("{0}   [{1}]", ((ListSettingValue)v).Value, string.Join(" | ", ((ListSettingValue)v).Values));
			if (v is BoolSettingValue) return ((BoolSettingValue)v).Value.ToString();
			if (v is TextSettingValue) return "\"" + ((TextSettingValue)v).Value + "\"";
			if (v is StaticTextSettingValue) return ((StaticTextSettingValue)v).Text;
			if (v is ButtonSettingValue) return "<button " + ((ButtonSettingValue)v).ButtonText + ">";
			return v == null ? "<null>" : v.GetType().Name;
		}

		private static void Show(IDevicePlugin p)
		{
			Console.WriteLine("product {0}; audio name {1}; serial {2}; firmware {3}; busy {4}; softphone in focus {5}",
				p.ProductName, p.HasAudioName ? p.AudioName : "-", p.SupportsSerialNumber ? p.SerialNumber : "-",
				p.SupportsFirmwareVersion ? p.FirmwareVersion + "" : "-", p.IsBusy, p.SoftphoneInFocus);
			if (p.Settings == null)
				return;
			Console.WriteLine("image {0}; has settings {1}; for this firmware {2}; reset supported {3}; unsaved {4}",
				p.ThumbnailImageUri, p.Settings.HasSettings, p.Settings.SupportsSettingsForCurrentFirmwareVersion, p.SupportsResetSettingsToDefaultValues, p.HasUnsavedChanges());
			foreach (SettingsGroup g in (IEnumerable<SettingsGroup>)p.Settings.SettingsGroups ?? new SettingsGroup[0])
			{
				Console.WriteLine("  [{0}]", g.Name);
				foreach (Setting s in g.Settings)
					Console.WriteLine("    {0} {1} = {2}{3}{4}{5}", s.Id, s.Name, Text(s.Value), s.Enabled ? "" : " (disabled)", s.IsProtected ? " (protected)" : "", s.CanInvoke ? " (invoke)" : "");
			}
		}

		private static void Features(IDevicePlugin p)
		{
			var fw = p as IFirmwareUpdateFeature;
			if (fw != null)
				Console.WriteLine("firmware update: check URL {0}; in update mode {1}; can start {2}", fw.SupportsFirmwareUpdateCheckUrl ? fw.FirmwareUpdateCheckUrl + "" : "-", fw.IsInFirmwareUpdateMode, fw.CanStartFirmwareUpdate);
			var ota = p as IFirmwareUpdateOtaFeature;
			if (ota != null)
				Console.WriteLine("firmware update over the air: check URL {0}", ota.SupportsFirmwareUpdateOtaCheckUrl ? ota.FirmwareUpdateOtaCheckUrl + "" : "-");
			var battery = p as IBatteryStatusFeature;
			if (battery != null)
				Console.WriteLine(battery.BatteryStatus == null ? "battery: -" : string.Format("battery: {0}% charging {1} low {2}", battery.BatteryStatus.PercentageLevel, battery.BatteryStatus.Charging, battery.BatteryStatus.BatteryLow));
			if (p is IDockableHeadsetFeature)
				Console.WriteLine("headset docked: {0}", ((IDockableHeadsetFeature)p).IsHeadsetDocked);
			if (p is IConnectedHeadsetFeature)
				Console.WriteLine("headset connected: {0}", ((IConnectedHeadsetFeature)p).IsHeadsetConnected);
			var link = p as ICommunicationLinkFeature;
			if (link != null)
				Console.WriteLine("communication link: {0}; show control {1}; can set {2}", link.CommunicationLink, link.ShowCommunicationLinkControl, link.CanSetCommunicationLink);
			var audio = p as IAudioLinkFeature;
			if (audio != null)
				Console.WriteLine("audio link: {0}; show control {1}; can set {2}", audio.AudioLink, audio.ShowAudioLinkControl, audio.CanSetAudioLink);
			if (p is ICustomNameFeature)
				Console.WriteLine("custom name: {0}", ((ICustomNameFeature)p).CustomName);
			var diagnostics = p as IDiagnosticsDataFeature;
			if (diagnostics != null)
				Console.WriteLine("diagnostics:\n  " + string.Join("\n  ", diagnostics.DiagnosticsData ?? new List<string>()));
		}
	}
}
