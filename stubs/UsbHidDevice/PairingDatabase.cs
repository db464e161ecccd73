// Stand-in support: the pairing database and Bluetooth search of a simulated dongle. Headsets of the
// simulated device list whose parent path is the dongle start paired and connected; a headset's
// serial number (12 hex digits) is its Bluetooth address. The other Bluetooth headsets of the list
// (EVOLVE 75 and SPEAK 710 product ids) that are not paired are found by a search, which reports
// them at once and completes half a second later (or when stopped). Changes are pushed as GN
// protocol events. A SPEAK 710 on USB keeps a pairing list too (the LINK 370 dongles 0x245D of the list).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using GnProtocol;
using SimulatedDevices;

namespace UsbHidDevice
{
    internal class PairingDatabase
    {
        public const byte StartSearch = 0x20, StopSearch = 0x21, SearchResult = 0x22, SearchComplete = 0x23,
            Connect = 0x24, Disconnect = 0x25, SearchResultName = 0x26, DeviceStatus = 0x27, GetDbRecord = 0x28,
            DbRecordChanged = 0x29, DeleteDbRecord = 0x2A, PairingListReset = 0x2C, Pair = 0x30, GetDbName = 0x32;

        private const byte Disconnected = 0x01, Connected = 0x03;
        private const byte BrEdr = 0x01, Le = 0x02, Linked = 0x04;
        private const byte SignalStrength = 0xC4; // every simulated headset is heard alike
        private const int SearchMilliseconds = 500;

        private static readonly byte[] Subs = { StartSearch, StopSearch, Connect, Disconnect, GetDbRecord, DeleteDbRecord, PairingListReset, Pair, GetDbName };

        private readonly SimulatedHidHeadset dongle;
        private readonly byte address;
        private readonly List<Record> records;
        private bool searching;

        private class Record
        {
            public byte[] Address;
            public SimulatedDevice Device;
            public byte State, TypeFlags;
        }

        public PairingDatabase(SimulatedHidHeadset dongle)
            : this(dongle, SimulatedHidHeadset.DongleAddress, d => string.Equals(d.ParentPath, dongle.Device.Path, StringComparison.OrdinalIgnoreCase))
        {
        }

        /// <summary>The pairing list of a device at a GNP address, holding the other devices of the list that are paired with it.</summary>
        public PairingDatabase(SimulatedHidHeadset dongle, byte address, Func<SimulatedDevice, bool> paired)
        {
            this.dongle = dongle;
            this.address = address;
            records = dongle.OtherDevices()
                .Where(d => paired(d) && ToAddress(d.SerialNumber) != null)
                .Select(d => new Record { Address = ToAddress(d.SerialNumber), Device = d, State = Connected, TypeFlags = BrEdr })
                .ToList();
        }

        public bool Handles(byte sub)
        {
            return Subs.Contains(sub);
        }

        /// <summary>The first connected headset: it answers at GNP address 4.</summary>
        public SimulatedDevice ConnectedChild()
        {
            return records.FirstOrDefault(r => r.State == Connected && r.Device != null)?.Device;
        }

