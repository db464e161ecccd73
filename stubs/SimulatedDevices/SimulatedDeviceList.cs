// Stand-in support: the one list of simulated attached headsets that the USB driver stand-ins and the
// example hosts read, since no real headset is attached here. The file named by the environment
// variable FENLARIO_SIMULATED_DEVICES is read, else devices.txt beside this assembly.
// One device a line, fields separated by '|':
//   path | vendor id | product id | usage pages | name | firmware version | serial number | parent path
// Ids and usage pages are hex; the first usage page is the device's main one, the others are further
// top-level collections. The parent path, when given, puts the device (a headset) behind that base.
// Blank lines and lines starting with '#' are skipped.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SimulatedDevices
{
	public class SimulatedDevice
	{
		public string Path { get; set; }
		public int VendorId { get; set; }
		public int ProductId { get; set; }
		public int[] UsagePages { get; set; }
		public string Name { get; set; }
		public string FirmwareVersion { get; set; }
		public string SerialNumber { get; set; }
		public string ParentPath { get; set; }

		public int MainUsagePage { get { return UsagePages[0]; } }

		/// <summary>The path of the top-level collection with the given usage page: the main one has the device's own path.</summary>
		public string TopLevelCollectionPath(int usagePage)
		{
			return usagePage == MainUsagePage ? Path : string.Format("{0}&col{1:x4}", Path, usagePage);
		}
	}

	public static class SimulatedDeviceList
	{
		public const string EnvironmentVariable = "FENLARIO_SIMULATED_DEVICES";

		public static string FileName
		{
			get
			{
				return Environment.GetEnvironmentVariable(EnvironmentVariable)
					?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(SimulatedDeviceList).Assembly.Location), "devices.txt");
			}
		}

		public static List<SimulatedDevice> Load()
		{
			return File.Exists(FileName) ? Parse(File.ReadAllText(FileName)) : new List<SimulatedDevice>();
		}

		public static List<SimulatedDevice> Parse(string text)
		{
			var devices = new List<SimulatedDevice>();
			foreach (string raw in text.Split('\n'))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				string[] f = line.Split('|').Select(s => s.Trim()).ToArray();
				if (f.Length < 7)
					throw new FormatException("Simulated device line needs 7 or 8 fields: " + line);
				devices.Add(new SimulatedDevice
				{
					Path = f[0],
					VendorId = Hex(f[1]),
					ProductId = Hex(f[2]),
					UsagePages = f[3].Split(',').Select(Hex).ToArray(),
					Name = f[4],
					FirmwareVersion = f[5],
					SerialNumber = f[6],
					ParentPath = f.Length > 7 && f[7].Length > 0 ? f[7] : null
				});
			}
			return devices;
		}

		private static int Hex(string value)
		{
			value = value.Trim();
			if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				value = value.Substring(2);
			return int.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
		}
	}
}
