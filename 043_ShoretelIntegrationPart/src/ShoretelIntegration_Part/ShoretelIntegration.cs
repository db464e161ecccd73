/*
 * Exported through MEF as an ISoftphoneIntegrationPart, the class reports fixed capabilities and
 * manages a ThreadMarshaller held in comm. Start runs a long-running task that waits on an install
 * log, writes a marker file and creates comm, while the caller blocks until comm signals setup or
 * the wait times out. Stop, focus changes and USB device notifications all go through comm, and
 * each is skipped or dropped while comm is null. If the start task fails, the started flag and the
 * integration state are reset and the exception goes to ExceptionFromWorkerThread subscribers.
 * State and device changes are announced through PropertyChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using SoftphoneIntegrationPartInterface;
using Task = System.Threading.Tasks.Task;

namespace ShoretelIntegration_Part
{
    [Export(typeof(ISoftphoneIntegrationPart))]
    public class ShoretelIntegration : ISoftphoneIntegrationPart, INotifyPropertyChanged
    {
        #region Attributes

        public const string SOFTPHONE_NAME = "ShoreTel";
        /// <summary>
        /// Fixed identity returned by Id, which SoftphoneInFocus compares against to decide whether
        /// this part has focus.
        /// </summary>
        private static readonly Guid MY_ID = new Guid("{6BADCFFC-3BBD-4F4D-9909-F148F9A14087}");

        private PropertyChangedEventHandler propertyChanged;
        /// <summary>
        /// Assigned on the start task, not in the constructor, so it stays null until that task
        /// reaches the ThreadMarshaller constructor; the Notify helpers use it unchecked because
        /// they only run through comm itself.
        /// </summary>
        private ThreadMarshaller comm;
        /// <summary>
        /// True only while the last SoftphoneInFocus value equals MY_ID.
        /// </summary>
        private bool focus;
        private bool setPresenceEnabled;
        private Guid softphoneInFocusGuid;
        private bool started;
        private string callControlDevice;
        private string audioInputDevice;
        private string audioOutputDevice;
        private ChangedHandler<Exception> exceptionFromWorkerThread;
        #endregion

        #region Constructor

        /// <summary>
        /// Starts with no softphone in focus and a false integration state; installation is probed
        /// once here, so IsSoftphoneInstalled does not change after construction.
        /// </summary>
        public ShoretelIntegration()
        {
            softphoneInFocusGuid = Guid.Empty;
            CurrentIntegrationState = new IntegrationState(false, $"Overall state of {SOFTPHONE_NAME} part");

            SetIsSoftphoneInstalled(CheckIsSoftphoneInstalled());
        }

        #endregion

        #region ISoftphoneIntegrationPart Members

        /* Properties */
        public Version Version => Assembly.GetExecutingAssembly().GetName().Version;

        public bool IsLyncSoftphone => false;

        public bool IsSdkSoftphone => false;

        public int GnpPreferredSoftphoneId => 12;

        public Guid Id => MY_ID;

        public string Name => "ShoreTel_Integration_Part";

        public string SoftphoneName => "ShoreTel";

        public bool IsSetPresenceSupported => false;


        public bool IsStarted => started;

        /// <summary>
        /// Written by Start, by Stop and by Task_Faulted, which runs as a continuation of the start
        /// task rather than on the caller's thread.
        /// </summary>
        private void SetIsStarted(bool isStarted)
        {
            started = isStarted;
        }

        public bool IsCallControlDeviceSupported => false; //none

        public string CallControlDevice
        {
            get => callControlDevice;
            set => callControlDevice = value;
        }

        public bool IsAudioInputDeviceSupported => false; //none

        public string AudioInputDevice
        {
            get => audioInputDevice;
            set => audioInputDevice = value;
        }

        public bool IsAudioOutputDeviceSupported => false; //none

        public string AudioOutputDevice
        {
            get => audioOutputDevice;
            set => audioOutputDevice = value;
        }

        public bool SetPresenceEnabled
        {
            get => setPresenceEnabled;
            set => setPresenceEnabled = value;
        }

        public Guid SoftphoneInFocus
        {
            get => softphoneInFocusGuid;
            set
            {
                softphoneInFocusGuid = value;
                // Focus holds only for this part's own Guid; Guid.Empty or any other part's Guid
                // clears it.
                focus = Id.Equals(softphoneInFocusGuid);

                if (focus)
                {
                    Logger.Write("Shoretel_Integration_Part is in focus");
                }

                // A value set before comm exists is only stored, and nothing in this class
                // forwards it to comm later, so it does not reach SetAlwaysOnTop.
                if (comm != null)
                {
                    comm.SetAlwaysOnTop(focus);
                }
            }
        }

        public IntegrationState CurrentIntegrationState { get; private set; }

        public bool IsSoftphoneInstalled { get; private set; }

        private void SetIsSoftphoneInstalled(bool isSoftphoneInstalled)
        {
            IsSoftphoneInstalled = isSoftphoneInstalled;
        }

        private static bool CheckIsSoftphoneInstalled()
        {
            return ProbeHelper.CheckIsSoftphoneInstalled();
        }

        /* Methods */
        public void Start()
        {
            // A call after a successful start returns without creating another task or controller.
            if (IsStarted)
            {
                return;
            }

            Logger.Write("Starting Shoretel integration part");

            // Start waits at most 10 s (10 * 1000 ms) for the controller to signal setup.
            // IsStarted becomes true whether or not the signal arrived, unless the start task failed.
            var setupComplete = new AutoResetEvent(false);
            // LongRunning asks the scheduler for a dedicated thread, because the body can sleep in
            // five-second steps while waiting on the install log.
            var startTask = Task.Factory.StartNew(() =>
            {
                string temp = "";
                string sPath = "";
                StreamReader objReader;
                // Both the log and the marker file below are looked up beside the executing
                // assembly, not in the working directory.
                sPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ShoreTel_UserSilentInstalllog.txt";

                if (File.Exists(sPath))
                {
                    objReader = new StreamReader(sPath);
                    // Each line without the finished text costs a 5 s sleep before the next line
                    // is read, and the loop stops at the first line containing it or at end of
                    // file. With three lines before that text, setup is delayed by about 15 s,
                    // past the 10 s wait, so Start can return with IsStarted true while comm is
                    // still null.
                    while (!objReader.EndOfStream)
                    {
                        temp = objReader.ReadLine();
                        if (temp != null && !temp.Contains("Install finished."))
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                        else
                        {
                            break;
                        }
                    }
                    objReader.Close();
                }
                // An empty marker file is created or truncated before comm exists, whether or not
                // the install log was present or finished.
                var myfile = File.CreateText(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ShoreTel_Controller_Running.txt");
                myfile.Close();
                // The controller receives setupComplete, the event that Start waits on below.
                comm = new ThreadMarshaller(setupComplete);
            }, TaskCreationOptions.LongRunning);

            // Runs only if the task throws, whether from file access or from creating comm.
            startTask.ContinueWith(Task_Faulted, TaskContinuationOptions.OnlyOnFaulted);

            setupComplete.WaitOne(10 * 1000);
            // IsFaulted is read only once; if the task faults later, Task_Faulted clears the
            // started flag that this method is about to set.
            if (startTask.IsFaulted)
            {
                Logger.Write("Shoretel Integration part did not start");
                return;
            }
            Logger.Write("Shoretel Integration part Started");
            SetIsStarted(true);
        }

        public void Stop()
        {
            if (!IsStarted)
            {
                return;
            }

            Logger.Write("Stopping Shoretel Integration Part");

            // No controller exists yet, so there is nothing to shut down and only the flag is
            // cleared.
            if (comm == null)
            {
                SetIsStarted(false);
                return;
            }

            var teardownComplete = new AutoResetEvent(false);
            // Shutdown is passed to comm.Invoke together with teardownComplete, and the WaitOne
            // below has no timeout, so Stop blocks until that event is signalled.
            comm.Invoke(new Action(delegate
            {
                comm.Shutdown(teardownComplete);
            }));

            teardownComplete.WaitOne();
            Logger.Write("Shoretel Integration Part Stopped");
            // comm keeps its reference after this; a later Start replaces it from its own task.
            SetIsStarted(false);
        }

        public event PropertyChangedEventHandler PropertyChanged
        {
            // Lock-free add: combines the handler with the current list and publishes the result
            // with CompareExchange, retrying if another thread changed the field between the read
            // and the swap, so concurrent subscriptions are not lost.
            add { PropertyChangedEventHandler handler = propertyChanged; PropertyChangedEventHandler assumed; do { assumed = handler; PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(assumed, value); handler = Interlocked.CompareExchange(ref propertyChanged, newHandler, assumed); } while (handler != assumed); }
            // Same retry loop using Delegate.Remove; removing a handler that is not subscribed
            // leaves the list unchanged.
            remove { PropertyChangedEventHandler handler = propertyChanged; PropertyChangedEventHandler assumed; do { assumed = handler; PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(assumed, value); handler = Interlocked.CompareExchange(ref propertyChanged, newHandler, assumed); } while (handler != assumed); }
        }

        // Used for raising property changed events
        internal void RaisePropertyChanged(string propertyName)
        {
            // The field is read once by the null-conditional call, so an unsubscribe racing with
            // this line cannot cause a null dereference; with no subscribers nothing happens.
            propertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal void ApplyIntegrationState(IntegrationState state)
        {
            // Equality is decided by IntegrationState.Equals; a state reported equal to the
            // current one is not stored and raises no event.
            if (CurrentIntegrationState.Equals(state))
            {
                return;
            }

            SetCurrentIntegrationState(state);

            // Listeners must match the name "IntegrationState", not the property name
            // CurrentIntegrationState.
            RaisePropertyChanged("IntegrationState");
        }

        internal void SetCallControlDevice(string callControlDevice, string uid)
        {
            Logger.Write($"[+]== My ShoreTel device is: {uid} ==[+]");
            // The stored value is uid, and listeners are notified under "CallControlDevice".
            CallControlDevice = uid;
            RaisePropertyChanged("CallControlDevice");
        }

        internal void SetAudioInputDevice(string audioInput)
        {
            Logger.Write($"[+]== My AudioInput device is: {audioInput} ==[+]");
            AudioInputDevice = audioInput;
            // Raised as "AudioInput", which differs from the property name AudioInputDevice.
            RaisePropertyChanged("AudioInput");
        }

        /// <summary>
        /// Called whenever a USB device is plugged in. The paths are passed on to the controller thread.
        /// </summary>
        /// <param name="usbDevicePaths">All Devices that are plugged in that the softphone might use and needs an update</param>
        public void DeviceAdded(List<string> usbDevicePaths)
        {
            try
            {
                Action<List<string>> notifyDeviceAdded = NotifyDeviceAdded;
                // While comm is null the paths are dropped without error; otherwise
                // NotifyDeviceAdded is handed to comm.Invoke, and any exception from that call is
                // logged with its message and not rethrown.
                comm?.Invoke(notifyDeviceAdded, usbDevicePaths);
            }
            catch (Exception e)
            {
                Logger.Write($"Exception caught added: {e.Message}");
            }
        }

        /// <summary>
        /// Called whenever a USB device is removed. The paths are passed on to the controller thread.
        /// </summary>
        /// <param name="usbDevicePaths">All Devices that are plugged in that your softphone might use and needs an update</param>
        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            try
            {
                Action<List<string>> notifyDeviceRemoved = NotifyDeviceRemoved;
                // Same handling as DeviceAdded: the paths are dropped while comm is null, and
                // exceptions are logged and swallowed.
                comm?.Invoke(notifyDeviceRemoved, usbDevicePaths);
            }
            catch (Exception e)
            {
                Logger.Write($"Exception caught Removed: {e.Message}");
            }
        }

        /* Events */
        public event ChangedHandler<Exception> ExceptionFromWorkerThread
        {
            add { ChangedHandler<Exception> handler = exceptionFromWorkerThread; ChangedHandler<Exception> assumed; do { assumed = handler; ChangedHandler<Exception> newHandler = (ChangedHandler<Exception>)Delegate.Combine(assumed, value); handler = Interlocked.CompareExchange(ref exceptionFromWorkerThread, newHandler, assumed); } while (handler != assumed); }
            remove { ChangedHandler<Exception> handler = exceptionFromWorkerThread; ChangedHandler<Exception> assumed; do { assumed = handler; ChangedHandler<Exception> newHandler = (ChangedHandler<Exception>)Delegate.Remove(assumed, value); handler = Interlocked.CompareExchange(ref exceptionFromWorkerThread, newHandler, assumed); } while (handler != assumed); }
        }
        #endregion

        #region Private Helper Methods
        private void SetCurrentIntegrationState(IntegrationState state)
        {
            CurrentIntegrationState = state;
        }

        private void NotifyDeviceAdded(List<string> usbDevicePaths)
        {
            // Only reached through comm.Invoke, so comm is non-null here.
            comm.DeviceAdded(usbDevicePaths);
        }

        private void NotifyDeviceRemoved(List<string> usbDevicePaths)
        {
            comm.DeviceRemoved(usbDevicePaths);
        }

        private void Task_Faulted(Task obj)
        {
            // Resets to the same false state the constructor builds; ApplyIntegrationState raises
            // PropertyChanged only if the current state is not already equal to it.
            ApplyIntegrationState(new IntegrationState(false, $"Overall state of {SoftphoneName} part"));
            SetIsStarted(false);

            if (obj.Exception != null)
            {
                // A task built from one delegate wraps the thrown exception in an
                // AggregateException, and its InnerException is what is logged and passed to
                // subscribers with this part as sender.
                Logger.Write($"Error communicating with {SoftphoneName}: {obj.Exception.InnerException.Message}");

                exceptionFromWorkerThread?.Invoke(this, obj.Exception.InnerException);
            }
        }
        #endregion
    }
}
