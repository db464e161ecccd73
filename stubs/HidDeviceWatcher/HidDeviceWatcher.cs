// Stand-in for the Windows HID device enumeration and arrival/removal notifications (SetupDi,
// WM_DEVICECHANGE) under the HID telephony API: there is no HID bus here. The attached devices are
// the lines of the shared simulated device list (SimulatedDevices); the file is read again every half
// second, and a line added or removed is a device attached or removed. Lines appended to the file
// "<device list>.input" (path | usage page | usage | 1 or 0, hex) are presses and releases of a
// headset's buttons (UsbHidDevice.SimulateButtonInput), so another process can press them; the
// headset's indicators (LED page 0x08) are written to the trace as the headset shows them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using SimulatedDevices;
using UsbDeviceInfo;

namespace HidDeviceWatcher
{
	public class HidDeviceWatcher : IDisposable
	{
		private static readonly Dictionary<int, string> Indicators = new Dictionary<int, string>
		{
			{ 0x09, "mute" }, { 0x17, "off-hook" }, { 0x18, "ring" }, { 0x19, "message waiting" }, { 0x20, "hold" }, { 0x2A, "busylight" }
		};

		private readonly string file = SimulatedDeviceList.FileName;
		private readonly Dictionary<string, UsbHidDevice.UsbHidDevice> shown = new Dictionary<string, UsbHidDevice.UsbHidDevice>();
		private readonly Timer timer;
		private List<SimulatedDevice> devices;
		private int inputLines;

		public HidDeviceWatcher()
		{
			devices = Read();
			devices.ForEach(Show);
			inputLines = ReadInput().Length;
			timer = new Timer(_ => Poll(), null, 500, 500);
		}

		public event Action<UsbHidDeviceInfo> DeviceArrived;
		public event Action<UsbHidDeviceInfo> DeviceRemoved;

		public IEnumerable<UsbHidDeviceInfo> Devices
		{
			get { lock (timer) return devices.Select(Info).ToList(); }
		}

		public void Dispose()
		{
			timer.Dispose();
			lock (timer)
			{
				foreach (var device in shown.Values)
					device.Dispose();
				shown.Clear();
			}
		}

		private void Poll()
		{
			if (!Monitor.TryEnter(timer))
				return;
			try
			{
				var now = Read();
				var removed = devices.Where(d => !now.Any(n => Same(n, d))).ToList();
				var arrived = now.Where(n => !devices.Any(d => Same(n, d))).ToList();
				devices = now;
				foreach (var device in removed)
				{
					if (shown.TryGetValue(device.Path, out var hid))
						hid.Dispose();
					shown.Remove(device.Path);
					DeviceRemoved?.Invoke(Info(device));
				}
				foreach (var device in arrived)
				{
					Show(device);
					DeviceArrived?.Invoke(Info(device));
				}

				string[] input = ReadInput();
				for (; inputLines < input.Length; inputLines++)
				{
					string[] f = input[inputLines].Split('|').Select(s => s.Trim()).ToArray();
					if (f.Length == 4)
						UsbHidDevice.UsbHidDevice.SimulateButtonInput(f[0], Hex(f[1]), Hex(f[2]), f[3] != "0");
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("HidDeviceWatcher: " + e.Message);
			}
			finally
			{
				Monitor.Exit(timer);
			}
		}

		private List<SimulatedDevice> Read()
		{
			return File.Exists(file) ? SimulatedDeviceList.Parse(File.ReadAllText(file)) : new List<SimulatedDevice>();
		}

		private string[] ReadInput()
		{
			return File.Exists(file + ".input") ? File.ReadAllLines(file + ".input") : new string[0];
		}

		private static bool Same(SimulatedDevice a, SimulatedDevice b)
		{
			return string.Equals(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
		}

		private static int Hex(string value)
		{
			return int.Parse(value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value.Substring(2) : value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}

		/// <summary>What the enumeration knows of a device: one top-level collection per usage page.</summary>
		private static UsbHidDeviceInfo Info(SimulatedDevice device)
		{
			var info = new UsbHidDeviceInfo(device.VendorId, device.ProductId, device.Name, new Version(device.FirmwareVersion), device.SerialNumber, device.Path);
			foreach (int page in device.UsagePages)
				info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { VendorId = device.VendorId, ProductId = device.ProductId, MainUsagePage = page, DevicePath = device.TopLevelCollectionPath(page) });
			return info;
		}

		/// <summary>Writes the indicators a telephony headset is made to show to the trace.</summary>
		private void Show(SimulatedDevice device)
		{
			if (!device.UsagePages.Contains(0x0B) || shown.ContainsKey(device.Path))
				return;
			var info = new UsbHidDeviceInfo(0, 0, null, null, null, null);
			info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = device.TopLevelCollectionPath(0x0B) });
			var hid = shown[device.Path] = new UsbHidDevice.UsbHidDevice(info);
			foreach (var collection in hid.TopLevelCollections)
				collection.ButtonInputReceived += (s, e) =>
				{
					if (e.UsageInfo.UsagePage == 0x08 && Indicators.ContainsKey(e.UsageInfo.Usage))
						Trace.WriteLine(string.Format("{0}: {1} {2}", device.Name, Indicators[e.UsageInfo.Usage], e.Value ? "on" : "off"));
				};
		}
	}
}
