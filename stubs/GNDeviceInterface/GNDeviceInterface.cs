// Stand-in for the native USB driver layer under PelleNex (PelleNex.GNDeviceInterface): simulated
// USB headsets from SimulatedDeviceList.Load() (a line with a parent path is a headset behind that
// base). Each device keeps a value store per (GNP address, main command, sub command): a write or
// event packet from the PC stores its data bytes (packet bytes 6 on), a read is answered with the
// stored bytes at the same place. A store never written holds zeros, except main command 0x02,
// which holds the identity of the device at that address:
//   0x02/0x01 name      [6]=length, text from [7]     0x02/0x03 firmware  [6]=length, text from [7]
//   0x02/0x02 type      [6]=2, [7..8]=product id      0x02/0x11 real product id [6]=low, [7]=high byte
// Headsets behind a base have GNP addresses 4, 5, ... in list order; a PC event 0x02/0x04 without
// data makes the base report each attached headset with the event 0x02/0x04, [6]=address; a headset
// attaching later is reported the same way, one removed with 0x02/0x05. A request to the address of
// a removed headset gets a NACK. The base answers at any other address (its own events use
// address 1). HID buttons keep their state per (page, usage); files written can be read back.
// Attach, remove, protocol and button events are raised on each instance's own thread. Tests and
// example hosts drive the devices with the static PelleNex.GNDeviceInterface.Attach, Remove,
// SendEvent and SendButton methods (write PelleNex.GNDeviceInterface in full: outside namespace
// PelleNex the bare name is the namespace GNDeviceInterface).
//
// A DeviceParameters.xml whose parameters travel to a simulated device (read and write use the same
// main/sub command; data at byte 6; the device matches productId "DRANOZA" + its product id):
//   <parameter id="5100" name="MUTE_TONE"><datatype>bool</datatype><access>ReadWrite</access></parameter>
//   <parameter id="5101" name="RING_LEVEL"><datatype>int</datatype><access>ReadWrite</access></parameter>
//   ... <device vendorId="0x0B0E" productId="DRANOZA1060" productSubId="0xFF00"><parameters>
//     <parameter name="MUTE_TONE"><deviceDatatype>bool</deviceDatatype>
//       <gnpCommand attribute="read" mainCmd="0x10" subCmd="0x01" type="bool" dataStart="0x06"/>
//       <gnpCommand attribute="write" mainCmd="0x10" subCmd="0x01" type="bool" dataStart="0x06"/>
//       <gnpCommand attribute="event" mainCmd="0x10" subCmd="0x01" type="bool" dataStart="0x06" toPC="true"/></parameter>
//     <parameter name="RING_LEVEL"><deviceDatatype>int32</deviceDatatype><defaultValue>0</defaultValue>
//       <gnpCommand attribute="read" mainCmd="0x10" subCmd="0x02" type="int32" dataStart="0x06"/>
//       <gnpCommand attribute="write" mainCmd="0x10" subCmd="0x02" type="int32" dataStart="0x06"/></parameter>
// (the <parameters> and <devices> elements sit in <deviceParameters formatVersion="1" fileVersion="1.0">).
// PelleNex.GNDeviceInterface.SendEvent(path, 0x10, 0x01, 1) then raises ParameterValueChanged(5100, "MUTE_TONE", true).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using SimulatedDevices;

namespace PelleNex
{
    public class GNDeviceInterface : global::GNDeviceInterface.IGNDeviceInterface, IDisposable
    {
        private const byte BaseAddress = 1;
        private const byte FirstHeadsetAddress = 4;
        private const byte IdentityCmd = 0x02, NameCmd = 0x01, TypeCmd = 0x02, FirmwareCmd = 0x03, AttachCmd = 0x04, DetachCmd = 0x05, RealProductIdCmd = 0x11;
        private const int MaxPacket = 63;

        private class DeviceState
        {
            public SimulatedDevice Info;
            public byte Address = BaseAddress;
            public bool Present = true;
            public readonly Dictionary<int, byte[]> Store = new Dictionary<int, byte[]>();
            public readonly Dictionary<int, bool> Buttons = new Dictionary<int, bool>();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public string TransferName;
            public List<byte> Transfer;
            public int TransferLength;
        }

        // A device keeps its state whichever instance talks to it.
        private static readonly Dictionary<string, DeviceState> states = new Dictionary<string, DeviceState>();
        private static readonly List<GNDeviceInterface> instances = new List<GNDeviceInterface>();

