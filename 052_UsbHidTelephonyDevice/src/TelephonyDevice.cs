/*
 * Drives a USB HID headset through its telephony top-level collection and, where present, through
 * the vendor collection with main usage page 0xFF00 and the GnProtocol link built on it. Commands
 * write HID outputs only when the collection declares the usage, and most of them record the
 * requested state in a property. Caller id, phone numbers and battery go out as protocol packets,
 * and the queries block until the reply arrives. Input from both collections reaches
 * OnHidButtonInput, which queues closures that a background thread started by the constructor runs
 * in order. A static table shared by all instances records, per device path, which instance holds
 * the lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using GnProtocol;
using UsbHidDeviceInterface;

namespace UsbHidTelephonyDevice
{
    /// <summary>
    /// A headset driven through the HID telephony collection (usage page 0x0B: buttons in, ringer
    /// out; LED page 0x08: hook, ring, mute, hold, message waiting, on-line) and, where the device
    /// has one, the GN vendor collection (0xFF00: line busy and link usages, and the GN protocol for
    /// caller id, stored phone numbers and battery). Button and state events are raised on a thread
    /// of the instance's own, in the order the device reports them.
    /// </summary>
    public class TelephonyDevice : ITelephonyDevice
    {
        /// <summary>
        /// Usage pages the code matches: TelephonyPage and LedPage in the telephony collection,
        /// GnInputPage for line-busy and link input from the vendor collection, and GnOutputPage
        /// for the link outputs written to it.
        /// </summary>
        public const int TelephonyPage = 0x0B, LedPage = 0x08, GnInputPage = 0xFF30, GnOutputPage = 0xFF40;
        // GN protocol: Device command, caller id and phone number sub-commands (phone numbers are
        // PhoneNumbers + PhoneNumberId); Status command, headset battery.
        public const byte GnDevice = 0x0D, GnCallerId = 0x60, GnPhoneNumbers = 0x61, GnStatus = 0x12, GnBattery = 0x02;

        /// <summary>
        /// Static, so the per-path lock is shared by every instance in the process; keys compare
        /// ignoring case, so paths that differ only in letter case count as one device.
        /// </summary>
        private static readonly Dictionary<string, TelephonyDevice> lockOwners = new Dictionary<string, TelephonyDevice>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps telephony-page usages to buttons. The phone keys 0xB0 to 0xB9 are computed in
        /// OnHidButtonInput instead, and any usage missing from both is dropped.
        /// </summary>
        private static readonly Dictionary<int, ButtonId> buttons = new Dictionary<int, ButtonId>
        {
            { 0x20, ButtonId.HookSwitch }, { 0x2F, ButtonId.MicMute }, { 0x2B, ButtonId.SpeakerPhone },
            { 0x21, ButtonId.Flash }, { 0x24, ButtonId.Redial }, { 0x26, ButtonId.RejectCall },
            { 0x50, ButtonId.SpeedDial }, { 0x70, ButtonId.VoiceMail }, { 0xBA, ButtonId.PhoneKeyStar }, { 0xBB, ButtonId.PhoneKeyPound }
        };

        // Buttons without a state: raised once per press, with a null value.
        private static readonly ButtonId[] eventButtons = { ButtonId.Flash, ButtonId.Redial, ButtonId.RejectCall, ButtonId.SpeedDial, ButtonId.VoiceMail };

        private readonly IUsbHidDevice usbHidDevice;
        /// <summary>
        /// Null when no collection has TelephonyPage as its main page; every Has check on it then
        /// answers false and its outputs are skipped.
        /// </summary>
        private readonly ITopLevelCollection telephony;
        /// <summary>
        /// Null without a 0xFF00 collection; gnProtocol is then never created, so caller id, phone
        /// numbers and battery are unavailable.
        /// </summary>
        private readonly ITopLevelCollection vendor;
        private readonly IGnProtocol gnProtocol;
        /// <summary>
        /// Destination address put in every packet Gnp sends; it is fixed at construction.
        /// </summary>
        private readonly byte gnpAddress;
        /// <summary>
        /// Queue of event raisers, filled by OnHidButtonInput and drained by the background thread;
        /// CompleteAdding in Dispose ends that thread once the queue is empty, and
        /// IsAddingCompleted also serves as the disposed flag.
        /// </summary>
        private readonly BlockingCollection<Action> events = new BlockingCollection<Action>();

        /// <summary>
        /// isUsbHeadset: the headset itself is on USB (GN protocol address 8); false for a base or
        /// dongle that relays to its headset (address 1).
        /// </summary>
        public TelephonyDevice(IUsbHidDevice usbHidDevice, bool isUsbHeadset)
        {
            // Assigned first because UsbDevicePath, used below for the thread name, reads through
            // this field.
            this.usbHidDevice = usbHidDevice;
            gnpAddress = (byte)(isUsbHeadset ? 8 : 1);
            // FirstOrDefault takes only the first collection with the page; any further one is
            // ignored.
            telephony = usbHidDevice.TopLevelCollections.FirstOrDefault(t => t.MainUsagePage == TelephonyPage);
            vendor = usbHidDevice.TopLevelCollections.FirstOrDefault(t => t.MainUsagePage == 0xFF00);
            if (vendor != null)
            {
                // Created only when the vendor collection exists, so every protocol method tests
                // gnProtocol for null first.
                gnProtocol = new GnProtocolOverUsbHid.GnProtocolOverUsbHid(usbHidDevice);
                // Both collections feed the same handler, which sorts input by usage page.
                vendor.ButtonInputReceived += OnHidButtonInput;
            }
            if (telephony != null)
            {
                telephony.ButtonInputReceived += OnHidButtonInput;
            }
            // A background thread, so it does not keep the process alive; it runs queued raisers
            // in arrival order, so handlers see events one at a time and off the HID input thread.
            new Thread(() => { foreach (var raise in events.GetConsumingEnumerable()) raise(); }) { IsBackground = true, Name = "TelephonyDevice " + UsbDevicePath }.Start();
        }

        public event EventHandler<ButtonInputEventArgs> ButtonInput;
        public event EventHandler<StateChangeEventArgs> StateChanged;
        public event EventHandler<BatteryChangeEventArgs> BatteryStatusChanged;

        public int ProductId { get { return usbHidDevice.ProductId; } }
        public string Name { get { return usbHidDevice.ProductName; } }
        public string AudioDeviceName { get { return usbHidDevice.ProductName; } }
        public Version FirmwareVersion { get { return usbHidDevice.FirmwareVersion; } }
        public string UsbDevicePath { get { return usbHidDevice.DevicePath; } }
        public string DeviceInstanceId { get { return usbHidDevice.DeviceInstanceId; } }
        public string SerialNumber { get { return usbHidDevice.SerialNumber; } }

        /// <summary>
        /// Feature usage 0xFF10 on page 0xFFFF of the vendor collection, the same usage
        /// SelectProprietaryHidTelephonyInterface sets.
        /// </summary>
        public bool HasProprietaryHidTelephonyInterface { get { return Has(vendor, 0xFF10, 0xFFFF); } }
        /// <summary>
        /// True whenever a telephony collection was found, without testing any particular usage.
        /// </summary>
        public bool IsLyncCompliant { get { return telephony != null; } }
        /// <summary>
        /// The subclass that can ring in the headset's audio overrides these; here reading gives
        /// false and setting throws NotSupportedException.
        /// </summary>
        public virtual bool IsInBandRingerSupported { get { return false; } }
        /// <summary>
        /// Either the ring indicator (LED 0x18) or the ringer output (telephony 0x9E) is enough.
        /// </summary>
        public bool IsOutBandRingerSupported { get { return Has(telephony, LedPage, 0x18) || Has(telephony, TelephonyPage, 0x9E); } }
        public virtual bool UseInBandRinger
        {
            get { return false; }
            set { throw new NotSupportedException("In-band ringing is set only on GN9330/GN9350"); }
        }
        public bool IsHookStateSupported { get { return Has(telephony, LedPage, 0x17); } }
        public bool IsMicrophoneMuteSupported { get { return Has(telephony, LedPage, 0x09); } }
        public bool IsCallOnHoldSupported { get { return Has(telephony, LedPage, 0x20); } }
        /// <summary>
        /// Both depend only on whether gnProtocol exists, not on a query to the device.
        /// </summary>
        public bool IsCallerIdSupported { get { return gnProtocol != null; } }
        public bool IsBatteryStatusSupported { get { return gnProtocol != null; } }
        public bool IsLineBusySupported { get { return Has(vendor, GnInputPage, 0x97); } }
        public bool IsOutOfRangeSupported { get { return false; } }
        public bool IsSetBusylightSupported { get { return Has(telephony, LedPage, 0x2A); } }
        public bool IsAudioLinkSupported { get { return Has(vendor, GnOutputPage, 0x2A); } }
        public bool IsMessageWaitingSupported { get { return Has(telephony, LedPage, 0x19); } }
        public bool IsQDConnectionStateSupported { get { return false; } }
        public bool IsJackConnectionStateSupported { get { return false; } }
        public bool IsCommunicationLinkSupported { get { return Has(vendor, GnOutputPage, 0xFFFB); } }

        /// <summary>
        /// The setters write these properties; IsLineBusy has no setter and changes only when the
        /// device reports line busy.
        /// </summary>
        public bool IsAudioLinkOpen { get; private set; }
        public bool IsCommunicationLinkOpen { get; private set; }
        public bool IsMicrophoneMuted { get; private set; }
        public bool IsRinging { get; private set; }
        public bool IsOffHook { get; private set; }
        public bool IsOnHold { get; private set; }
        public bool IsLineBusy { get; private set; }
        public bool IsOutOfRange { get { return false; } }
        public bool IsBusylightOn { get; private set; }
        public bool IsHeadsetDocked { get { return false; } }
        public bool IsHeadsetQDConnected { get { return false; } }
        public bool IsHeadsetJackConnected { get { return false; } }

        /// <summary>The lock is per device: held by at most one instance (one client) at a time.</summary>
        public bool IsLocked
        {
            // True only for the instance registered as owner of this path; another instance's lock
            // on the same path gives false.
            get { lock (lockOwners) return lockOwners.TryGetValue(UsbDevicePath, out var owner) && owner == this; }
        }

        public bool Lock()
        {
            lock (lockOwners)
            {
                // Fails only when another instance owns the path; calling Lock again as the owner
                // succeeds and changes nothing.
                if (lockOwners.TryGetValue(UsbDevicePath, out var owner) && owner != this)
                    return false;
                // Example: instances A and B on one path; A.Lock() returns true, and B.Lock()
                // returns false until A.Unlock().
                lockOwners[UsbDevicePath] = this;
                return true;
            }
        }

        public void Unlock()
        {
            lock (lockOwners)
            {
                // IsLocked takes lockOwners again; Monitor locks are re-entrant on the same
                // thread, so this does not block. Only the owner removes the entry, so Unlock by
                // any other instance does nothing.
                if (IsLocked)
                    lockOwners.Remove(UsbDevicePath);
            }
        }

        /// <summary>
        /// Each setter writes the output only when the collection declares the usage, but records
        /// the requested value in its property either way.
        /// </summary>
        public void SetHookState(bool offHook) { Output(telephony, LedPage, 0x17, offHook); IsOffHook = offHook; }
        public void SetAudioLinkState(bool linkOpen) { Output(vendor, GnOutputPage, 0x2A, linkOpen); IsAudioLinkOpen = linkOpen; }
        public void SetCommunicationLinkState(bool linkOpen) { Output(vendor, GnOutputPage, 0xFFFB, linkOpen); IsCommunicationLinkOpen = linkOpen; }
        public void SetMicrophoneMuted(bool muted) { Output(telephony, LedPage, 0x09, muted); IsMicrophoneMuted = muted; }
        public void SetCallOnHold(bool onHold) { Output(telephony, LedPage, 0x20, onHold); IsOnHold = onHold; }
        /// <summary>
        /// The only setter here that keeps no state property.
        /// </summary>
        public void SetMessageWaiting(bool msgWaiting) { Output(telephony, LedPage, 0x19, msgWaiting); }
        public void SetBusylightState(bool on) { Output(telephony, LedPage, 0x2A, on); IsBusylightOn = on; }

        public void SetRinger(bool ringing)
        {
            // Ring indicator and ringer output both follow ringing.
            SetRinger(ringing, false);
        }

        public void SetRinger(bool ringing, string callerId)
        {
            SetRinger(ringing, false);
            // Caller id goes out only when ringing is true.
            if (ringing)
                SetCallerId(callerId);
        }

        /// <summary>The ring indicator always follows; the ring tone (ringer output) only when asked for.</summary>
        public virtual void SetRinger(bool ringing, bool noRingTone)
        {
            // Output skips usages the collection lacks, so a device with only one of the two ring
            // usages still gets that one.
            Output(telephony, LedPage, 0x18, ringing);
            // Example: ringing true with noRingTone true turns the ring indicator on but writes
            // false to the ringer output.
            if (Has(telephony, TelephonyPage, 0x9E))
                Output(telephony, TelephonyPage, 0x9E, ringing && !noRingTone);
            IsRinging = ringing;
        }

        public void SetCallerId(string callerId)
        {
            // Without the vendor collection the call returns without sending anything.
            if (gnProtocol == null)
                return;
            // Null becomes an empty text, sent with length 0.
            byte[] text = Encoding.UTF8.GetBytes(callerId ?? string.Empty);
            // The data is the sub-command, a length byte, then the UTF-8 bytes, so "Bob" gives 60
            // 03 42 6F 62; the (byte) cast keeps only the low eight bits, so a 300-byte text is
            // announced as 44.
            Gnp(GnpPacket.PacketType.Set, GnDevice, new[] { GnCallerId, (byte)text.Length }.Concat(text).ToArray());
        }

        public BatteryStatus GetBatteryStatus()
        {
            if (gnProtocol == null)
                return null;
            // Blocks until the response packet arrives. The reply needs at least three data bytes,
            // or the indexing below throws IndexOutOfRangeException; flags 0x03 with level 0x50
            // read as charging, battery low, 80 percent.
            byte[] data = Gnp(GnpPacket.PacketType.Request, GnStatus, new[] { GnBattery }).Data;
            // Reply: sub-command, flags (bit 0 charging, bit 1 battery low), level in percent.
            return new BatteryStatus { Charging = (data[1] & 1) != 0, BatteryLow = (data[1] & 2) != 0, LevelInPercent = data[2] };
        }

        public string GetPhoneNumber(PhoneNumberId id)
        {
            if (gnProtocol == null)
                return null;
            // The sub-command is GnPhoneNumbers plus the id's numeric value, so an id of 2 asks
            // with 0x63. The length byte is clipped to the bytes present: length 10 in a 6-byte
            // reply reads 4 bytes.
            byte[] data = Gnp(GnpPacket.PacketType.Request, GnDevice, new[] { (byte)(GnPhoneNumbers + (int)id) }).Data;
            // Reply: sub-command, length, text; nothing stored gives null.
            return data.Length < 2 || data[1] == 0 ? null : Encoding.UTF8.GetString(data, 2, Math.Min(data[1], data.Length - 2));
        }

        public void SelectProprietaryHidTelephonyInterface()
        {
            // A device without the vendor feature is left unchanged and no error is raised.
            if (HasProprietaryHidTelephonyInterface)
                vendor.SetHidButtonFeature(0xFF10, 0xFFFF, true);
        }

        private GnpPacket Gnp(GnpPacket.PacketType type, byte command, byte[] data)
        {
            // Called only after a null check of gnProtocol; it waits for the device's response and
            // returns that packet.
            return gnProtocol.SendGnProtocolPacketAndWaitForResponse(new GnpPacket { DestinationAddress = gnpAddress, Type = type, Command = command, Data = data });
        }

        private static bool Has(ITopLevelCollection collection, int usagePage, int usage)
        {
            // Accepts a null collection, so capability checks and outputs still work when either
            // collection is absent.
            return collection != null && collection.HasUsage(usagePage, usage);
        }

        private static void Output(ITopLevelCollection collection, int usagePage, int usage, bool value)
        {
            // Usages the collection lacks are skipped without notice; callers cannot tell whether
            // the output was written.
            if (Has(collection, usagePage, usage))
                collection.SetHidButtonOutput(usagePage, usage, value);
        }

        /// <summary>
        /// Telephony buttons (page 0x0B) become ButtonInput, line busy and the link usages of the
        /// vendor page become StateChanged. The device's reports of the indicators set here are not
        /// buttons and are passed over.
        /// </summary>
        private void OnHidButtonInput(object sender, HidButtonInputEventArgs e)
        {
            // Runs on the thread that raises ButtonInputReceived and only queues work; the public
            // events are raised on the queue thread.
            int page = e.UsageInfo.UsagePage, usage = e.UsageInfo.Usage;
            bool value = e.Value;
            if (page == GnInputPage)
            {
                // Any usage other than 0x97 and 0x2A is labelled CommunicationLink here, but the
                // check below queues it only for 0xFFFB; other vendor usages are dropped.
                StateId state = usage == 0x97 ? StateId.LineBusy : usage == 0x2A ? StateId.AudioLink : StateId.CommunicationLink;
                // IsLineBusy is set here, before the event is queued; the link usages update no
                // property.
                if (usage == 0x97)
                    IsLineBusy = value;
                if (usage == 0x97 || usage == 0x2A || usage == 0xFFFB)
                    events.Add(() => StateChanged?.Invoke(this, new StateChangeEventArgs { State = state, Value = value }));
                return;
            }
            // LED-page reports of the indicators, and reports from any other page, stop here.
            if (page != TelephonyPage)
                return;
            ButtonId button;
            // Phone keys rely on PhoneKey0 to PhoneKey9 being consecutive enum values: usage 0xB5
            // gives PhoneKey0 + 5.
            if (usage >= 0xB0 && usage <= 0xB9)
                button = ButtonId.PhoneKey0 + (usage - 0xB0);
            else if (!buttons.TryGetValue(usage, out button))
                return;
            // For stateless buttons, releases are dropped and presses carry a null Value; other
            // buttons raise both edges with the reported bool, for example MicMute gives true when
            // pressed and false when released.
            bool isEvent = eventButtons.Contains(button);
            if (isEvent && !value)
                return;
            events.Add(() => ButtonInput?.Invoke(this, new ButtonInputEventArgs { Button = button, Value = isEvent ? (bool?)null : value }));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Returns on the finalizer path and on any later call, since IsAddingCompleted turns
            // true on the first full dispose.
            if (!disposing || events.IsAddingCompleted)
                return;
            // The lock entry is removed first, so another instance can take the path.
            Unlock();
            // Handlers are detached before CompleteAdding, because an Add after it would throw
            // InvalidOperationException.
            if (telephony != null)
                telephony.ButtonInputReceived -= OnHidButtonInput;
            if (vendor != null)
                vendor.ButtonInputReceived -= OnHidButtonInput;
            // The background thread still runs whatever is queued and then leaves its loop.
            events.CompleteAdding();
            if (gnProtocol != null)
                gnProtocol.Dispose();
            // Disposed after the protocol object, which was built on this device.
            usbHidDevice.Dispose();
        }
    }

    public class GN2100 : TelephonyDevice
    {
        /// <summary>
        /// Passes true, so packets go to address 8, the headset itself.
        /// </summary>
        public GN2100(IUsbHidDevice usbHidDevice) : base(usbHidDevice, true) { }
    }

    public class GN8120 : TelephonyDevice
    {
        public GN8120(IUsbHidDevice usbHidDevice) : base(usbHidDevice, true) { }
    }

    /// <summary>GN9330/GN9350: the base can ring in the headset's audio (in-band) instead of its own ringer.</summary>
    public class GN93X0 : TelephonyDevice
    {
        public GN93X0(IUsbHidDevice usbHidDevice) : base(usbHidDevice, true) { }
        public override bool IsInBandRingerSupported { get { return true; } }
        /// <summary>
        /// A plain auto-property here, so setting it does not throw; it starts false.
        /// </summary>
        public override bool UseInBandRinger { get; set; }

        public override void SetRinger(bool ringing, bool noRingTone)
        {
            // With in-band ringing on, the ringer output stays off for every ring while the ring
            // indicator still follows ringing.
            base.SetRinger(ringing, noRingTone || UseInBandRinger);
        }
    }
}
