/*
 * Connects clients of a device service to HID telephony headsets and exposes each headset through
 * the FenlarioDeviceAPI IDevice interface. A Client keeps one connection's callbacks, the
 * DeviceProxy objects it has opened, and an optional integration service that reports focus and
 * receives the chosen device names. A DeviceProxy maps numeric parameter ids onto calls to the
 * underlying HID device, and rethrows the HID layer's exceptions as FenlarioDeviceAPI exceptions
 * that carry the device handle. Parameter listeners are registered per client handle as
 * ParameterEventConverter objects; these turn the device's ButtonInput and StateChanged events
 * into parameter events, and mark them unavailable while the owning client is out of focus.
 * DeviceProxy.Close and Client.Dispose both release devices through Client.RemoveOpenDevice, which
 * unlocks the device and detaches that client's listeners before dropping the entry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using FenlarioDeviceAPI;
using System.Diagnostics.Contracts;
using FenlarioHidTelephonyApi;

namespace JpcsSdkDeviceService
{
   /// <summary>
   ///   Client proxy class. This class is instantiated for each client connected to the service.
   /// </summary>
   public class Client
   {
      /// <summary>
      /// Handle
      /// </summary>
      private int handle;
      /// <summary>
      /// Client id
      /// </summary>
      private readonly Guid id;
      /// <summary>
      /// Client name
      /// </summary>
      private readonly string name;
      /// <summary>
      /// Client version
      /// </summary>
      private readonly Version version;
      /// <summary>
      /// Shutdown event handler
      /// </summary>
      private ShutdownEventHandler shutdownEventHandler;
      /// <summary>
      /// Device attached event handler
      /// </summary>
      private DeviceAttachedEventHandler deviceAttachedEventHandler;
      /// <summary>
      /// Device detached event handler
      /// </summary>
      private DeviceDetachedEventHandler deviceDetachedEventHandler;
      /// <summary>
      /// Open devices
      /// </summary>
      private List<DeviceProxy> openDevices;
      /// <summary>
      /// Async results
      /// </summary>
      private Dictionary<int, IAsyncResult> asyncResultDictionary;
      /// <summary>
      /// Integration service instance
      /// </summary>
      private IIntegrationService integrationService;

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="handle">Handle</param>
      /// <param name="id">Client id</param>
      /// <param name="name">Client name</param>
      /// <param name="version">Client version</param>
      /// <param name="isSoftphone">True if client is a softphone</param>
      /// <param name="isAliveHandler">Arbitrary signature the service can call to check if the client is still up</param>
      /// <param name="shutdownEventHandler">Method the service can call when the service is shutting down</param>
      /// <param name="deviceAttachedEventHandler">Method the service can call to notify that a device is attached</param>
      /// <param name="deviceDetachedEventHandler">Method the service can call to notify that a device is detached</param>
      public Client(int handle, Guid id, string name, Version version, bool isSoftphone, IsAliveHandler isAliveHandler,
         ShutdownEventHandler shutdownEventHandler, DeviceAttachedEventHandler deviceAttachedEventHandler, DeviceDetachedEventHandler deviceDetachedEventHandler)
      {
         this.handle = handle;
         this.id = id;
         this.name = name;
         this.version = version;
         this.shutdownEventHandler = shutdownEventHandler;
         this.deviceAttachedEventHandler = deviceAttachedEventHandler;
         this.deviceDetachedEventHandler = deviceDetachedEventHandler;

         // Starts true, so parameter events raised before the first FocusChanged report the device
         // as available.
         this.IsInFocus = true;

         this.openDevices = new List<DeviceProxy>();
         this.asyncResultDictionary = new Dictionary<int, IAsyncResult>();

         // If the factory throws, integrationService stays null. Every later use of the field
         // checks for null, so the client still works without the integration features.
         try
         {
            this.integrationService = FenlarioHidTelephonyApi.ServiceFactory.CreateIntegrationService();
            if (null != this.integrationService)
            {
               try
               {
                  // The handler is attached before ConnectClient is called, so any FocusChanged
                  // raised from then on updates IsInFocus.
                  this.integrationService.FocusChanged += new EventHandler(this.OnFocusChanged);

                  // The client registers under a prefixed name. For example, a client named
                  // "Phone" is registered as "[JPCSSDK]Phone".
                  this.integrationService.ConnectClient(id, "[JPCSSDK]" + name, version);

                  Debug.WriteLine("JpcsSdkDeviceService: Connected client");
               }
               catch (Exception e)
               {
                  // Only the failure is logged. The service reference and the FocusChanged
                  // subscription stay in place, so later calls still go to the integration
                  // service.
                  Trace.WriteLine("JpcsSdkDeviceService: integrationService.ConnectClient exception: " + e.Message);
               }
            }
            else
            {
               Debug.WriteLine("JpcsSdkDeviceService: integrationService is null!");
            }
         }
         catch (Exception)
         {
            Debug.WriteLine("JpcsSdkDeviceService: ServiceFactory.CreateIntegrationService() failed");
         }
      }

      /// <summary>
      /// Client handle
      /// </summary>
      public int Handle { get { return this.handle; } }
      /// <summary>
      /// Client id
      /// </summary>
      public Guid Id { get { return this.id; } }
      /// <summary>
      /// CLient name
      /// </summary>
      public string Name { get { return this.name; } }
      /// <summary>
      /// Client version
      /// </summary>
      public Version Version { get { return this.version; } }
      /// <summary>
      /// In focus flag
      /// </summary>
      public bool IsInFocus { get; private set; }

      /// <summary>
      /// Set softphone available or not
      /// </summary>
      /// <param name="available">True if available, else false</param>
      public void SetSoftphoneAvailable(bool available)
      {
         // Maps the flag onto ClientStateId.Available or ClientStateId.NotAvailable. Nothing
         // happens when no integration service was created.
         if (null != this.integrationService)
         {
            this.integrationService.ClientState = available ? ClientStateId.Available : ClientStateId.NotAvailable;
         }
      }

      /// <summary>
      /// First Adds a device to list of open devices for client. Then sets OfflineDevice for client.
      /// </summary>
      /// <param name="device"></param>
      public void AddOpenDevice(DeviceProxy device)
      {
         // The list lock also covers the device-name updates. With several open devices, the names
         // always reflect the one added last.
         lock (this.openDevices)
         {
            this.openDevices.Add(device);

            if (null != this.integrationService)
            {
               // Exceptions from the name setters are swallowed, so the device stays in the open
               // list even if the integration service rejects the names.
               try
               {
                  this.integrationService.CallControlDeviceName = device.ProductName;
                  this.integrationService.AudioInputDeviceName = device.ProductName;
                  this.integrationService.AudioOutputDeviceName = device.ProductName;
               }
               catch (Exception)
               {
               }
            }
         }
      }

      /// <summary>
      /// Removes the device handle from open devices. Then sets OfflineDevice for client.
      /// </summary>
      /// <param name="deviceHandle"></param>
      public void RemoveOpenDevice(int deviceHandle)
      {
         // Dispose calls this while it already holds the same lock. Monitor locks are re-entrant
         // on one thread, so this does not deadlock.
         lock (this.openDevices)
         {
            // Get open device
            DeviceProxy dev = this.GetOpenDevice(deviceHandle);
            // An unknown handle is a silent no-op. A known device is unlocked first, then this
            // client's listeners are cleared, and only then is the entry removed. This ensures the
            // client leaves no lock or event subscription behind on the device.
            if (null != dev)
            {
               // Release device
               dev.Unlock(this.handle);
               // Clear event handler
               dev.ClearParameterEventListener(this.handle);
               dev.ClearDeviceAttachedDetachedEventListeners(handle);
               // Remove from list
               this.openDevices.Remove(dev);
            }
         }
      }

      /// <summary>
      /// Get opened devices
      /// </summary>
      public DeviceProxy[] GetOpenDevices()
      {
         // ToArray returns a copy, so the array the caller gets does not change when devices are
         // later added or removed.
         return this.openDevices.ToArray();
      }

      /// <summary>
      /// Check if a device is opened
      /// </summary>
      /// <param name="deviceHandle">Device handle</param>
      /// <returns></returns>
      public bool IsDeviceOpen(int deviceHandle)
      {
         // Matches on DeviceHandle, the same identity that DeviceProxy.Equals uses.
         lock (this.openDevices)
         {
            foreach (DeviceProxy open in this.openDevices)
            {
               if (open.DeviceHandle == deviceHandle)
               {
                  return true;
               }
            }
         }
         return false;
      }

      /// <summary>
      /// Get open device
      /// </summary>
      /// <param name="deviceHandle"></param>
      /// <returns></returns>
      private DeviceProxy GetOpenDevice(int deviceHandle)
      {
         // Takes no lock of its own. Both callers, RemoveOpenDevice and NotifyDeviceDetached, call
         // it while holding the openDevices lock. Returns the first match, or null.
         foreach (DeviceProxy open in this.openDevices)
         {
            if (open.DeviceHandle == deviceHandle)
            {
               return open;
            }
         }

         return null;
      }

      /// <summary>
      /// Dispose from remoting
      /// </summary>
      public void Dispose()
      {
         // Always removes the head entry by its handle. That entry is guaranteed to match, so the
         // count drops on every pass and the loop ends. Each device is unlocked and its listeners
         // cleared on the way.
         lock (this.openDevices)
         {
            // Remove all opened devices
            while (this.openDevices.Count > 0)
            {
               this.RemoveOpenDevice(this.openDevices[0].DeviceHandle);
            }
         }
         if (null != this.integrationService)
         {
            // A freshly built delegate unsubscribes correctly, because delegate equality compares
            // the target object and method rather than the delegate instance.
            this.integrationService.FocusChanged -= new EventHandler(this.OnFocusChanged);
            try
            {
               // A disconnect failure is only logged. The field is cleared in any case, so later
               // calls such as SetSoftphoneAvailable become no-ops.
               this.integrationService.DisconnectClient(this.id);
            }
            catch (Exception)
            {
               Debug.WriteLine("JpcsSdkDeviceService: integrationService.DisconnectClient failed!");
            }
            this.integrationService = null;
         }
         // Clearing the results and zeroing the handle leave the object in a reset state. The
         // handle value 0 is used after this point.
         this.asyncResultDictionary.Clear();
         this.handle = 0;
      }

      /// <summary>
      /// Notify device attach
      /// </summary>
      /// <param name="args">Event args</param>
      public void NotifyDeviceAttached(DeviceAttachedEventArgs args)
      {
         try
         {
            // Only RemotingException is caught and logged. Any other exception from the client's
            // callback propagates to the caller.
            this.deviceAttachedEventHandler.Invoke(args);
         }
         catch (RemotingException e)
         {
            Trace.WriteLine("Client.NotifyDeviceAttached exception: " + e.Message);
         }
      }

      /// <summary>
      /// Notify device detach
      /// </summary>
      /// <param name="deviceHandle">Device handle</param>
      public void NotifyDeviceDetached(int deviceHandle)
      {
         // Drops the entry directly rather than through RemoveOpenDevice. As a result, no Unlock
         // or listener clearing is sent to the detached device. All exceptions are caught and
         // logged, so the caller is never interrupted.
         try
         {
            lock (this.openDevices)
            {
               DeviceProxy dev = this.GetOpenDevice(deviceHandle);
               if (null != dev)
               {
                  this.openDevices.Remove(dev);
               }
            }
            // The client is notified after the entry is removed, so a callback that queries
            // IsDeviceOpen for this handle already sees false.
            this.deviceDetachedEventHandler.Invoke(deviceHandle);
         }
         catch (RemotingException e)
         {
            Trace.WriteLine("Client.NotifyDeviceDetached exception: " + e.Message);
         }
         catch (Exception e)
         {
            Trace.WriteLine("Client.NotifyDeviceDetached exception: " + e.Message);
         }
      }

      /// <summary>
      /// Shutdown
      /// </summary>
      /// <param name="serverIsShuttingDown">Server is shut down or just serial port</param>
      public void Shutdown(bool serverIsShuttingDown)
      {
         try
         {
            // The flag tells the client whether the whole server is going down or only the serial
            // port. Any exception from the callback is logged and swallowed.
            this.shutdownEventHandler.Invoke(serverIsShuttingDown);
         }
         catch (Exception e)
         {
            Trace.WriteLine("Client.Shutdown() exception: " + e.Message);
         }
      }

      #region ServiceTool and ADHD Integration

      /// <summary>
      /// Focus changed
      /// </summary>
      /// <param name="sender">Sender</param>
      /// <param name="eventArgs">Arguments</param>
      private void OnFocusChanged(object sender, EventArgs eventArgs)
      {
         if (null != this.integrationService)
         {
            // Copies the focus state from the integration service. ParameterEventConverter reads
            // IsInFocus on every event to decide the value of deviceAvailable.
            this.IsInFocus = this.integrationService.IsInFocus;
         }
      }

      #endregion

      /// <summary>
      /// Get string as name
      /// </summary>
      public override string ToString()
      {
         // Returns the name as given to the constructor, without the "[JPCSSDK]" prefix used for
         // registration.
         return this.name;
      }

   }

   /// <summary>
   /// Remoting-facing wrapper that exposes one HID telephony device through the FenlarioDeviceAPI
   /// IDevice interface. Many IDevice members are inert and return zero, empty, null or false. Only
   /// the parameter ids handled in the switches below reach the device.
   /// </summary>
   public class DeviceProxy : MarshalByRefObject, IDevice
   {
      /// <summary>
      /// The underlying HID device. All hardware access and locking are delegated to it.
      /// </summary>
      private readonly FenlarioHidTelephonyApi.IHidTelephonyDevice device;

      /// <summary>
      /// Identity of this proxy. Equals, GetHashCode, every rethrown exception and the open-device
      /// lookups in Client all depend on it.
      /// </summary>
      private readonly int deviceHandle;

      /// <summary>
      /// Keyed by client handle. Each list holds one converter per SetParameterEventListener call
      /// made by that client.
      /// </summary>
      private readonly Dictionary<int, List<ParameterEventConverter>> clientParameterEventHandlers;

      public DeviceProxy(FenlarioHidTelephonyApi.IHidTelephonyDevice device, int deviceHandle)
      {
         this.device = device;
         this.deviceHandle = deviceHandle;
         this.clientParameterEventHandlers = new Dictionary<int, List<DeviceProxy.ParameterEventConverter>>();
      }

      public int DeviceHandle
      {
         get
         {
            return deviceHandle;
         }
      }

      public int DeviceAddress
      {
         get
         {
            // A fixed value, not read from the device.
            return 1;
         }
      }

      public int VendorId
      {
         get
         {
            // A fixed value, not read from the device.
            return 2830;
         }
      }

      public string ProductId
      {
         get
         {
            // Formats the device's product id as "GN" plus at least four uppercase hex digits. For
            // example, 0x42 becomes "GN0042" and 0x1A2B becomes "GN1A2B".
            return string.Format("GN{0:X04}", device.ProductId);
         }
      }

      public string ProductName
      {
         get
         {
            return device.Name;
         }
      }

      public string FirmwareVersion
      {
         get
         {
            return device.FirmwareVersion.ToString(3);
         }
      }

      public bool IsLocked
      {
         get
         {
            return device.IsLocked;
         }
      }

      public string UsbDevicePath
      {
         get
         {
            return device.UsbDevicePath;
         }
      }

      /// <summary>
      /// Locking is left entirely to the device. Which client holds the lock is not recorded here,
      /// so any client handle can lock or unlock.
      /// </summary>
      public bool Lock(int clientHandle)
      {
         return device.Lock();
      }

      public void Unlock(int clientHandle)
      {
         device.Unlock();
      }

      /// <summary>
      /// Ids listed here map to the device's capability flags or to fixed answers. Any other id is
      /// unsupported. Id 221 is reported as supported only while the device is not using its
      /// in-band ringer.
      /// </summary>
      public bool IsParameterSupported(int parameterId)
      {
         switch (parameterId)
         {
            case 105:
               return device.IsAudioLinkSupported;

            case 109:
               return device.IsCommunicationLinkSupported;

            case 102:
               return device.IsMicrophoneMuteSupported;

            case 107:
               return device.IsInBandRingerSupported;

            case 104:
               return device.IsCallOnHoldSupported;

            case 221:
               return !device.UseInBandRinger;

            case 210:
               return device.IsLineBusySupported;

            case 4015:
               return device.IsSetBusylightSupported;
                         
            case 4:
               return true;

            case 7:
               return false;

            case 201:
               return true;

            case 101:
               return true;

            case 222:
               return false;

            case 4005:
               return device.IsCallerIdSupported;

            case 10000:
               return true;
         }
         return false;
      }

      /// <summary>
      /// Name and attribute lookups are not backed by any table. They return 0, an empty string, an
      /// empty array or a default instance.
      /// </summary>
      public int GetParameterIdFromName(string name)
      {
         return 0;
      }

      public string GetParameterNameFromId(int parameterId)
      {
         return "";
      }

      public ParameterAttributes[] GetSupportedParameters()
      {
         return new ParameterAttributes[0];
      }

      public ParameterAttributes GetParameterAttributes(int parameterId)
      {
         return new ParameterAttributes();
      }

      /// <summary>
      /// No-op.
      /// </summary>
      public void SetSoftphoneCapabilities(SoftphoneCapabilityFlags flags)
      {
      }

      /// <summary>
      /// No-op.
      /// </summary>
      public void SendCommand(int clientHandle, int parameterId)
      {
      }

      /// <summary>
      /// Only the ids in the switch reach the device. Ids 103, 106 and 108 are accepted and
      /// ignored, and any other id is ignored without an error. Ids 107 and 221 both drive
      /// SetRinger. HID exceptions are translated below; any other exception propagates unchanged.
      /// </summary>
      public void SetParameter(int clientHandle, int parameterId, bool value)
      {
         try
         {
            switch (parameterId)
            {
               // Accept
               case 101:
                  {
                     this.device.SetHookState(value);
                  }
                  break;

               // Hold
               case 104:
                  {
                     this.device.SetCallOnHold(value);
                  }
                  break;

               // Mute
               case 102:
                  {
                     this.device.SetMicrophoneMuted(value);
                  }
                  break;

               // In-band ringer
               case 107:
                  {
                     this.device.SetRinger(value);
                  }
                  break;

               // Device ringer
               case 221:
                  {
                     this.device.SetRinger(value);
                  }
                  break;

               // Set audio link
               case 105:
                  {
                     this.device.SetAudioLinkState(value);
                  }
                  break;

               // Set communication link
               case 109:
                  {
                     this.device.SetCommunicationLinkState(value);
                  }
                  break;

               // Set busy light state
               case 4015:
                  {
                     this.device.SetBusylightState(value);
                  }
                  break;

               // Read only parameters
               case 103:
               case 106:
               case 108:
                  {
                  }
                  break;
            }
         }
         catch (FenlarioHidTelephonyApi.DeviceNotLockedException)
         {
            // The HID exception's message and inner exception are not carried over; a fixed
            // message is used instead.
            throw new FenlarioDeviceAPI.DeviceNotLockedException(DeviceHandle, "Device not locked");
         }
         catch (FenlarioHidTelephonyApi.DeviceInvalidException e)
         {
            throw new FenlarioDeviceAPI.InvalidDeviceHandleException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceBusyException e)
         {
            throw new FenlarioDeviceAPI.DeviceBusyException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TransferErrorException e)
         {
            // TransferError and AccessDenied also carry the parameter id, so the caller can tell
            // which write failed.
            throw new FenlarioDeviceAPI.TransferErrorException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TimeoutException e)
         {
            throw new FenlarioDeviceAPI.TimeoutException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceRemovedException e)
         {
            throw new FenlarioDeviceAPI.DeviceDetachedException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceAccessDeniedException e)
         {
            throw new FenlarioDeviceAPI.DeviceAccessDeniedException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
      }

      /// <summary>
      /// Integer parameters are accepted and ignored.
      /// </summary>
      public void SetParameter(int clientHandle, int parameterId, int value)
      {
      }

      /// <summary>
      /// Only id 4005 (caller id) is written. Other ids are ignored. Errors are translated the same
      /// way as in the boolean overload.
      /// </summary>
      public void SetParameter(int clientHandle, int parameterId, string value)
      {
         try
         {
            switch (parameterId)
            {
               // Caller ID
               case 4005:
                  {
                     this.device.SetCallerId(value);
                  }
                  break;
                     
            }
         }
         catch (FenlarioHidTelephonyApi.DeviceNotLockedException)
         {
            throw new FenlarioDeviceAPI.DeviceNotLockedException(DeviceHandle, "Device not locked");
         }
         catch (FenlarioHidTelephonyApi.DeviceInvalidException e)
         {
            throw new FenlarioDeviceAPI.InvalidDeviceHandleException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceBusyException e)
         {
            throw new FenlarioDeviceAPI.DeviceBusyException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TransferErrorException e)
         {
            throw new FenlarioDeviceAPI.TransferErrorException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TimeoutException e)
         {
            throw new FenlarioDeviceAPI.TimeoutException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceRemovedException e)
         {
            throw new FenlarioDeviceAPI.DeviceDetachedException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceAccessDeniedException e)
         {
            throw new FenlarioDeviceAPI.DeviceAccessDeniedException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
      }

      /// <summary>
      /// Binary and batch writes are accepted and ignored.
      /// </summary>
      public void SetParameter(int clientHandle, int parameterId, byte[] data, ProgressEventHandler progressEvent)
      {
      }

      public void SetParameters(int clientHandle, int[] parameterIds, object[] values)
      {
      }

      /// <summary>
      /// Reads the busylight state for 4015 and the in-band ringer setting for 10000. Every other
      /// id returns false.
      /// </summary>
      public bool GetBooleanParameter(int parameterId)
      {
         try
         {
            switch (parameterId)
            {
               // Busy indicator
               case 4015:
                  {
                     return this.device.IsBusylightOn;
                  }
               // In-band ringer
               case 10000:
                  {
                     return this.device.UseInBandRinger;
                  }
            }
            return false;
         }
         catch (FenlarioHidTelephonyApi.DeviceNotLockedException)
         {
            throw new FenlarioDeviceAPI.DeviceNotLockedException(DeviceHandle, "Device not locked");
         }
         catch (FenlarioHidTelephonyApi.DeviceInvalidException e)
         {
            throw new FenlarioDeviceAPI.InvalidDeviceHandleException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceBusyException e)
         {
            throw new FenlarioDeviceAPI.DeviceBusyException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TransferErrorException e)
         {
            throw new FenlarioDeviceAPI.TransferErrorException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TimeoutException e)
         {
            throw new FenlarioDeviceAPI.TimeoutException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceRemovedException e)
         {
            throw new FenlarioDeviceAPI.DeviceDetachedException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceAccessDeniedException e)
         {
            throw new FenlarioDeviceAPI.DeviceAccessDeniedException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
      }

      /// <summary>
      /// Always 0.
      /// </summary>
      public int GetIntegerParameter(int parameterId)
      {
         return 0;
      }

      /// <summary>
      /// Id 4 returns the device's audio device name, and id 7 returns its direct phone number. Any
      /// other id leaves the switch and returns string.Empty. Id 7 is readable here even though
      /// IsParameterSupported reports it as unsupported.
      /// </summary>
      public string GetStringParameter(int parameterId)
      {
         try
         {
            switch (parameterId)
            {
               case 4:
                  {
                     return this.device.AudioDeviceName;
                  }
               case 7:
                  {
                     return this.device.GetPhoneNumber(PhoneNumberId.Direct);
                  }
            }
         }
         catch (FenlarioHidTelephonyApi.DeviceNotLockedException)
         {
            throw new FenlarioDeviceAPI.DeviceNotLockedException(DeviceHandle, "Device not locked");
         }
         catch (FenlarioHidTelephonyApi.DeviceInvalidException e)
         {
            throw new FenlarioDeviceAPI.InvalidDeviceHandleException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceBusyException e)
         {
            throw new FenlarioDeviceAPI.DeviceBusyException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TransferErrorException e)
         {
            throw new FenlarioDeviceAPI.TransferErrorException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.TimeoutException e)
         {
            throw new FenlarioDeviceAPI.TimeoutException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceRemovedException e)
         {
            throw new FenlarioDeviceAPI.DeviceDetachedException(DeviceHandle, e.Message, e.InnerException);
         }
         catch (FenlarioHidTelephonyApi.DeviceAccessDeniedException e)
         {
            throw new FenlarioDeviceAPI.DeviceAccessDeniedException(DeviceHandle, parameterId, e.Message, e.InnerException);
         }
         return string.Empty;
      }

      /// <summary>
      /// Binary, thumbnail and default-value queries all return null.
      /// </summary>
      public byte[] GetBinaryParameter(int parameterId, ProgressEventHandler progressEvent)
      {
         return null;
      }

      public byte[] GetThumbnailImageData()
      {
         return null;
      }

      public object GetParameterDefaultValue(int parameterId)
      {
         return null;
      }

      /// <summary>
      /// Both bounds are reported as 0 for every id.
      /// </summary>
      public void GetIntegerParameterRange(int parameterId, out int minValue, out int maxValue)
      {
         minValue = 0;
         maxValue = 0;
      }

      /// <summary>
      /// Both size limits are reported as 0 for every id.
      /// </summary>
      public int GetStringParameterMaxLength(int parameterId)
      {
         return 0;
      }

      public int GetBinaryMaxSize(int parameterId)
      {
         return 0;
      }

      /// <summary>
      /// The list is created under the lock; the lookup and subscription happen after the lock is
      /// released. Every call adds another converter. For example, two calls for client 5 give two
      /// converters, and each button press reaches that client's handler twice.
      /// </summary>
      public void SetParameterEventListener(int clientHandle, ParameterEventHandler parameterEventHandler)
      {
         lock (this.clientParameterEventHandlers)
         {
            if (!this.clientParameterEventHandlers.ContainsKey(clientHandle))
            {
               this.clientParameterEventHandlers.Add(clientHandle, new List<DeviceProxy.ParameterEventConverter>());
            }
         }
         List<DeviceProxy.ParameterEventConverter> clientHandler;
         if (this.clientParameterEventHandlers.TryGetValue(clientHandle, out clientHandler))
         {
            ParameterEventConverter eventConverter = new ParameterEventConverter(clientHandle, parameterEventHandler);
            clientHandler.Add(eventConverter);
            // Each converter subscribes to both device events separately, so one client's handlers
            // can be removed without touching another client's.
            this.device.ButtonInput += new EventHandler<ButtonInputEventArgs>(eventConverter.OnButtonInput);
            this.device.StateChanged += new EventHandler<StateChangeEventArgs>(eventConverter.OnStateChanged);
         }
      }

      /// <summary>
      /// For a client with no registration this is a no-op. Otherwise, each converter is
      /// unsubscribed from both events and the client's key is removed, so a later
      /// SetParameterEventListener call starts from an empty list.
      /// </summary>
      public void ClearParameterEventListener(int clientHandle)
      {
         lock (this.clientParameterEventHandlers)
         {
            List<DeviceProxy.ParameterEventConverter> clientHandler;
            if (this.clientParameterEventHandlers.TryGetValue(clientHandle, out clientHandler))
            {
               foreach (ParameterEventConverter eventConverter in clientHandler)
               {
                  // New delegates over the same converter method compare equal to the subscribed
                  // ones, so these lines remove the matching handlers.
                  this.device.ButtonInput -= new EventHandler<ButtonInputEventArgs>(eventConverter.OnButtonInput);
                  this.device.StateChanged -= new EventHandler<StateChangeEventArgs>(eventConverter.OnStateChanged);
               }
               this.clientParameterEventHandlers.Remove(clientHandle);
            }
         }
      }

      /// <summary>
      /// Attach and detach listeners are not stored. Both methods are no-ops, including the clear
      /// call made by Client.RemoveOpenDevice.
      /// </summary>
      public void SetDeviceAttachedDetachedEventListeners(int clientHandle, DeviceAttachedEventHandler deviceAttachedEventHandler, DeviceDetachedEventHandler deviceDetachedEventHandler)
      {
      }

      public void ClearDeviceAttachedDetachedEventListeners(int clientHandle)
      {
      }

      /// <summary>
      /// Finds the owning client through the DeviceService singleton. An unknown client handle is
      /// only logged. Otherwise, removal through the client unlocks the device and clears that
      /// client's parameter listeners.
      /// </summary>
      public void Close(int clientHandle)
      {
         Trace.WriteLine(string.Format("DeviceProxy.Close() - device handle: {0}, client handle: {1}", DeviceHandle, clientHandle));
         Client client = DeviceService.Instance.GetClient(clientHandle);
         if (null != client)
         {
            client.RemoveOpenDevice(DeviceHandle);
         }
      }

      /// <summary>
      /// Child devices are not supported; always returns null.
      /// </summary>
      public IDevice OpenChildDevice(int deviceHandle)
      {
         return null;
      }

      /// <summary>
      /// Initialize the lifetime for this object. (No timeout, disconnect is handled explicitly)
      /// </summary>
      /// <returns>Null</returns>
      public override object InitializeLifetimeService()
      {
         // Under .NET remoting, a null lease means the proxy never expires on its own. It lives
         // until it is disconnected explicitly.
         return null;
      }

      /// <summary>
      /// Equal if device handle is equal
      /// </summary>
      /// <param name="obj"></param>
      /// <returns></returns>
      public override bool Equals(object obj)
      {
         // Requires the exact same runtime type, so a subclass instance is never equal to a
         // DeviceProxy.
         if (null == obj || this.GetType() != obj.GetType())
         {
            return false;
         }

         DeviceProxy other = (DeviceProxy) obj;
         // List.Remove and Contains in Client rely on this, so two proxies with the same handle
         // count as the same device.
         return other.DeviceHandle == this.DeviceHandle;
      }

      /// <summary>
      /// Equal hash code if device handle is equal
      /// </summary>
      /// <returns></returns>
      public override int GetHashCode()
      {
         // Consistent with Equals, because proxies that compare equal share a handle.
         return this.DeviceHandle;
      }


      /// <summary>
      /// Adapts device ButtonInput and StateChanged events into FenlarioDeviceAPI parameter events for
      /// one client's remote handler.
      /// </summary>
      private class ParameterEventConverter
      {
         /// <summary>
         /// The handle of the client that registered this converter. It is used to look up that
         /// client's focus on every event.
         /// </summary>
         private int clientHandle;
         /// <summary>
         /// The client's remote callback. It is invoked from the device's event thread.
         /// </summary>
         private ParameterEventHandler apiEventHandler;

         public ParameterEventConverter(int clientHandle, ParameterEventHandler apiEventHandler)
         {
            this.clientHandle = clientHandle;
            this.apiEventHandler = apiEventHandler;
         }

         /// <summary>
         /// Each state change becomes an absolute event carrying the device's value, with
         /// deviceHandle always 0. A state not listed below leaves parameterId at 0, so nothing is
         /// sent.
         /// </summary>
         public void OnStateChanged(object sender, StateChangeEventArgs stateChangeEventArgs)
         {
            FenlarioDeviceAPI.ParameterEventArgs args = new FenlarioDeviceAPI.ParameterEventArgs();
            args.deviceHandle = 0;
            args.newValue = stateChangeEventArgs.Value;
            args.isAbsolute = true;
            args.deviceAvailable = true;

            switch (stateChangeEventArgs.State)
            {
               case FenlarioHidTelephonyApi.StateId.LineBusy:
                  args.parameterId = 210;
                  args.parameterName = "TEL_LINE_BUSY";
                  break;
               case FenlarioHidTelephonyApi.StateId.Online:
                  args.parameterId = 209;
                  args.parameterName = "TEL_ON_LINE";
                  break;
               case FenlarioHidTelephonyApi.StateId.OutOfRange:
                  args.parameterId = 222;
                  args.parameterName = "TEL_OUT_OF_RANGE";
                  break;
               case FenlarioHidTelephonyApi.StateId.BusyLed:
                  args.parameterId = 4015;
                  args.parameterName = "BUSY_LIGHT_STATE";
                  break;
               case FenlarioHidTelephonyApi.StateId.PseudoOffHook:
                  args.parameterId = 251;
                  args.parameterName = "TEL_PSEUDO_HOOK_SWITCH";
                  break;

            }
            if (args.parameterId != 0)
            {
               // The client is looked up on each event. An unknown client leaves deviceAvailable
               // true; a client out of focus gets false.
               Client client = DeviceService.Instance.GetClient(this.clientHandle);
               if (client != null)
               {
                  if (!client.IsInFocus)
                  {
                     args.deviceAvailable = false;
                  }
               }
               try
               {
                  // Only RemotingException is caught. Any other exception from the callback
                  // propagates back into the device's event raiser.
                  this.apiEventHandler.Invoke(args);
               }
               catch (RemotingException e)
               {
                  Trace.WriteLine("ParameterEventConverter.OnParameterChangedClient RemotingException: " + e.Message);
               }
            }
         }

         /// <summary>
         /// A button without a value is sent as newValue false with isAbsolute false. For example,
         /// Value null gives false and false, while Value true gives true and true.
         /// </summary>
         public void OnButtonInput(object sender, FenlarioHidTelephonyApi.ButtonInputEventArgs buttonInputEventArgs)
         {
            FenlarioDeviceAPI.ParameterEventArgs args = new FenlarioDeviceAPI.ParameterEventArgs()
            {
               deviceHandle = 0,
               newValue = buttonInputEventArgs.Value ?? false,
               isAbsolute = buttonInputEventArgs.Value.HasValue,
               deviceAvailable = true
            };
            // Buttons not listed below leave parameterId at 0 and are dropped. KeyA, KeyB and KeyC
            // are sent as star, pound and clear.
            switch (buttonInputEventArgs.Button)
            {
               case FenlarioHidTelephonyApi.ButtonId.HookSwitch:
                  args.parameterId = 201;
                  args.parameterName = "TEL_HOOK_SWITCH";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.MuteToggle:
                  args.parameterId = 202;
                  args.parameterName = "TEL_PHONE_MUTE";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Flash:
                  args.parameterId = 206;
                  args.parameterName = "TEL_FLASH";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Redial:
                  args.parameterId = 204;
                  args.parameterName = "TEL_REDIAL";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Reject:
                  args.parameterId = 208;
                  args.parameterName = "TEL_REJECT_CALL";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.VoiceMail:
                  args.parameterId = 205;
                  args.parameterName = "TEL_VOICE_MAIL";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.FireAlarm:
                  args.parameterId = 303;
                  args.parameterName = "FIRE_ALARM";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Speed:
                  args.parameterId = 242;
                  args.parameterName = "TEL_SPEED_DIAL";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key0:
                  args.parameterId = 230;
                  args.parameterName = "TEL_PHONE_KEY_0";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key1:
                  args.parameterId = 231;
                  args.parameterName = "TEL_PHONE_KEY_1";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key2:
                  args.parameterId = 232;
                  args.parameterName = "TEL_PHONE_KEY_2";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key3:
                  args.parameterId = 233;
                  args.parameterName = "TEL_PHONE_KEY_3";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key4:
                  args.parameterId = 234;
                  args.parameterName = "TEL_PHONE_KEY_4";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key5:
                  args.parameterId = 235;
                  args.parameterName = "TEL_PHONE_KEY_5";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key6:
                  args.parameterId = 236;
                  args.parameterName = "TEL_PHONE_KEY_6";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key7:
                  args.parameterId = 237;
                  args.parameterName = "TEL_PHONE_KEY_7";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key8:
                  args.parameterId = 238;
                  args.parameterName = "TEL_PHONE_KEY_8";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.Key9:
                  args.parameterId = 239;
                  args.parameterName = "TEL_PHONE_KEY_9";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.KeyA:
                  args.parameterId = 240;
                  args.parameterName = "TEL_PHONE_KEY_STAR";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.KeyB:
                  args.parameterId = 241;
                  args.parameterName = "TEL_PHONE_KEY_POUND";
                  break;

               case FenlarioHidTelephonyApi.ButtonId.KeyC:
                  args.parameterId = 250;
                  args.parameterName = "BUT_PHONE_KEY_CLEAR";
                  break;
            }
            // Uses the same focus rule as state changes: the event is still delivered, but it is
            // flagged unavailable when the client is not in focus.
            if (args.parameterId != 0)
            {
               Client client = DeviceService.Instance.GetClient(this.clientHandle);
               if (client != null)
               {
                  if (!client.IsInFocus)
                  {
                     args.deviceAvailable = false;
                  }
               }
               try
               {
                  this.apiEventHandler.Invoke(args);
               }
               catch (RemotingException e)
               {
                  Trace.WriteLine("ParameterEventConverter.OnParameterChangedClient RemotingException: " + e.Message);
               }
            }

         }

      }
   }
}
