using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using FenlarioHidTelephonyApi;

namespace JpcsSdkDeviceService
{
    /// <summary>
    /// Implementation of class DeviceService.
    /// </summary>
    public class DeviceService
    {
        #region fields

        /// <summary>
        /// Created eagerly when the class is first used. The private constructor keeps this the
        /// only instance, which every ServiceProxy shares.
        /// </summary>
        private static readonly DeviceService instance = new DeviceService();

        /// <summary>
        /// List of registered clients.
        /// </summary>
        private readonly List<Client> attachedClients;

        /// <summary>
        /// List of attached devices.
        /// </summary>
        private readonly List<DeviceProxy> attachedDevices;

        /// <summary>
        /// Next device handle to be used.
        /// </summary>
        private int nextDeviceHandle;

        /// <summary>
        /// Indicates if device service is shutting down.
        /// </summary>
        private volatile bool shuttingDown;

        /// <summary>
        /// Library device source. It is null until Initialize succeeds and again after Shutdown.
        /// </summary>
        private IDeviceService deviceService;
        #endregion

        public static DeviceService Instance { get { return instance; } }

        #region constructorsAndDestructors

        /// <summary>
        /// Initializes a new instance of the class <see cref="DeviceService"/>.
        /// </summary>
        private DeviceService()
        {
            nextDeviceHandle = 0;
            shuttingDown = false;

            attachedClients = new List<Client>();
            attachedDevices = new List<DeviceProxy>();

        }

        #endregion

        #region methods

