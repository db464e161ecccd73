/*
 * Exported through MEF as the integration part for this softphone. It resolves its logger, call
 * manager, headset provider and ISoftphone adaptor from the shared Autofac container and links the
 * adaptor and call manager to each other. The adaptor reports status as string constants through
 * UpdateSoftphoneStatus, which turns them into an IntegrationState and raises PropertyChanged only
 * when the state changes. Start runs the headset provider and the adaptor's Connect on a
 * long-running task and resets the state if that task faults. Stop disconnects and disposes both
 * and drops them, so a later Start resolves fresh instances; Start and Stop each do nothing when
 * already in the requested state.
 */
namespace AvayaOneXV3Integration
{
    using SoftphoneIntegrationPartInterface;
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using Autofac;


    /// <summary>
    /// The MEF export lets a composition host find this part through the ISoftphoneIntegrationPart
    /// contract.
    /// </summary>
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class SoftphoneIntegrationPart : ISoftphoneIntegrationPart, INotifyPropertyChanged
    {
        public const string SOFTPHONE_NAME_AVAYACOMMUNICATOR = "Avaya Equinox";
        /// <summary>
        /// Fixed identity returned by Id; SoftphoneInFocus compares against it to decide whether
        /// this part is in focus.
        /// </summary>
        private static readonly Guid SoftphoneId = new Guid("FEFC3178-3E2C-4C61-9A35-FF582D0CA10E");
        private const string INTEGRATION_MODULE_NAME = "Avaya One-X V3 Integration Module";
        private const int GNP_SP_AVAYA = 2;
        /// <summary>
        /// Used two ways: the adaptor passes this raw text as a status marker, and
        /// UpdateSoftphoneStatus fills in the softphone name for display.
        /// </summary>
        public const string NOTCONNECTED = "Make sure {0} is running and you are logged in";
        public const string CONNECTED = "Connected";
        public const string NOHEADSET = "No headset available";
        /// <summary>
        /// Public, cleared by Stop and re-resolved by Start when null.
        /// </summary>
        public ISoftphone softphoneAdaptor;
        private ICallManager callManager;
        private IHeadsetProvider headsetProvider;
        private bool isInFocus;
        private ILogger logger;
        private Guid softphoneInFocus;
        private bool isSetPresenceEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public SoftphoneIntegrationPart()
        {
            logger = IocContainer.Container.Resolve<ILogger>();
            softphoneInFocus = Guid.Empty;
            // The state is set before any dependency is resolved, so observers start from
            // not-connected.
            UpdateState(new IntegrationState(false, string.Format(NOTCONNECTED, SOFTPHONE_NAME_AVAYACOMMUNICATOR)));

            // Resolve external dependencies
            callManager = IocContainer.Container.Resolve<ICallManager>();
            headsetProvider = IocContainer.Container.Resolve<IHeadsetProvider>();
            // The adaptor and call manager are linked both ways; the adaptor later clears and
            // re-sets callManager.Softphone itself as its pipe connection comes and goes.
            softphoneAdaptor = IocContainer.Container.Resolve<ISoftphone>();
            softphoneAdaptor.StatusMessageDelegate = UpdateSoftphoneStatus;
            softphoneAdaptor.CallManager = callManager;
            callManager.Softphone = softphoneAdaptor;
            // Read once here from the registry check and not refreshed later.
            IsSoftphoneInstalled = softphoneAdaptor.IsSoftphoneInstalled();
        }

        /// <summary>
        /// Can run on a thread-pool thread, because the adaptor calls it from its asynchronous
        /// handlers; PropertyChanged is then raised on that thread.
        /// </summary>
        private void UpdateSoftphoneStatus(string msg)
        {
            try
            {
                // CONNECTED clears the message, NOTCONNECTED gets the softphone name inserted, and
                // any other text is shown as the not-connected reason; a null message throws and
                // is only logged.
                if (msg.Equals(CONNECTED))
                {
                    UpdateState(new IntegrationState(true, string.Empty));
                }
                else if (msg.Equals(NOTCONNECTED))
                {
                    UpdateState(new IntegrationState(false, string.Format(NOTCONNECTED, SOFTPHONE_NAME_AVAYACOMMUNICATOR)));
                }
                else
                {
                    UpdateState(new IntegrationState(false, msg));
                }
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.UpdateSoftphoneStatus - exception: " + ex.Message);
            }
        }

        internal void UpdateState(IntegrationState state)
        {
            // No notification when the new state Equals the current one, so repeated identical
            // not-connected reports raise nothing.
            if (CurrentIntegrationState != null && CurrentIntegrationState.Equals(state))
            {
                return;
            }
            CurrentIntegrationState = state;
            NotifyPropertyChanged("CurrentIntegrationState");
        }

        internal void UpdateCallControlDevice(string usbDevicePath, string deviceName)
        {
            logger.Write(string.Format("AVAYAONEXV3: SoftphoneIntegrationPart.UpdateCallControlDevice - New call control device: {0}", deviceName));
            CallControlDevice = deviceName;
            NotifyPropertyChanged("CallControlDevice");
        }

        internal void UpdateAudioInputDevice(string deviceName)
        {
            logger.Write(string.Format("AVAYAONEXV3: SoftphoneIntegrationPart.UpdateAudioInputDevice - New audio input device: {0}", deviceName));
            AudioInputDevice = deviceName;
            NotifyPropertyChanged("AudioInputDevice");
        }

        public void DeviceAdded(List<string> usbDevicePaths)
        {
            try
            {
                headsetProvider.DeviceAdded(usbDevicePaths);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.DeviceAdded - Exception: " + ex.Message);
            }
        }

        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            try
            {
                headsetProvider.DeviceRemoved(usbDevicePaths);
            }
            catch (Exception ex)
            {
                logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.DeviceRemoved - Exception: " + ex.Message);
            }
        }