        public byte[] Handle(byte[] data, List<GnpPacket> sent)
        {
            byte sub = data[0];
            int index = data.Length >= 3 ? data[1] << 8 | data[2] : -1;
            var record = index >= 0 && index < records.Count ? records[index] : null;
            var address = data.Length >= 8 ? data.Skip(2).Take(6).ToArray() : null;
            var addressed = address == null ? null : records.FirstOrDefault(r => r.Address.SequenceEqual(address));

            switch (sub)
            {
                case GetDbRecord:
                    if (record == null)
                    {
                        return new byte[0];
                    }

                    int next = index + 1 < records.Count ? index + 1 : 0xFFFF;
                    var type = Identity(record.Device);
                    return new byte[] { (byte)(next >> 8), (byte)next, record.State, 0, record.State == Connected ? Linked : (byte)0, record.TypeFlags }
                        .Concat(record.Address)
                        .Concat(new byte[] { GnpAddress(record), type[0], type[1], 0 }).ToArray();

                case GetDbName:
                    return record == null ? new byte[0] : new[] { data[1], data[2] }.Concat(Encoding.UTF8.GetBytes(record.Device?.Name ?? string.Empty)).ToArray();

                case DeleteDbRecord:
                    if (record != null)
                    {
                        records.Remove(record);
                        sent.Add(Event(DbRecordChanged, data[1], data[2], 0x02));
                    }

                    break;

                case PairingListReset:
                    records.Clear();
                    sent.Add(Event(DbRecordChanged, 0xFF, 0xFF, 0x03));
                    break;

                case Pair:
                    if (address != null && addressed == null)
                    {
                        var device = dongle.OtherDevices().FirstOrDefault(d => ToAddress(d.SerialNumber)?.SequenceEqual(address) == true);
                        addressed = new Record { Address = address, Device = device, State = Connected, TypeFlags = data[1] == 0x0D ? Le : BrEdr };
                        records.Add(addressed);
                        sent.Add(Event(DbRecordChanged, (byte)((records.Count - 1) >> 8), (byte)(records.Count - 1), 0x01));
                        sent.Add(Status(addressed));
                    }

                    break;

                case Connect:
                case Disconnect:
                    if (addressed != null)
                    {
                        addressed.State = sub == Connect ? Connected : Disconnected;
                        sent.Add(Status(addressed));
                    }

                    break;

                case StartSearch:
                    searching = data.Length > 1 && data[1] != 0;
                    if (searching)
                    {
                        foreach (var device in dongle.OtherDevices().Where(d => Identity(d)[0] != 0 && ToAddress(d.SerialNumber) != null
                            && records.All(r => !r.Address.SequenceEqual(ToAddress(d.SerialNumber)))))
                        {
                            var found = ToAddress(device.SerialNumber);
                            var identity = Identity(device);
                            var name = Encoding.UTF8.GetBytes(device.Name);
                            // Validity 0x07: RSSI, major type and identifier are given.
                            sent.Add(Event(new byte[] { SearchResult, 0 }.Concat(found).Concat(new byte[] { 0x07, SignalStrength, identity[0], identity[1], 0, 0 }).ToArray()));
                            sent.Add(Event(new byte[] { SearchResultName, 0 }.Concat(found).Concat(new[] { (byte)name.Length }).Concat(name).ToArray()));
                        }

                        // As a real inquiry, the search takes a while: a completion sent at once could
                        // reach the host before it has marked the search started.
                        dongle.Later(SearchMilliseconds, later => Handle(new[] { StopSearch }, later));
                        break;
                    }

                    goto case StopSearch;

                case StopSearch:
                    if (searching || sub == StartSearch)
                    {
                        searching = false;
                        sent.Add(Event(SearchComplete, 0));
                    }

                    break;
            }

            return new byte[0];
        }

        private GnpPacket Status(Record record)
        {
            return Event(new byte[] { DeviceStatus, record.TypeFlags }.Concat(record.Address)
                .Concat(new byte[] { record.State, 0, record.State == Connected ? Linked : (byte)0, GnpAddress(record) }).ToArray());
        }

        private byte GnpAddress(Record record)
        {
            return record.State == Connected && record.Device != null && record.Device == ConnectedChild() ? SimulatedHidHeadset.ChildAddress : (byte)0;
        }

        private GnpPacket Event(params byte[] data)
        {
            return new GnpPacket { DestinationAddress = address, Type = GnpPacket.PacketType.Event, Command = GnpNode.Device, Data = data };
        }

        /// <summary>Major type and identifier a dongle reports for a headset product.</summary>
        private static byte[] Identity(SimulatedDevice device)
        {
            int pid = device?.ProductId ?? 0;
            return pid == 0x097A || (pid >= 0x2465 && pid <= 0x2467) ? new byte[] { 1, 61 }
                : pid >= 0x2475 && pid <= 0x2477 ? new byte[] { 8, 3 }
                : pid == 0x247C || pid == 0x247D ? new byte[] { 8, 5 }
                : new byte[] { 0, 0 };
        }


        private static byte[] ToAddress(string serialNumber)
        {
            if (serialNumber == null || serialNumber.Length != 12 || !serialNumber.All(Uri.IsHexDigit))
            {
                return null;
            }

            return Enumerable.Range(0, 6).Select(i => byte.Parse(serialNumber.Substring(i * 2, 2), NumberStyles.HexNumber)).ToArray();
        }
    }
}
