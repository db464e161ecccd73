using System;
using System.Reflection;
using System.Threading;
using FenlarioDeviceAPI;

namespace JpcsSdkDeviceService
{
    /// <summary>
    /// ServiceProxy is the remote object that client uses to access the device service.
    /// </summary>
    public class ServiceProxy : MarshalByRefObject, IDeviceService
    {
        #region fields

        /// <summary>
        /// Shared by all proxies and starts at 0, so the first client gets handle 1.
        /// </summary>
        private static int nextClientHandle;
        readonly DeviceService deviceService;
        /// <summary>
        /// Most calls hold this lock, so calls from different clients through the single registered
        /// proxy run one at a time.
        /// </summary>
        private readonly object lockObject = new object();

        #endregion

        #region constructorsAndDestructors

        /// <summary>
        /// Initializes a new instance of the class <see cref="ServiceProxy"/>.
        /// </summary>
        public ServiceProxy()
        {
            // All proxies share the one DeviceService.
            deviceService = DeviceService.Instance;
        }

        #endregion

        #region methods

        /// <summary>
        /// Clients call this to attach to the device service. A client handle is returned.
        /// </summary>
        public int AttachClient(Guid id, string name, Version version, bool isSoftphone, IsAliveHandler isAliveHandler, ShutdownEventHandler shutdownEventHandler, DeviceAttachedEventHandler deviceAttachedEventHandler, DeviceDetachedEventHandler deviceDetachedEventHandler)
        {
            lock (lockObject)
            {
                // The lock keeps the increment, the new Client and the returned value on the same
                // number. If ClientAttached throws, that number is still spent.
                Interlocked.Increment(ref nextClientHandle);
                var client = new Client(nextClientHandle, id, name, version, isSoftphone, isAliveHandler, shutdownEventHandler, deviceAttachedEventHandler, deviceDetachedEventHandler);
                deviceService.ClientAttached(client);
                return nextClientHandle;
            }
        }

        /// <summary>
        /// Clients calls this to detach from the device service
        /// </summary>
        public void DetachClient(int clientHandle)
        {
            lock (lockObject)
            {
                deviceService.ClientDetached(clientHandle);
            }
        }

        /// <summary>
        /// Get device service version
        /// </summary>
        public Version GetVersion()
        {
            lock (lockObject)
            {
                return Assembly.GetExecutingAssembly().GetName().Version;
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
            lock (lockObject)
            {
                deviceService.SetSoftphoneAvailable(clientHandle, available);
            }
        }

        /// <summary>
        /// Get user selected prefer softphone to be in focus.
        /// </summary>
        public Guid GetSoftphoneInFocus()
        {
            // Always Guid.Empty, so no softphone is reported in focus.
            return Guid.Empty;
        }

        /// <summary>
        /// Get list of softphones integrated internal in device service.
        /// </summary>
        public SoftphoneInfo[] GetSdkIntegratedSoftphones()
        {
            // Always an empty array, never null.
            return new SoftphoneInfo[0];
        }
        /// <summary>
        /// Method to open device service window.
        /// </summary>
        public void OpenDeviceServiceWindow()
        {
        }

        /// <summary>
        /// Method to open a specific device.
        /// </summary>
        public IDevice OpenDevice(int clientHandle, int deviceHandle)
        {
            lock (lockObject)
            {
                return deviceService.OpenDevice(clientHandle, deviceHandle);
            }
        }

        #endregion
    }
}
