/*
 * Keeps the set of attached telephony devices up to date from a HID device watcher. On
 * construction the service opens every device the watcher already lists, then subscribes to
 * arrivals and removals. Arrivals that Open accepts are added and announced through DeviceAdded; a
 * removal is matched by path, taken out of the list, announced, and only then marked removed. The
 * list is guarded by locking on itself, because it is touched from the constructor, the watcher's
 * callbacks, AvailableDevices and Dispose. CreateIntegrationService returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UsbDeviceInfo;
using Hid = UsbHidTelephonyDevice;

namespace FenlarioHidTelephonyApi
{
    public static class ServiceFactory
    {
        /// <summary>The attached HID telephony devices, and notice of those attached and removed later.</summary>
        public static IDeviceService CreateDeviceService()
        {
            return new DeviceService();
        }

        /// <summary>
        /// The integration (focus) service is another program of the suite, not part of this one: none
        /// is had, and its users work without focus handling (every client counts as in focus).
        /// </summary>
        public static IIntegrationService CreateIntegrationService()
        {
            // Callers get null here every time, so any use of the result needs a null check first.
            return null;
        }
    }

    public interface IDeviceService : IDisposable
    {
        IEnumerable<IHidTelephonyDevice> AvailableDevices { get; }
        event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
    }

    public interface IIntegrationService
    {
        event EventHandler FocusChanged;
        bool IsInFocus { get; }
        ClientStateId ClientState { set; }
        string CallControlDeviceName { set; }
        string AudioInputDeviceName { set; }
        string AudioOutputDeviceName { set; }
        void ConnectClient(Guid id, string name, Version version);
        void DisconnectClient(Guid id);
    }

    public enum ClientStateId
    {
        Available,
        NotAvailable
    }

    public class DeviceAddedEventArgs : EventArgs
    {
        public DeviceAddedEventArgs(IHidTelephonyDevice device) { Device = device; }
        public IHidTelephonyDevice Device { get; private set; }
    }

    public class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(IHidTelephonyDevice device) { Device = device; }
        public IHidTelephonyDevice Device { get; private set; }
    }

    /// <summary>
    /// Opens every attached HID device that has a telephony collection (usage page 0x0B) as a
    /// telephony device, and follows the devices attached and removed.
    /// </summary>
    internal class DeviceService : IDeviceService
    {
        private const int TelephonyPage = 0x0B;

        private readonly HidDeviceWatcher.HidDeviceWatcher watcher = new HidDeviceWatcher.HidDeviceWatcher();
        /// <summary>
        /// Guarded by lock on the list itself wherever it is read or changed.
        /// </summary>
        private readonly List<HidTelephonyDevice> devices = new List<HidTelephonyDevice>();

        public DeviceService()
        {
            // Devices found here are added without a DeviceAdded event, since only OnDeviceArrived
            // raises it; callers see them through AvailableDevices.
            foreach (var info in watcher.Devices)
                Open(info);
            watcher.DeviceArrived += OnDeviceArrived;
            watcher.DeviceRemoved += OnDeviceRemoved;
        }

        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;

        public IEnumerable<IHidTelephonyDevice> AvailableDevices
        {
            // ToArray returns a snapshot, so callers can enumerate it while devices come and go.
            get { lock (devices) return devices.ToArray(); }
        }

        public void Dispose()
        {
            watcher.Dispose();
            lock (devices)
            {
                // Each device is marked removed and its HID device disposed, without a
                // DeviceRemoved event.
                devices.ForEach(d => d.Remove());
                devices.Clear();
            }
        }

        private void OnDeviceArrived(UsbHidDeviceInfo info)
        {
            // Open returns null for a device without a telephony collection or one that cannot be
            // opened, and then no event is raised.
            var device = Open(info);
            if (device != null)
                DeviceAdded?.Invoke(this, new DeviceAddedEventArgs(device));
        }

        private void OnDeviceRemoved(UsbHidDeviceInfo info)
        {
            HidTelephonyDevice device;
            lock (devices)
            {
                // Paths are compared ignoring case. When nothing matches, for example a
                // non-telephony device that Open skipped, device is null, List.Remove(null) just
                // returns false, and the method returns below.
                device = devices.FirstOrDefault(d => string.Equals(d.UsbDevicePath, info.DevicePath, StringComparison.OrdinalIgnoreCase));
                devices.Remove(device);
            }
            if (device == null)
                return;
            // Raised before Remove, so handlers can still call into the device before it is
            // disposed.
            DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(device));
            device.Remove();
        }

        private HidTelephonyDevice Open(UsbHidDeviceInfo info)
        {
            // Only devices with at least one top-level collection on usage page 0x0B are opened;
            // others return null untouched.
            if (!info.TopLevelCollections.Any(t => t.MainUsagePage == TelephonyPage))
                return null;
            UsbHidDevice.UsbHidDevice usbHidDevice;
            try
            {
                usbHidDevice = new UsbHidDevice.UsbHidDevice(info);
            }
            catch (IOException)
            {
                // Only IOException is turned into null; any other failure while opening propagates
                // to the caller.
                return null;
            }
            var telephonyDevice = Hid.TelephonyDeviceFactory.CreateInstance(usbHidDevice);
            if (telephonyDevice == null)
            {
                // Disposed here because no telephony device was made to hold it.
                usbHidDevice.Dispose();
                return null;
            }
            var device = new HidTelephonyDevice(telephonyDevice);
            // Open runs both in the constructor and from the watcher's arrival callback, so the
            // add is locked.
            lock (devices)
                devices.Add(device);
            return device;
        }
    }
}
