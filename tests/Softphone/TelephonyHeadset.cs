using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GnProtocol;
using SimulatedDevices;
using UsbDeviceInfo;
using Tel = UsbHidTelephonyDevice.TelephonyDevice;

namespace Fenlario.Tests.Softphone
{
    /// <summary>
    /// A simulated GN9350 with a HID telephony collection, the only device of a list of its own,
    /// watched through a second opener of the HID stand-in: its indicators and the caller id it keeps.
    /// </summary>
    public class TelephonyHeadset : IDisposable
    {
        public const string Path = @"\\?\hid#vid_0b0e&pid_9350#parts";
        public const int Ring = 0x18, OffHook = 0x17, Busylight = 0x2A;

        private readonly string file = System.IO.Path.GetTempFileName();
        private readonly string previous = Environment.GetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable);
        private readonly Dictionary<int, bool> indicators = new Dictionary<int, bool>();
        private readonly UsbHidDevice.UsbHidDevice observer;
        private readonly IGnProtocol gn;

        public TelephonyHeadset()
        {
            File.WriteAllText(file, Path + " | 0B0E | 9350 | FF00,0B | GN9350 | 1.10.0 | 9350A1A2A3A4");
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, file);
            var device = SimulatedDeviceList.Load().Single();
            Paths = device.UsagePages.Select(device.TopLevelCollectionPath).ToList();
            var info = new UsbHidDeviceInfo(0, 0, null, null, null, null);
            Paths.ForEach(p => info.AddTopLevelCollection(new UsbHidDeviceInterfaceInfo { DevicePath = p }));
            observer = new UsbHidDevice.UsbHidDevice(info);
            gn = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(observer);
            observer.TopLevelCollections.Single(t => t.MainUsagePage == 0x0B).ButtonInputReceived += (s, e) =>
            {
                if (e.UsageInfo.UsagePage == 0x08)
                    lock (indicators) indicators[e.UsageInfo.Usage] = e.Value;
            };
        }

        /// <summary>The paths of its top-level collections, the main one first, as a host hands them to a part.</summary>
        public List<string> Paths { get; private set; }

        public bool Indicator(int usage)
        {
            lock (indicators) return indicators.TryGetValue(usage, out var on) && on;
        }

        public string CallerId()
        {
            var reply = gn.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = 8, Type = GnpPacket.PacketType.Request, Command = Tel.GnDevice, Data = new[] { Tel.GnCallerId } });
            return reply.Data.Length < 2 ? null : Encoding.UTF8.GetString(reply.Data, 2, reply.Data[1]);
        }

        /// <summary>The hook switch (HID telephony usage 0x20) going off (true) or on hook.</summary>
        public void Hook(bool offHook)
        {
            UsbHidDevice.UsbHidDevice.SimulateButtonInput(Path, 0x0B, 0x20, offHook);
        }

        public void Dispose()
        {
            gn.Dispose();
            observer.Dispose();
            Environment.SetEnvironmentVariable(SimulatedDeviceList.EnvironmentVariable, previous);
            File.Delete(file);
        }
    }
}
