// Stand-in support: one GN protocol node of a simulated headset (the base at its own GNP address, or
// a headset behind a dongle at address 4). Every read answers from the node's stored parameters
// (or the default), every write stores; identity comes from the simulated device list.
// Reply Data[0] echoes the request's sub-command. Sub-commands the plug-ins leave free are fixed
// here and in the plug-ins' GnProtocolCommands alike (README, "GN protocol sub-commands").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GnProtocol;
using SimulatedDevices;

namespace UsbHidDevice
{
    internal class GnpNode
    {
        public const byte Ident = 0x02, Device = 0x0D, Status = 0x12, Config = 0x13;

        // Ident
        public const byte IdentId = 0x01, IdentVersion = 0x03, IdentAudioName = 0x15, PairedMobilePhoneName = 0x1C;
        // Device
        public const byte AttachEvent = 0x01, ConfigModePermission = 0x11, EndConfigMode = 0x12, AutoAudioDetection = 0x40;
        // Config
        public const byte LoginPassword = 0x01, SetDefault = 0x02, SoftphoneIntegration = 0x03, HsRinger = 0x04,
            RfPower = 0x05, Powersave = 0x06, AutoPairing = 0x07, PublicMode = 0x08, SkuId = 0x09, SpeedNumber = 0x0A,
            HsVoicePrompts = 0x0B, BluetoothName = 0x0C, ButtonConfiguration = 0x0D, Panic = 0x10;
        // Config, EVOLVE 75
        public const byte Tone = 0x11, ButtonSounds = 0x12, MuteReminderTone = 0x13, BusyLight = 0x14, AutoRejectMobileCall = 0x15,
            AudioProtection = 0x16, SideTone = 0x17, UsbAudio = 0x18;
        // Status
        public const byte HsBattery = 0x02;

        private static readonly Dictionary<int, byte[]> Defaults = new Dictionary<int, byte[]>
        {
            { Key(Config, LoginPassword), new byte[4] },
            { Key(Config, SoftphoneIntegration), new byte[] { 1 } },
            { Key(Config, HsRinger), new byte[] { 0 } },
            { Key(Config, RfPower), new byte[] { 1 } },
            { Key(Config, Powersave), new byte[] { 0 } },
            { Key(Config, AutoPairing), new byte[] { 1 } },
            { Key(Config, PublicMode), new byte[] { 0 } },
            { Key(Config, SkuId), LengthPrefixed(Encoding.ASCII.GetBytes("SKU-0001")) },
            { Key(Config, SpeedNumber), new byte[] { 0 } },
            { Key(Config, HsVoicePrompts), new byte[] { 1 } },
            { Key(Config, ButtonConfiguration), new byte[] { 0 } },
            { Key(Config, Tone), new byte[] { 0 } },
            { Key(Config, ButtonSounds), new byte[] { 1 } },
            { Key(Config, MuteReminderTone), new byte[] { 1 } },
            { Key(Config, BusyLight), new byte[] { 1 } },
            { Key(Config, AutoRejectMobileCall), new byte[] { 0 } },
            { Key(Config, AudioProtection), new byte[] { 0 } },
            { Key(Config, SideTone), new byte[] { 0 } },
            { Key(Config, UsbAudio), new byte[] { 1 } },
            { Key(Ident, PairedMobilePhoneName), new byte[] { 0 } },
            { Key(Config, Panic), new byte[20] },
            { Key(Device, AutoAudioDetection), new byte[] { 0 } },
            { Key(Status, HsBattery), new byte[] { 0, 100, 0, 0 } },
        };

        // Parameters whose first data byte is part of the key (the ringer per phone target).
        private static readonly int[] KeyedByFirstByte = { Key(Config, HsRinger), Key(Ident, PairedMobilePhoneName) };

        // Kept over a set-default: the password, the panic log, the battery and the paired phones are no settings.
        private static readonly int[] NotSettings = { Key(Config, LoginPassword), Key(Config, Panic), Key(Status, HsBattery), Key(Ident, PairedMobilePhoneName) };

