// Stand-in support: one simulated HID headset (a line of the simulated device list), shared by every
// opener of its path. It keeps its HID button usages and, on its own thread (the device's firmware),
// answers GN protocol frames through a node per GNP address; replies and events go back to every
// opener as input reports of the vendor collection (usage page 0xFF00).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GnProtocol;
using SimulatedDevices;
using UsbHidDeviceInterface;

namespace UsbHidDevice
{
    internal class SimulatedHidHeadset
    {
        public const int GnUsagePage = 0xFF00;
        public const byte DongleAddress = 1, UsbHeadsetAddress = 8, ChildAddress = 4;

        public struct HidUsage
        {
            public int Page, Usage;
            public ReportType Report;
            public HidUsage(int page, int usage, ReportType report) { Page = page; Usage = usage; Report = report; }
        }

        private static readonly HidUsage[] VendorUsages =
        {
            new HidUsage(0xFF10, 0xFFFF, ReportType.Feature), // GN telephony control (proprietary telephony)
            new HidUsage(0xFF20, 0xFFFF, ReportType.Feature),
            new HidUsage(0xFF40, 0xFFFB, ReportType.Output),  // pseudo off-hook (communication link)
            new HidUsage(0xFF40, 0x2A, ReportType.Output),    // on-line (audio link)
            new HidUsage(0xFF30, 0xFFFB, ReportType.Input),
            new HidUsage(0xFF30, 0x2A, ReportType.Input),
            new HidUsage(0xFF30, 0x97, ReportType.Input),     // line busy
        };

        // Telephony page 0x0B buttons: hook switch, flash, redial, drop, speaker phone, phone mute,
        // speed dial, voice mail, programmable button, phone keys 0-9 * #; ringer output; LED page
        // 0x08: mute, off-hook, ring, message waiting, hold, microphone, on-line.
        private static readonly HidUsage[] TelephonyUsages =
            new[] { 0x20, 0x21, 0x24, 0x26, 0x2B, 0x2F, 0x50, 0x70, 0x07 }.Concat(Enumerable.Range(0xB0, 12))
                .Select(u => new HidUsage(0x0B, u, ReportType.Input))
                .Concat(new[] { new HidUsage(0x0B, 0x9E, ReportType.Output) })
                .Concat(new[] { 0x09, 0x17, 0x18, 0x19, 0x20, 0x21, 0x2A }.Select(u => new HidUsage(0x08, u, ReportType.Output)))
                .ToArray();

        private static readonly Dictionary<string, SimulatedHidHeadset> Headsets = new Dictionary<string, SimulatedHidHeadset>(StringComparer.OrdinalIgnoreCase);

        private readonly Dictionary<long, bool> values = new Dictionary<long, bool>();
        private readonly List<UsbHidDevice> openers = new List<UsbHidDevice>();
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly GnpNode mainNode;
        private readonly Dictionary<string, GnpNode> childNodes = new Dictionary<string, GnpNode>();

        private SimulatedHidHeadset(SimulatedDevice device)
        {
            Device = device;
            IsDongle = device.ProductId == 0x245D || device.ProductId == 0x245E;
            mainNode = new GnpNode(this, device, IsDongle ? DongleAddress : UsbHeadsetAddress);
            if (IsDongle)
            {
                PairingDatabase = new PairingDatabase(this);
            }

            new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true, Name = "Simulated HID " + device.Path }.Start();
        }

        public SimulatedDevice Device { get; }

        public bool IsDongle { get; }

        public PairingDatabase PairingDatabase { get; }

        /// <summary>A call is going on: the line is busy or the hook switch is off-hook.</summary>
        public bool IsInCall => Get(0xFF30, 0x97) || Get(0x0B, 0x20);

        public static IEnumerable<HidUsage> Usages(int mainUsagePage)
        {
            return mainUsagePage == GnUsagePage ? VendorUsages : mainUsagePage == 0x0B ? TelephonyUsages : new HidUsage[0];
        }

        /// <summary>The headset with this device or top-level collection path, or null.</summary>
        public static SimulatedHidHeadset Find(string path)
        {
            lock (Headsets)
            {
                var devices = SimulatedDeviceList.Load();
                var device = devices.FirstOrDefault(d => d.UsagePages.Any(p => string.Equals(d.TopLevelCollectionPath(p), path, StringComparison.OrdinalIgnoreCase)));
                if (device == null)
                {
                    return null;
                }

                if (!Headsets.TryGetValue(device.Path, out var headset))
                {
                    Headsets[device.Path] = headset = new SimulatedHidHeadset(device);
                }

                return headset;
            }
        }