        private readonly List<string> paths = new List<string>();
        private readonly HashSet<int> attached = new HashSet<int>();
        private readonly bool scanner;
        private readonly GN_USB_DeviceAttachedDel deviceAttached;
        private readonly GN_USB_DeviceRemovedDel deviceRemoved;
        private readonly GN_USB_InputButtonDataDel inputButtonData;
        private readonly GN_USB_ProtocolInputDataDel protocolInputData;
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();
        private readonly object callbackLock = new object();
        private readonly Thread eventThread;
        private volatile bool firstScanDone;

        public GNDeviceInterface(bool startDeviceScannerThread, GN_USB_DeviceAttachedDel deviceAttached, GN_USB_DeviceRemovedDel deviceRemoved,
            GN_USB_InputButtonDataDel inputButtonData, GN_USB_InputValueDataDel inputValueData, GN_USB_InputValueArrDataDel inputValueArrData,
            GN_USB_ProtocolInputDataDel protocolInputData, int writeFileTimeout, int readFileTimeout)
        {
            this.scanner = startDeviceScannerThread;
            this.deviceAttached = deviceAttached;
            this.deviceRemoved = deviceRemoved;
            this.inputButtonData = inputButtonData;
            this.protocolInputData = protocolInputData;
            var list = SimulatedDeviceList.Load();
            lock (states)
            {
                foreach (var device in list)
                {
                    DeviceState state;
                    if (!states.TryGetValue(device.Path, out state))
                        states[device.Path] = state = new DeviceState();
                    state.Info = device;
                    if (device.ParentPath == null)
                        paths.Add(device.Path);
                    else
                        state.Address = (byte)(FirstHeadsetAddress + list.Count(d => d.ParentPath == device.ParentPath && list.IndexOf(d) < list.IndexOf(device)));
                }
                instances.Add(this);
            }
            eventThread = new Thread(RunEvents) { IsBackground = true, Name = "GNDeviceInterface events" };
            eventThread.Start();
            if (scanner)
            {
                for (int i = 0; i < paths.Count; i++)
                {
                    int index = i;
                    Post(() => { if (StateOf(index).Present) RaiseAttached(index); });
                }
            }
            Post(() => firstScanDone = true);
        }

        #region Driver API used by PelleNex
        public GN_USB_RetCode GN_USB_ScanForDevice(string usbDevicePath)
        {
            int index = paths.IndexOf(usbDevicePath);
            if (index < 0 || !StateOf(index).Present)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            RaiseAttached(index);
            return GN_USB_RetCode.GN_USB_SUCCESS;
        }

        public GN_USB_RetCode GN_USB_IsGnProtocolSupported(ushort deviceIndex, out bool supported)
        {
            supported = deviceIndex < paths.Count;
            return supported ? GN_USB_RetCode.GN_USB_SUCCESS : GN_USB_RetCode.USB_RC_DEVICE_INVALID;
        }

        public bool GN_USB_IsUsbDevicePresent(ushort vendorId, ushort productId)
        {
            lock (states)
                return paths.Select(p => states[p]).Any(s => s.Present && s.Info.VendorId == vendorId && s.Info.ProductId == productId);
        }

        /// <summary>Usage details are not simulated: every query fails.</summary>
        public GN_USB_RetCode GN_USB_GetUsageInfo(out GN_USB_UsageInfo usageInfo)
        {
            usageInfo = new GN_USB_UsageInfo();
            return GN_USB_RetCode.USB_RC_FAILED;
        }

        public bool GN_USB_IsLyncCompliant(ushort deviceIndex)
        {
            return false;
        }

        public GN_USB_RetCode GN_USB_InitializeInputButtonOnUsage(ushort deviceIndex, ushort usagePage, ushort usage)
        {
            return GN_USB_RetCode.USB_RC_OK;
        }