        private readonly SimulatedHidHeadset headset;
        private readonly SimulatedDevice device;
        private readonly Dictionary<string, byte[]> store = new Dictionary<string, byte[]>();
        private bool defaultsApplied;

        public GnpNode(SimulatedHidHeadset headset, SimulatedDevice device, byte address)
        {
            this.headset = headset;
            this.device = device;
            Address = address;
        }

        public byte Address { get; }

        public bool InConfigMode { get; private set; }

        public void Handle(GnpPacket request, List<GnpPacket> sent)
        {
            if (request.Data == null || request.Data.Length == 0)
            {
                return;
            }

            byte sub = request.Data[0];
            bool write = request.Type == GnpPacket.PacketType.Set || request.Type == GnpPacket.PacketType.Control;
            byte[] payload;

            if (request.Command == Ident && (sub == IdentId || sub == IdentVersion || sub == IdentAudioName))
            {
                payload = LengthPrefixed(sub == IdentId ? Encoding.ASCII.GetBytes(device.SerialNumber)
                    : Encoding.UTF8.GetBytes(sub == IdentVersion ? device.FirmwareVersion : device.Name));
            }
            else if (request.Command == Device && sub == AttachEvent)
            {
                return;
            }
            else if (request.Command == Device && sub == ConfigModePermission)
            {
                // Config mode is refused while a call is going on.
                InConfigMode = !headset.IsInCall;
                payload = new[] { (byte)(InConfigMode ? 1 : 0) };
            }
            else if (request.Command == Device && sub == EndConfigMode)
            {
                InConfigMode = false;
                payload = new byte[0];
            }
            else if (request.Command == Device && headset.PairingDatabase != null && Address != SimulatedHidHeadset.ChildAddress
                && headset.PairingDatabase.Handles(sub))
            {
                payload = headset.PairingDatabase.Handle(request.Data, sent);
            }
            else if (request.Command == Config && sub == SetDefault)
            {
                if (write)
                {
                    foreach (var key in store.Keys.Where(k => !NotSettings.Any(n => k.StartsWith(n + ":"))).ToList())
                    {
                        store.Remove(key);
                    }

                    defaultsApplied = true;
                }

                payload = write ? new byte[0] : new[] { (byte)(defaultsApplied ? 1 : 0) };
            }
            else
            {
                payload = Parameter(request, write);
            }

            if (request.Type != GnpPacket.PacketType.NotificationWithNoResponse)
            {
                sent.Add(new GnpPacket { DestinationAddress = Address, Type = GnpPacket.PacketType.Response, Command = request.Command, Data = new[] { sub }.Concat(payload).ToArray() });
            }
        }

        /// <summary>A value the device changed by itself (and sends as an event): stored as a write of it is.</summary>
        public void Store(byte command, byte[] data)
        {
            Parameter(new GnpPacket { Command = command, Data = data }, true);
        }

        /// <summary>A stored parameter: a write stores the bytes after the sub-command, a read returns them.</summary>
        private byte[] Parameter(GnpPacket request, bool write)
        {
            int key = Key(request.Command, request.Data[0]);
            bool keyed = KeyedByFirstByte.Contains(key) && request.Data.Length > 1;
            string storeKey = key + ":" + (keyed ? request.Data[1].ToString() : string.Empty);
            if (write)
            {
                store[storeKey] = request.Data.Skip(1).ToArray();
                defaultsApplied = false;
                return new byte[0];
            }

            if (store.TryGetValue(storeKey, out var value))
            {
                return value;
            }

            Defaults.TryGetValue(key, out var defaultValue);
            // The Bluetooth name is the device's name until one is written.
            defaultValue = key == Key(Config, BluetoothName) ? LengthPrefixed(Encoding.UTF8.GetBytes(device.Name)) : defaultValue;
            defaultValue = defaultValue ?? new byte[0];
            return keyed ? new[] { request.Data[1] }.Concat(defaultValue).ToArray() : defaultValue;
        }

        private static byte[] LengthPrefixed(byte[] text)
        {
            return new[] { (byte)text.Length }.Concat(text).ToArray();
        }

        private static int Key(byte command, byte sub)
        {
            return command << 8 | sub;
        }
    }
}