        /// <summary>
        /// Initializes the device service. This method must be called after constructing the device service.
        /// </summary>
        public bool Initialize()
        {
            try
            {
                // Existing devices are listed before DeviceAdded is subscribed, so this loop fills
                // attachedDevices without a lock. Handles start at 1; for example, three devices
                // get 1, 2 and 3.
                deviceService = ServiceFactory.CreateDeviceService();
                var availableDevices = deviceService.AvailableDevices;

                foreach (var device in availableDevices)
                {
                    Interlocked.Increment(ref nextDeviceHandle);
                    var deviceProxy = new DeviceProxy(device, nextDeviceHandle);
                    attachedDevices.Add(deviceProxy);
                }

                deviceService.DeviceAdded += OnDeviceAdded;
                deviceService.DeviceRemoved += OnDeviceRemoved;
            }
            catch (Exception)
            {
                // Any exception from the factory or the device listing reports false, and Main
                // then does not start the service.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shutdown the device service.
        /// </summary>
        public void Shutdown()
        {
            // Set first so GetClient returns null and ClientDetached returns at once. This leaves
            // attachedClients untouched while it is walked and cleared below.
            shuttingDown = true;

            try
            {
                lock (attachedClients)
                {
                    foreach (Client client in attachedClients)
                    {
                        // Clients are shut down and disposed before the device source is released.
                        client.Shutdown(true);
                        client.Dispose();
                    }
                    attachedClients.Clear();
                }

                if (deviceService != null)
                {
                    // Handlers are removed before the device source is disposed.
                    deviceService.DeviceAdded -= OnDeviceAdded;
                    deviceService.DeviceRemoved -= OnDeviceRemoved;
                    deviceService.Dispose();
                    deviceService = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Callback when a USB device has been attached.
        /// </summary>
        private void OnDeviceAdded(object sender, DeviceAddedEventArgs deviceAddedEventArgs)
        {
            Trace.WriteLine("JpcsSdkDeviceService: Device attached: " + deviceAddedEventArgs.Device.Name);
            
            // The handle is taken before the duplicate check, so a rejected duplicate still uses
            // up a number. Handles stay unique but may skip values.
            Interlocked.Increment(ref nextDeviceHandle);
            
            FenlarioDeviceAPI.DeviceAttachedEventArgs deviceAttachedEventArgs;
            lock (attachedDevices)
            {
                var device = new DeviceProxy(deviceAddedEventArgs.Device, nextDeviceHandle);
                // Duplicate detection relies on DeviceProxy's equality.
                if (!attachedDevices.Contains(device))
                {
                    attachedDevices.Add(device);
                }
                else
                {
                    Trace.WriteLine("DeviceService ERROR: Device already attached!!!");
                    return;
                }

                // Event data is copied inside the devices lock. Clients are notified after that
                // lock is released, holding only the clients lock.
                deviceAttachedEventArgs = new FenlarioDeviceAPI.DeviceAttachedEventArgs()
                                          {
                                              deviceHandle = device.DeviceHandle,
                                              productId = device.ProductId,
                                              productName = device.ProductName,
                                              firmwareVersion = device.FirmwareVersion
                                          };
            }

            // Notify clients about the new device
            lock (attachedClients)
            {
                foreach (Client client in attachedClients)
                {
                    client.NotifyDeviceAttached(deviceAttachedEventArgs);
                }
            }
        }

        /// <summary>
        /// Callback when a USB device has been detached.
        /// </summary>
        private void OnDeviceRemoved(object sender, DeviceRemovedEventArgs deviceRemovedEventArgs)
        {
            Trace.WriteLine("JpcsSdkDeviceService: Device detached: " + deviceRemovedEventArgs.Device.Name);

            // -1 means not found. Handles start at 1, so no attached device has it, and clients
            // are notified only when a match was removed.
            int deviceHandle = -1;
            lock (attachedDevices)
            {
                foreach (DeviceProxy device in attachedDevices)
                {
                    if (device.UsbDevicePath.Equals((deviceRemovedEventArgs.Device.UsbDevicePath)))
                    {
                        deviceHandle = device.DeviceHandle;
                        // Removing inside foreach works only because the loop breaks straight
                        // after.
                        attachedDevices.Remove(device);
                        break;
                    }
                }
            }

            // Notify clients about detached device
            lock (attachedClients)
            {
                if (deviceHandle != -1)
                {
                    foreach (Client client in attachedClients)
                    {
                        client.NotifyDeviceDetached(deviceHandle);
                    }
                }
            }
        }

        /// <summary>
        /// Clients call this to attach to the device service.
        /// </summary>
        public void ClientAttached(Client client)
        {
            // Check for unique handle
            lock (attachedClients)
            {
                // A duplicate handle throws before the client is added, so the list never holds
                // two clients with one handle.
                foreach (var other in attachedClients)
                {
                    if (client.Handle == other.Handle)
                    {
                        throw new FenlarioDeviceAPI.ClientHandleAlreadyInUseException(client.Handle, "Client handle already in use");
                    }
                }
                attachedClients.Add(client);
            }

            // Send currently attached devices to the client
            lock (attachedDevices)
            {
                // The new client gets one attach notification per device already present. The two
                // locks are taken one after the other, never nested.
                foreach (DeviceProxy device in attachedDevices)
                {
                    var args = new FenlarioDeviceAPI.DeviceAttachedEventArgs
                                   {
                                       deviceHandle = device.DeviceHandle, 
                                       productId = device.ProductId,
                                       productName = device.ProductName,
                                       firmwareVersion = device.FirmwareVersion
                                   };
                    client.NotifyDeviceAttached(args);
                }
            }
        }

        /// <summary>
        /// Clients call this to detach from the device service.
        /// </summary>
        public void ClientDetached(int clientHandle)
        {
            // During shutdown, Shutdown owns disposal and removal, so this returns without
            // touching the list.
            if (shuttingDown)
            {
                return;
            }

            Client client = GetClient(clientHandle);
            if (client != null)
            {
                client.Dispose();
                lock (attachedClients)
                {
                    attachedClients.Remove(client);
                }
            }
        }

        /// <summary>
        /// Sets if client's softphone is available or not.
        /// 
        /// Available means for instance if it has a call pending and should 
        /// be able to receive call controls from device. When the device 
        /// services is in the role of pass through it should be informed 
        /// when the client softphone is available. The device service shall 
        /// not forward any call controls to the softphone when it is not 
        /// available.
        /// </summary>
        public void SetSoftphoneAvailable(int clientHandle, bool available)
        {
            Client client = GetClient(clientHandle);
            if (client != null)
            {
                client.SetSoftphoneAvailable(available);
            }
        }

        /// <summary>
        /// Method to open a specific device.
        /// </summary>
        public FenlarioDeviceAPI.IDevice OpenDevice(int clientHandle, int deviceHandle)
        {
            // Must be done in two steps since a client cannot open the same device multiple times.
            FenlarioDeviceAPI.IDevice deviceProxy = null;
            // An unknown handle throws FenlarioAPIException. This includes every handle once
            // shutdown has begun, since GetClient then returns null.
            Client client = GetClient(clientHandle);
            if (client != null)
            {
                lock (attachedDevices)
                {
                    foreach (DeviceProxy device in attachedDevices)
                    {
                        if (device.DeviceHandle == deviceHandle)
                        {
                            // A client may open a device only once. A second open throws
                            // DeviceAlreadyOpenException and records nothing.
                            deviceProxy = device;

                            // Check for multiple device opens by one client
                            if (client.IsDeviceOpen(deviceHandle))
                            {
                                throw new FenlarioDeviceAPI.DeviceAlreadyOpenException(deviceHandle, "Device already open");
                            }
                            client.AddOpenDevice(device);
                            break;
                        }
                    }
                }
            }
            else
            {
                throw new FenlarioDeviceAPI.FenlarioAPIException("Invalid client handle: " + clientHandle);
            }

            // If device handle cannot be found in list of attached devices, throw exception
            if (deviceProxy == null)
            {
                // Reached when no attached device has deviceHandle, for example after it was
                // detached.
                throw new FenlarioDeviceAPI.InvalidDeviceHandleException(deviceHandle, "Invalid device handle: " + deviceHandle);
            }

            return deviceProxy;
        }

        /// <summary>
        /// Get the client with the specified handle.
        /// </summary>
        public Client GetClient(int clientHandle)
        {
            // Returns null while shutting down or when no client has the handle.
            if (!shuttingDown)
            {
                lock (attachedClients)
                {
                    foreach (Client client in attachedClients)
                    {
                        if (client.Handle == clientHandle)
                        {
                            return client;
                        }
                    }
                }
            }
            return null;
        }
        #endregion
    }
}