        /// <summary>An event packet: its data is stored; 0x02/0x04 without data asks for the attached headsets.</summary>
        public GN_USB_RetCode GN_USB_WriteProtocolData(ushort deviceIndex, byte[] packet)
        {
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            lock (states)
                Receive(deviceIndex, state, packet);
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_WriteProtocolDataWait(ushort deviceIndex, byte[] packetOut, byte[] replyIn)
        {
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            Array.Clear(replyIn, 0, replyIn.Length);
            replyIn[0] = packetOut[1];
            replyIn[1] = packetOut[0];
            replyIn[2] = packetOut[2];
            replyIn[4] = packetOut[4];
            replyIn[5] = packetOut[5];
            byte[] data = null;
            lock (states)
            {
                var target = At(state, packetOut[0]);
                if (target == null)
                {
                    // A headset address with no headset attached.
                    replyIn[4] = (byte)GNProtocolDeviceReplyEvent.NACK;
                    replyIn[5] = (byte)GNProtocolNackError.NACK_CAUSE_NOT_AVAILABLE;
                    replyIn[3] = 0xC0 | 6;
                    return GN_USB_RetCode.USB_RC_OK;
                }
                if ((packetOut[3] & 0xC0) == 0x40)
                    data = Read(state, target, packetOut[0], packetOut[4], packetOut[5]);
                else
                    Receive(deviceIndex, state, packetOut);
            }
            data = data ?? new byte[0];
            int length = Math.Min(data.Length, replyIn.Length - 6);
            Array.Copy(data, 0, replyIn, 6, length);
            replyIn[3] = (byte)(0xC0 | (6 + length));
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_SetButtonOutput(ushort deviceIndex, ushort usagePage, ushort usage, bool value, bool isAbsolute)
        {
            return GN_USB_SetButtonFeature(deviceIndex, usagePage, usage, value);
        }

        public GN_USB_RetCode GN_USB_SetButtonFeature(ushort deviceIndex, ushort usagePage, ushort usage, bool value)
        {
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            lock (states)
                state.Buttons[usagePage << 16 | usage] = value;
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_GetButtonFeature(ushort deviceIndex, ushort usagePage, ushort usage, out bool value)
        {
            value = false;
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            lock (states)
                state.Buttons.TryGetValue(usagePage << 16 | usage, out value);
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_WriteFileReq(ushort deviceIndex, string fileName, uint fileLength, out byte blockLength)
        {
            blockLength = 0;
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            if (string.IsNullOrEmpty(fileName))
                return GN_USB_RetCode.USB_RC_FILENAME_INVALID;
            lock (states)
            {
                state.TransferName = fileName;
                state.Transfer = new List<byte>();
                state.TransferLength = (int)fileLength;
            }
            blockLength = MaxPacket - 6;
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_WriteFileBlock(ushort deviceIndex, byte[] block, byte blockLength)
        {
            var state = PresentState(deviceIndex);
            lock (states)
            {
                if (state == null || state.Transfer == null)
                    return GN_USB_RetCode.USB_RC_TRANSFER_ERROR;
                state.Transfer.AddRange(block.Take(blockLength));
                if (state.Transfer.Count < state.TransferLength)
                    return GN_USB_RetCode.USB_RC_TRANSFER_ONGOING;
                state.Files[state.TransferName] = state.Transfer.ToArray();
                state.Transfer = null;
                return GN_USB_RetCode.USB_RC_TRANSFER_COMPLETED;
            }
        }

        public GN_USB_RetCode GN_USB_ReadFileReq(ushort deviceIndex, string fileName, ref uint fileSize)
        {
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            lock (states)
            {
                byte[] file;
                if (fileName == null || !state.Files.TryGetValue(fileName, out file))
                    return GN_USB_RetCode.USB_RC_FILE_NOT_FOUND;
                state.Transfer = new List<byte>(file);
                state.TransferName = null;
                fileSize = (uint)file.Length;
            }
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_ReadFileBlock(ushort deviceIndex, byte[] buffer, out byte blockLength)
        {
            blockLength = 0;
            var state = PresentState(deviceIndex);
            lock (states)
            {
                if (state == null || state.Transfer == null || state.TransferName != null)
                    return GN_USB_RetCode.USB_RC_TRANSFER_ERROR;
                blockLength = (byte)Math.Min(buffer.Length, state.Transfer.Count);
                state.Transfer.CopyTo(0, buffer, 0, blockLength);
                state.Transfer.RemoveRange(0, blockLength);
                if (state.Transfer.Count > 0)
                    return GN_USB_RetCode.USB_RC_TRANSFER_ONGOING;
                state.Transfer = null;
                return GN_USB_RetCode.USB_RC_TRANSFER_COMPLETED;
            }
        }

        public GN_USB_RetCode GN_USB_CancelReadWriteReq(ushort deviceIndex)
        {
            var state = PresentState(deviceIndex);
            if (state == null)
                return GN_USB_RetCode.USB_RC_DEVICE_INVALID;
            lock (states)
                state.Transfer = null;
            return GN_USB_RetCode.USB_RC_OK;
        }

        public GN_USB_RetCode GN_USB_UsbDevicePath(ushort deviceIndex, out string usbDevicePath)
        {
            usbDevicePath = deviceIndex < paths.Count ? paths[deviceIndex] : null;
            return usbDevicePath != null ? GN_USB_RetCode.USB_RC_OK : GN_USB_RetCode.USB_RC_DEVICE_INVALID;
        }

        public bool GN_USB_FirstDevScanDone()
        {
            return firstScanDone;
        }

        public void Dispose()
        {
            lock (states)
                instances.Remove(this);
            events.CompleteAdding();
            if (Thread.CurrentThread != eventThread)
                eventThread.Join(2000);
        }
        #endregion

        #region Simulated device actions for tests and example hosts
        /// <summary>
        /// The device sends a protocol event with the given command and data (a headset's goes out
        /// through its base, from the headset's address); the data is also stored as the command's value.
        /// </summary>
        public static bool SendEvent(string devicePath, byte mainCmd, byte subCmd, params byte[] data)
        {
            lock (states)
            {
                DeviceState state;
                if (!states.TryGetValue(devicePath, out state) || !state.Present)
                    return false;
                DeviceState baseState;
                states.TryGetValue(state.Info.ParentPath ?? devicePath, out baseState);
                (baseState ?? state).Store[Key(state.Address, mainCmd, subCmd)] = data;
                SendToBase(state, Packet(state.Address, mainCmd, subCmd, data));
                return true;
            }
        }

        /// <summary>A removed device comes back: a headset is reported by its base, a base raises attach (scanning instances).</summary>
        public static bool Attach(string devicePath)
        {
            lock (states)
            {
                DeviceState state;
                if (!states.TryGetValue(devicePath, out state) || state.Present)
                    return false;
                state.Present = true;
                if (state.Info.ParentPath != null)
                    SendToBase(state, Packet(state.Address, IdentityCmd, AttachCmd, state.Address));
                else
                    foreach (var instance in instances.Where(i => i.scanner && i.paths.Contains(devicePath)))
                    {
                        int index = instance.paths.IndexOf(devicePath);
                        instance.Post(() => instance.RaiseAttached(index));
                    }
                return true;
            }
        }

        /// <summary>The device is unplugged: a headset is reported gone by its base, a base raises removal.</summary>
        public static bool Remove(string devicePath)
        {
            lock (states)
            {
                DeviceState state;
                if (!states.TryGetValue(devicePath, out state) || !state.Present)
                    return false;
                state.Present = false;
                if (state.Info.ParentPath != null)
                    SendToBase(state, Packet(state.Address, IdentityCmd, DetachCmd, state.Address));
                else
                    foreach (var instance in instances)
                    {
                        int index = instance.paths.IndexOf(devicePath);
                        if (index >= 0)
                            instance.Post(() =>
                            {
                                if (instance.attached.Remove(index))
                                    instance.deviceRemoved(checked((ushort)index));
                            });
                    }
                return true;
            }
        }

        /// <summary>A HID button of the device changes state.</summary>
        public static bool SendButton(string devicePath, ushort usagePage, ushort usage, bool set)
        {
            lock (states)
            {
                DeviceState state;
                if (!states.TryGetValue(devicePath, out state) || !state.Present)
                    return false;
                state.Buttons[usagePage << 16 | usage] = set;
                foreach (var instance in instances)
                {
                    int index = instance.paths.IndexOf(devicePath);
                    if (index >= 0)
                        instance.Post(() =>
                        {
                            if (instance.attached.Contains(index))
                                instance.inputButtonData(checked((ushort)index), usagePage, usage, set);
                        });
                }
                return true;
            }
        }
        #endregion

        private DeviceState StateOf(int index)
        {
            lock (states)
                return states[paths[index]];
        }

        private DeviceState PresentState(ushort index)
        {
            if (index >= paths.Count)
                return null;
            var state = StateOf(index);
            return state.Present ? state : null;
        }

        /// <summary>The headset at a base's address, the base itself at any other address, null for an absent headset.</summary>
        private static DeviceState At(DeviceState baseState, byte address)
        {
            var headset = states.Values.FirstOrDefault(s => s.Info.ParentPath == baseState.Info.Path && s.Address == address);
            return headset == null ? baseState : headset.Present ? headset : null;
        }

        private static int Key(byte address, byte mainCmd, byte subCmd)
        {
            return address << 16 | mainCmd << 8 | subCmd;
        }

        private static byte[] Read(DeviceState baseState, DeviceState target, byte address, byte mainCmd, byte subCmd)
        {
            byte[] value;
            if (baseState.Store.TryGetValue(Key(address, mainCmd, subCmd), out value))
                return value;
            if (mainCmd == IdentityCmd)
            {
                var info = target.Info;
                switch (subCmd)
                {
                    case NameCmd: return Text(info.Name);
                    case TypeCmd: return new byte[] { 2, (byte)(info.ProductId >> 8), (byte)info.ProductId };
                    case FirmwareCmd: return Text(info.FirmwareVersion);
                    case RealProductIdCmd: return new byte[] { (byte)info.ProductId, (byte)(info.ProductId >> 8) };
                }
            }
            return new byte[4];
        }

        private static byte[] Text(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text ?? "");
            return new[] { (byte)bytes.Length }.Concat(bytes).ToArray();
        }

        /// <summary>A write or event from the PC: data is stored; 0x02/0x04 without data asks for the headsets.</summary>
        private void Receive(ushort deviceIndex, DeviceState state, byte[] packet)
        {
            int end = Math.Min(packet.Length, Math.Max(6, packet[3] & 0x3F));
            if (end > 6)
                state.Store[Key(packet[0], packet[4], packet[5])] = packet.Skip(6).Take(end - 6).ToArray();
            else if (packet[4] == IdentityCmd && packet[5] == AttachCmd)
                foreach (var headset in states.Values.Where(s => s.Info.ParentPath == state.Info.Path && s.Present).ToList())
                {
                    var report = Packet(headset.Address, IdentityCmd, AttachCmd, headset.Address);
                    Post(() => { if (attached.Contains(deviceIndex)) protocolInputData(deviceIndex, report); });
                }
        }

        private static byte[] Packet(byte fromAddress, byte mainCmd, byte subCmd, params byte[] data)
        {
            var packet = new byte[6 + data.Length];
            packet[1] = fromAddress;
            packet[3] = (byte)(6 + data.Length);
            packet[4] = mainCmd;
            packet[5] = subCmd;
            data.CopyTo(packet, 6);
            return packet;
        }

        /// <summary>Delivers a packet from a device (or its headset) to every instance that has its base attached.</summary>
        private static void SendToBase(DeviceState state, byte[] packet)
        {
            string basePath = state.Info.ParentPath ?? state.Info.Path;
            foreach (var instance in instances)
            {
                int index = instance.paths.IndexOf(basePath);
                if (index >= 0)
                    instance.Post(() =>
                    {
                        if (instance.attached.Contains(index))
                            instance.protocolInputData(checked((ushort)index), packet);
                    });
            }
        }

        private void RaiseAttached(int index)
        {
            var info = StateOf(index).Info;
            lock (callbackLock)
            {
                attached.Add(index);
                deviceAttached(new GN_USB_DeviceInfo
                {
                    DeviceID = checked((ushort)index),
                    DeviceName = info.Name,
                    VendorID = (ushort)info.VendorId,
                    ProductID = (ushort)info.ProductId,
                    VersionNumber = Bcd(info.FirmwareVersion),
                    MainUsagePage = (ushort)info.MainUsagePage,
                    SerialNumber = info.SerialNumber
                });
            }
        }

        /// <summary>"1.52" gives 0x0152.</summary>
        private static ushort Bcd(string version)
        {
            var parts = (version ?? "").Split('.');
            int major, minor = 0;
            if (!int.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out major)
                || (parts.Length > 1 && !int.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out minor)))
                return 0;
            return (ushort)((major & 0xFF) << 8 | (minor & 0xFF));
        }

        private void Post(Action action)
        {
            try
            {
                events.Add(action);
            }
            catch (InvalidOperationException)
            {
                // Disposed: the device layer is gone.
            }
        }

        /// <summary>Events wait until an attach callback in progress has returned, as a device answers after enumeration.</summary>
        private void RunEvents()
        {
            foreach (var action in events.GetConsumingEnumerable())
            {
                try
                {
                    lock (callbackLock)
                        action();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("GNDeviceInterface event: " + e);
                }
            }
        }
    }
}