        /// <summary>The other headsets of the list (a parent path puts them behind a base).</summary>
        public List<SimulatedDevice> OtherDevices()
        {
            return SimulatedDeviceList.Load().Where(d => !string.Equals(d.Path, Device.Path, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public void Open(UsbHidDevice opener)
        {
            lock (this) openers.Add(opener);
        }

        public void Close(UsbHidDevice opener)
        {
            lock (this) openers.Remove(opener);
        }

        public bool Get(int usagePage, int usage)
        {
            lock (this) return values.TryGetValue(Key(usagePage, usage), out var value) && value;
        }

        /// <summary>Keeps an output or feature value; the device reports it back as input
        /// (vendor output page 0xFF40 on input page 0xFF30, other pages on their own page).</summary>
        public void Output(int mainUsagePage, int usagePage, int usage, bool value)
        {
            int inputPage = usagePage == 0xFF40 ? 0xFF30 : usagePage;
            lock (this)
            {
                values[Key(usagePage, usage)] = value;
                values[Key(inputPage, usage)] = value;
            }

            Post(() => RaiseButtonInput(mainUsagePage, inputPage, usage, value));
        }

        public void Input(int usagePage, int usage, bool value)
        {
            int mainUsagePage = Device.UsagePages.FirstOrDefault(main => Usages(main).Any(u => u.Page == usagePage && u.Usage == usage && u.Report == ReportType.Input));
            if (mainUsagePage == 0)
            {
                throw new ArgumentException(string.Format("{0} has no input usage 0x{1:X4}/0x{2:X4}", Device.Path, usagePage, usage));
            }

            lock (this) values[Key(usagePage, usage)] = value;
            Post(() => RaiseButtonInput(mainUsagePage, usagePage, usage, value));
        }

        /// <summary>A GN protocol frame from the host, handled on the device thread.</summary>
        public void Receive(byte[] report)
        {
            var packet = GnpPacket.FromBytes(report);
            Post(() =>
            {
                var sent = new List<GnpPacket>();
                lock (this)
                {
                    var node = NodeAt(packet.DestinationAddress);
                    node?.Handle(packet, sent);
                }

                foreach (var p in sent)
                {
                    Send(p);
                }
            });
        }

        /// <summary>The node answering at a GNP address: the base itself, or the connected headset behind a dongle.</summary>
        private GnpNode NodeAt(byte address)
        {
            if (address == mainNode.Address)
            {
                return mainNode;
            }

            var child = address == ChildAddress ? PairingDatabase?.ConnectedChild() : null;
            if (child == null)
            {
                return null;
            }

            if (!childNodes.TryGetValue(child.SerialNumber, out var node))
            {
                childNodes[child.SerialNumber] = node = new GnpNode(this, child, ChildAddress);
            }

            return node;
        }

        /// <summary>A GN protocol event the headset sends by itself, from its own address; the value is kept as the parameter's.</summary>
        public void Event(byte command, byte[] data)
        {
            var packet = new GnpPacket { DestinationAddress = mainNode.Address, Type = GnpPacket.PacketType.Event, Command = command, Data = data };
            Post(() =>
            {
                lock (this)
                {
                    mainNode.Store(command, data);
                }

                Send(packet);
            });
        }

        private void Send(GnpPacket packet)
        {
            var report = packet.ToBytes();
            foreach (var tlc in Collections(GnUsagePage))
            {
                tlc.RaiseInputReport(report);
            }
        }

        private void RaiseButtonInput(int mainUsagePage, int usagePage, int usage, bool value)
        {
            foreach (var tlc in Collections(mainUsagePage))
            {
                tlc.RaiseButtonInput(usagePage, usage, value);
            }
        }

        private List<UsbHidDevice.TopLevelCollection> Collections(int mainUsagePage)
        {
            lock (this) return openers.SelectMany(o => o.OpenCollections).Where(t => t.MainUsagePage == mainUsagePage).ToList();
        }

        /// <summary>Device work done after a while on the device thread, as a frame is; the packets it adds are sent.</summary>
        public void Later(int milliseconds, Action<List<GnpPacket>> work)
        {
            Task.Delay(milliseconds).ContinueWith(_ => Post(() =>
            {
                var sent = new List<GnpPacket>();
                lock (this)
                {
                    work(sent);
                }

                sent.ForEach(Send);
            }));
        }

        private void Post(Action action)
        {
            work.Add(action);
        }

        private static long Key(int usagePage, int usage)
        {
            return ((long)usagePage << 32) | (uint)usage;
        }
    }
}