        public IntegrationState CurrentIntegrationState { get; private set; }
        public Version Version { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        public bool IsLyncSoftphone { get { return false; } }
        public bool IsSdkSoftphone { get { return false; } }
        public int GnpPreferredSoftphoneId { get { return (int)GNP_SP_AVAYA; } }
        public Guid Id { get { return SoftphoneId; } }
        public string Name { get { return INTEGRATION_MODULE_NAME; } }
        public string SoftphoneName { get { return SOFTPHONE_NAME_AVAYACOMMUNICATOR; } }
        public bool IsSetPresenceSupported { get { return false; } }
        public bool IsStarted { get; private set; }
        public bool IsCallControlDeviceSupported { get { return false; } }
        public string CallControlDevice { get; set; }
        public bool IsAudioInputDeviceSupported { get { return false; } }
        public string AudioInputDevice { get; set; }
        public bool IsAudioOutputDeviceSupported { get { return false; } }
        public string AudioOutputDevice { get; set; }

        public Guid SoftphoneInFocus
        {
            get
            {
                return softphoneInFocus;
            }
            set
            {
                softphoneInFocus = value;
                // Focus comes from comparing the chosen id with this part's Id; the initial
                // Guid.Empty means not in focus.
                isInFocus = Id.Equals(softphoneInFocus);
                if (isInFocus)
                {
                    logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.SoftphoneInFocus -  Avaya one-X is in focus");
                }
                // After Stop the provider is null, so only the flag is kept here, and Start passes
                // it on again.
                if (headsetProvider != null)
                {
                    headsetProvider.IsInFocus = isInFocus;
                }
            }
        }

        public event ChangedHandler<Exception> ExceptionFromWorkerThread;

        public bool IsSoftphoneInstalled { get; private set; }

        public bool SetPresenceEnabled
        {
            get
            {
                return isSetPresenceEnabled;
            }
            set
            {
                isSetPresenceEnabled = value;
                // Forwarded to the call manager on every set, including when the value is
                // unchanged.
                callManager.SetPresenceEnabled = isSetPresenceEnabled;
            }
        }

        public void Start()
        {
            // A second Start while already started does nothing.
            if (IsStarted)
            {
                return;
            }

            logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.Start - Starting AVAYAONEXV3 Integration thread");
            // Stop nulls both dependencies, so a restart resolves them again and re-wires the
            // adaptor the same way the constructor does.
            if (headsetProvider == null)
            {
                headsetProvider = IocContainer.Container.Resolve<IHeadsetProvider>();
            }
            if (softphoneAdaptor == null)
            {
                softphoneAdaptor = IocContainer.Container.Resolve<ISoftphone>();
                softphoneAdaptor.StatusMessageDelegate = UpdateSoftphoneStatus;
                softphoneAdaptor.CallManager = callManager;
                callManager.Softphone = softphoneAdaptor;
            }
            // Signalled as the first step of the task, so Start can wait until the task is
            // actually running.
            var softphoneInterfaceStartedEvent = new AutoResetEvent(false);
            Task.Factory.StartNew(() =>
            {
                softphoneInterfaceStartedEvent.Set();
                headsetProvider.IsInFocus = isInFocus;
                headsetProvider.Start();
                // The adaptor's Connect only starts its retry timer, so how long the task runs
                // depends on the headset provider's Start.
                softphoneAdaptor.Connect();
            }, TaskCreationOptions.LongRunning)
            .ContinueWith((o) =>
            {
                // Runs only if the task faulted: the status goes back to not-connected, IsStarted
                // is cleared, and the first inner exception is logged and passed to
                // ExceptionFromWorkerThread subscribers.
                UpdateState(new IntegrationState(false, string.Format(NOTCONNECTED, this.SoftphoneName)));
                IsStarted = false;
                if (o.Exception != null)
                {
                    logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.Start - task exception: " + o.Exception.InnerException.Message);
                    if (ExceptionFromWorkerThread != null) ExceptionFromWorkerThread(this, o.Exception.InnerException);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);

            // We need to set IsStarted AFTER the task has actually started - even if we wait for the ready event,
            // the task might not have beeen scheduled.
            softphoneInterfaceStartedEvent.WaitOne(10000);
            // Reached when the task signals or when the 10-second wait expires, whichever comes
            // first; IsStarted is set either way.
            logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.Start - integration is now started");
            IsStarted = true;
        }

        public void Stop()
        {
            if (!IsStarted)
            {
                return;
            }

            logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.Stop - Stopping integration thread");

            // The headset provider is disposed first, then the adaptor is disconnected and
            // disposed, and both references are cleared so Start can rebuild them.
            if (headsetProvider != null)
            {
                headsetProvider.Dispose();
                headsetProvider = null;
            }
            if (softphoneAdaptor != null)
            {
                softphoneAdaptor.Disconnect();
                softphoneAdaptor.Dispose();
                softphoneAdaptor = null;
            }
            logger.Write("AVAYAONEXV3: SoftphoneIntegrationPart.Stop - The integration thread has stopped");
            IsStarted = false;
        }

        internal void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
