/*
 * Represents one device to callers: it holds the device's parameter table, a cache of current
 * parameter values and the protocol interface that does the hardware I/O, and exposes typed get
 * and set calls by parameter id or by name. Writes check the parameter's access mode and, for
 * typed values, its data type. They then route the value to a HID button usage or to the single
 * matching GNP command, addressed to an explicit address, a per-parameter address or the default
 * route. Boolean, integer and string writes then update the value cache and, for parameters
 * persisted by the PC, the settings store. Most reads take the same routes and fall back to the
 * cached value when no device command applies. New subscribers to the attach and parameter-change
 * events are first replayed the current state, and StartUp, ShutDown and Close bracket the
 * object's life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GNDeviceInterface;

namespace PelleNex
{
    /// <summary>
    /// Created only from inside the assembly, with a value list that is shared with the creator;
    /// identity data comes from DeviceInfo and DeviceAttributes, and all traffic to the hardware
    /// goes through the protocol interface.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Address value that IsDocked compares m_DeviceAddress against; no other member reads it.
        /// </summary>
        private const int dockedAddress = 10; 

        /// <summary>
        /// Parameter table and product data; every lookup below scans its deviceParameters array
        /// linearly and takes the first match.
        /// </summary>
        private DeviceAttributes m_DeviceAttributes;
        /// <summary>
        /// Every read, write, file transfer and removal notice goes through this interface,
        /// including the native calls reached through GetDeviceInterface.
        /// </summary>
        private IGNProtocolInterface m_ProtocolInterface;
        /// <summary>
        /// May be null; every settings write below checks for null before using it.
        /// </summary>
        private Settings m_Settings;
        /// <summary>
        /// One-shot timer, created by StartUp only when the device has no attach command.
        /// ClearConnectedHeadsetEventTimer disposes it and sets it to null, so a null field means
        /// no callback is pending.
        /// </summary>
        private Timer SendConnectedHeadsetEventTimer;
        /// <summary>
        /// Backing delegates for the public events; the custom accessors add replay on subscribe,
        /// and the Clear methods strip every subscriber when the device is closed.
        /// </summary>
        private event DeviceAttachedEventHandler m_HeadsetAttachedEventHandler;
        private event DeviceDetachedEventHandler m_HeadsetDetachedEventHandler;
        private event EventParameterChangedEventHandler m_EventParameterChangedHandler;
               
        /// <summary>
        /// Headsets reported as attached to this device. The list is filled outside this class and
        /// enumerated under a lock on the list itself, so code that changes it should hold the same
        /// lock to keep the replay consistent.
        /// </summary>
        internal List<AttachedHeadset> m_AttachedHeadsets;
        /// <summary>
        /// Cache of current values, one entry per parameter id, and the same list object the
        /// constructor received. Lookups use List.Find, which returns the first entry for an id, or
        /// a default entry with a null value when the id is absent.
        /// </summary>
        private List<ParameterValue> m_ParameterValues;
        /// <summary>
        /// Identity data (handle, index, ids, firmware) read by the properties and used to tag
        /// every exception this class throws.
        /// </summary>
        private DeviceInfo m_DeviceInfo;
        /// <summary>
        /// Address this device was created with; IsDocked and the error traces use it when no
        /// explicit target address applies.
        /// </summary>
        private byte m_DeviceAddress;

        /// <summary>
        /// Because parameterValues is the list object the caller holds, the defaults added here are
        /// visible to the caller as well; the ref modifier would only matter if the variable were
        /// reassigned, which this constructor does not do.
        /// </summary>
        internal Device(DeviceInfo deviceInfo, Settings settings, DeviceAttributes deviceAttributes, IGNProtocolInterface protocolInterface, ref List<ParameterValue> parameterValues, byte deviceAddress)
        {
            m_DeviceInfo = deviceInfo;
            m_DeviceAddress = deviceAddress;
            m_Settings = settings;
            m_DeviceAttributes = deviceAttributes;
            m_ParameterValues = parameterValues;
            m_ProtocolInterface = protocolInterface;
            m_AttachedHeadsets = new List<AttachedHeadset>();
            
            // Set current values to default values
            foreach (DeviceParameter devicePar in deviceAttributes.deviceParameters)
            {
                // ParameterValue is a value type, so each pass builds a fresh copy and Add stores
                // that copy. A parameter whose defaultValue is null gets a null entry, and
                // GetLocalParameterValue and SetLocalParameterValue later throw for it.
                ParameterValue parameterVal;
                
                parameterVal.parameterId = devicePar.id;
                parameterVal.value = devicePar.defaultValue;
                m_ParameterValues.Add(parameterVal);
            }
        }
        /// <summary>
        /// Picks one way to learn about connected headsets. If the table names ATTACH_EVENT, the
        /// device is asked to send attach events; only otherwise, if CONNECTED_HEADSET_NAME exists,
        /// a timer requests the connected headset once after a delay. The internal lookup is used,
        /// so hidden parameters count.
        /// </summary>
        internal void StartUp()
        {
            if (IsParameterSupportedInternal("ATTACH_EVENT"))
            {
                try
                {
                   // Goes through the name-to-id lookup and all SendCommand checks. A parameter
                   // that is not writeable or a failed send throws, and the catch below swallows
                   // every exception so start-up continues.
                   SendCommand("ATTACH_EVENT");
                }
                catch
                {
                    // We ignore if this feature doesn't work
                }
            }
            else if (IsParameterSupportedInternal("CONNECTED_HEADSET_NAME"))
            {               
                TimerCallback timerCallback = new TimerCallback(SendConnectedHeadsetEvent);
                // A due time of 8000 ms with period Timeout.Infinite makes the timer fire exactly
                // once, on a thread-pool thread, about eight seconds after start-up.
                SendConnectedHeadsetEventTimer = new Timer(timerCallback, null, 8000, Timeout.Infinite);                
            }
        }
        /// <summary>
        /// Only forwards to the protocol interface; it does not clear the handlers or the timer,
        /// which Close does.
        /// </summary>
        internal void DeviceClosing()
        {
            m_ProtocolInterface.DeviceRemoved();            
        }
        /// <summary>
        /// A new subscriber first gets one attach callback for each headset already in
        /// m_AttachedHeadsets and is then added, so late subscribers see the current state. The
        /// replay runs under the list lock; if the handler throws during it, the handler is never
        /// added.
        /// </summary>
        public event DeviceAttachedEventHandler ChildDeviceAttached
        {
            add
            {
                NotifyAttachedHeadsets(value);
                m_HeadsetAttachedEventHandler += value;
            }
            remove
            {
                m_HeadsetAttachedEventHandler -= value;
            }
        }
        /// <summary>
        /// No replay here, unlike attach: a subscriber only sees detaches that happen after it
        /// subscribes.
        /// </summary>
        public event DeviceDetachedEventHandler ChildDeviceDetached
        {
            add
            {
                m_HeadsetDetachedEventHandler += value;
            }
            remove
            {
                m_HeadsetDetachedEventHandler -= value;
            }
        }
        /// <summary>
        /// A new subscriber is first sent the cached value of each qualifying event parameter
        /// through NotifyChangedParameters and then added. An exception during that replay leaves
        /// the handler unsubscribed.
        /// </summary>
        public event EventParameterChangedEventHandler ParameterChanged
        {
            add
            {
                NotifyChangedParameters(value);
                m_EventParameterChangedHandler += value;
            }
            remove
            {
                m_EventParameterChangedHandler -= value;
            }
        }

        /// <summary>
        /// Address given at construction; IsDocked and the failure traces read it.
        /// </summary>
        public byte DeviceAddress
        {
            get { return m_DeviceAddress; } 
        }
        internal DeviceInfo DeviceInfo
        {
            get { return m_DeviceInfo; }
        }
        /// <summary>
        /// Native handle from DeviceInfo; GetHashCode returns it and every exception raised here
        /// carries it.
        /// </summary>
        public int DeviceHandle
        {
            get { return m_DeviceInfo.deviceHandle; }
        }
        /// <summary>
        /// Index passed to the native device-interface calls in LyncCompliant and
        /// SetHidButtonInputInternalStateToOn.
        /// </summary>
        internal UInt16 DeviceIndex
        {
            get { return m_DeviceInfo.deviceIndex; }
        }
        /// <summary>
        /// Returns the table array itself, so a caller holds the same array this object searches.
        /// </summary>
        internal DeviceParameter[] DeviceParameters
        {
            get { return m_DeviceAttributes.deviceParameters; }
        }
        public int VendorId
        {
            get { return m_DeviceInfo.vendorId; }
        }
        public string ProductId
        {
            get { return m_DeviceInfo.productId; }
        }
        internal string ProductSubId
        {
            get { return m_DeviceInfo.productSubId; }
        }
        public string ProductTypeId
        {
            get { return m_DeviceInfo.productTypeId; }
        }
        public string ProductName
        {
            get { return m_DeviceAttributes.productName; }
        }
        public string SerialNumber
        {
            get { return m_DeviceInfo.serialNumber; }
        }
        /// <summary>
        /// Asked of the native device interface on every read, using the device index; the result
        /// is not cached.
        /// </summary>
        public bool LyncCompliant        
        {
            get 
            {
                IGNDeviceInterface devInterface = m_ProtocolInterface.GetDeviceInterface();
                return devInterface.GN_USB_IsLyncCompliant(m_DeviceInfo.deviceIndex); 
            }
        }
        /// <summary>
        /// Passed straight through from the attributes; nothing in this class reads it.
        /// </summary>
        internal byte[] IgnoreChildAddresses
        {
            get { return m_DeviceAttributes.ignoreChildAddresses; } 
        }
        public string FirmwareVersion
        {
            get { return m_DeviceInfo.firmwareVersion; } 
        }
        /// <summary>
        /// Fetched from the protocol interface on each access and not stored.
        /// </summary>
        public string UsbDevicePath
        {
            get { return m_ProtocolInterface.GetUsbDevicePath(); }
        }
        /// <summary>
        /// Shows the product name, which is null when the attributes carry none.
        /// </summary>
        public override string ToString()
        {
            return this.ProductName; 
        }
        /// <summary>
        /// The hash is the device handle. Equals is not overridden, so equality stays by reference
        /// and two Device objects with the same handle only share a hash bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return DeviceHandle;
        }
        /// <summary>
        /// True only when the address given at construction equals dockedAddress.
        /// </summary>
        public Boolean IsDocked
        {
            get { return m_DeviceAddress == dockedAddress; }
        }
        /// <summary>
        /// Counterpart of StartUp: asks the device to stop sending attach events if it defines
        /// DETACH_EVENT, and ignores any failure. It does not clear the timer or the handlers.
        /// </summary>
        public void ShutDown()
        {
            if (IsParameterSupportedInternal("DETACH_EVENT"))
            {
                try
                {
                    SendCommand("DETACH_EVENT");
                }
                catch
                {
                    // We ignore if this feature doesn't work
                }
            }
        }
        /// <summary>
        /// Timer callback. It disposes the timer first, so the callback cannot run again and
        /// ClearConnectedHeadsetEventTimer then finds null, and only then asks the protocol
        /// interface to report the connected headset.
        /// </summary>
        private void SendConnectedHeadsetEvent(Object state)
        {
            ClearConnectedHeadsetEventTimer();

            // Get connected the headset name:
            m_ProtocolInterface.SendConnectedHeadsetEvent();
        }
       
        /// <summary>
        /// Copies the delegate into a local before the null check, so a concurrent unsubscribe
        /// cannot null it between the check and the call. The invocation holds a lock on the
        /// headset Device object and so waits for any other code that locks that same instance.
        /// </summary>
        internal void SendHeadsetAttachedEvent(Device attachedHeadset)
        {
            DeviceAttachedEventHandler setHeadsetAttachedEvent = m_HeadsetAttachedEventHandler;

            if (setHeadsetAttachedEvent != null)
            {
                lock (attachedHeadset)
                {
                    setHeadsetAttachedEvent(attachedHeadset);
                }
            }
        }
        /// <summary>
        /// Same copy, check and lock pattern as the attach event, locking on the detached Device
        /// for the length of the callbacks.
        /// </summary>
        internal void SendHeadsetDetachedEvent(Device detachedDevice)
        {
            DeviceDetachedEventHandler setHeadsetDetachedEvent = m_HeadsetDetachedEventHandler;

            if (setHeadsetDetachedEvent != null)
            {
                lock (detachedDevice)
                {
                    setHeadsetDetachedEvent(detachedDevice);
                }
            }
        }
        /// <summary>
        /// Same copy-then-invoke pattern, but the lock is on the delegate instance, so concurrent
        /// raises with an unchanged subscriber list run one after another. A NullReferenceException
        /// from any handler is swallowed; other exceptions reach the caller, and a throwing handler
        /// stops the handlers after it.
        /// </summary>
        internal void SendParameterChangedEvent(EventParameterChangedEventArgs eventParameter)
        {
            try
            {
                // By default the ParameterChanged-event handler is uninitialized
                EventParameterChangedEventHandler setParameterChangedEvent = m_EventParameterChangedHandler;

                if (setParameterChangedEvent != null)
                {
                    lock (setParameterChangedEvent)
                    {
                        setParameterChangedEvent(eventParameter);
                    }
                }
            }
            catch (NullReferenceException)
            {
            }
        }
        /// <summary>
        /// Replays the current headsets to one handler only; handlers already subscribed are not
        /// called again.
        /// </summary>
        private void NotifyAttachedHeadsets(DeviceAttachedEventHandler headsetAttachedEventHandler)
        {
            lock (m_AttachedHeadsets)
            {
                foreach (AttachedHeadset attachedHeadset in m_AttachedHeadsets)
                {
                    headsetAttachedEventHandler(attachedHeadset.headset);
                }                
            }
        }
        /// <summary>
        /// Builds one change event for each parameter that is event-attributed, absolute, has a
        /// defined data type and has a HID command, carrying the cached value as newValue, in table
        /// order. Every other parameter is skipped. A null cached value makes
        /// GetLocalParameterValue throw out of the subscribe accessor.
        /// </summary>
        private void NotifyChangedParameters(EventParameterChangedEventHandler setParameterChangedEvent)
        {                      
            foreach (DeviceParameter devicePar in m_DeviceAttributes.deviceParameters)
            {
                // isAbsolute comes from the HID command when there is one, otherwise from the
                // parameter's deviceAbsolute flag. Because the event is only built when hidCommand
                // is not null, the flag that decides it is hidCommand.absolute.
                bool isAbsolute;

                if (devicePar.hidCommand != null)
                {
                    isAbsolute = devicePar.hidCommand.absolute;
                }
                else
                {
                    isAbsolute = devicePar.deviceAbsolute;
                }
                // Only check parameters that are event attributed
                if (devicePar.parameterAttributes.isEvent == true)
                {
                    if (isAbsolute == true && devicePar.parameterAttributes.dataType != DataType.Undefined)
                    {
                        if (devicePar.hidCommand != null)
                        {
                            // See what the parameters local value is:
                            object parValue = GetLocalParameterValue(devicePar.id);

                            // A value type filled field by field; the replayed event reports the
                            // cached value, not a fresh read from the device.
                            EventParameterChangedEventArgs eventPar;

                            eventPar.device = this;
                            eventPar.parameterName = devicePar.name;
                            eventPar.parameterId = devicePar.id;
                            eventPar.isAbsolute = isAbsolute;
                            eventPar.newValue = parValue;

                            lock (setParameterChangedEvent)
                            {
                                setParameterChangedEvent(eventPar);
                            }
                        }
                    }
                }
            }
        }         
        /// <summary>
        /// Safe to call twice: the second call finds null and does nothing. The timer callback and
        /// ClearParameterChangedEventHandlers both call it.
        /// </summary>
        internal void ClearConnectedHeadsetEventTimer()
        {
            if (SendConnectedHeadsetEventTimer != null)
            {
                SendConnectedHeadsetEventTimer.Dispose();
                SendConnectedHeadsetEventTimer = null;
            }
        }
        /// <summary>
        /// Besides stopping the pending timer, removes every delegate from the change list one by
        /// one. GetInvocationList returns a snapshot array, so removing inside the loop is allowed,
        /// and the field ends up null.
        /// </summary>
        internal void ClearParameterChangedEventHandlers()
        {
            ClearConnectedHeadsetEventTimer();

            // Clear old handlers          
            if (m_EventParameterChangedHandler != null)
            {
                foreach (EventParameterChangedEventHandler del in m_EventParameterChangedHandler.GetInvocationList())
                {
                    m_EventParameterChangedHandler -= del;
                }
            }
        }
        /// <summary>
        /// Empties the attach and the detach handler lists the same way, leaving both fields null.
        /// </summary>
        internal void ClearDeviceEventHandlers()
        {
            // Clear old handlers          
            if (m_HeadsetAttachedEventHandler != null)
            {
                foreach (DeviceAttachedEventHandler del in m_HeadsetAttachedEventHandler.GetInvocationList())
                {
                    m_HeadsetAttachedEventHandler -= del;
                }
            }
            if (m_HeadsetDetachedEventHandler != null)
            {
                foreach (DeviceDetachedEventHandler del in m_HeadsetDetachedEventHandler.GetInvocationList())
                {
                    m_HeadsetDetachedEventHandler -= del;
                }
            }                
        }        
        /// <summary>
        /// Teardown order: timer and change handlers first, then attach and detach handlers.
        /// Afterwards no event from this object reaches an old subscriber, but m_AttachedHeadsets
        /// and the value cache are kept.
        /// </summary>
        internal void Close()
        {
            ClearParameterChangedEventHandlers();
            ClearDeviceEventHandlers();
        }
        /// <summary>
        /// First throws InvalidOperationException when no entry has the id; the bare catch turns
        /// that, and any other failure, into UnsupportedParameterException with this device's
        /// handle. Every typed getter and setter starts here, so an unknown id always fails before
        /// any I/O.
        /// </summary>
        internal DeviceParameter GetDeviceParInfo(int parameterId)
        {
            try
            {
                return m_DeviceAttributes.deviceParameters.First(par => par.id == parameterId);
            }
            catch
            {                
                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Parameter id not found");
            }
        }
        /// <summary>
        /// Maps an incoming HID usage to a parameter id, taking the first entry whose HID command
        /// matches both page and usage; entries without a HID command are skipped. No match returns
        /// 0 after a trace: page 0x0B and usage 0x20 give "UsagePage 'B' with usage '20' not
        /// found".
        /// </summary>
        internal int GetParameterIdFromUsage(UInt16 usagePage, UInt16 usage)
        {
            DeviceParameter parameter = Array.Find(m_DeviceAttributes.deviceParameters, devPar => ((devPar.hidCommand != null) && ((devPar.hidCommand.page == usagePage) && (devPar.hidCommand.usage == usage))));

            if (parameter != null)
            {
                return parameter.id;
            }
            System.Diagnostics.Trace.WriteLine(String.Format("UsagePage '{0:X}' with usage '{1:X}' not found", usagePage, usage));

            return 0;
        }
        /// <summary>
        /// Maps a received GNP command to a parameter id. Parameters are scanned in table order,
        /// and the first whose command list holds an entry equal in direction, attribute, main and
        /// sub command wins; that entry is returned through gnpCommand.
        /// </summary>
        internal int GetParameterIdFromCommand(bool toPC, CmdAttribute cmdAttribute, byte mainCmd, byte subCmd, out GnpCommand gnpCommand)
        {           
            foreach (DeviceParameter devicePar in m_DeviceAttributes.deviceParameters)
            {
                if (devicePar.gnpCommands != null)
                {
                    gnpCommand = Array.Find(devicePar.gnpCommands, gnpCom => ((gnpCom.toPC == toPC) && (gnpCom.cmdAttribute == cmdAttribute) && (gnpCom.mainCmd == mainCmd) && (gnpCom.subCmd == subCmd)));

                    if (gnpCommand != null)
                    {
                        return devicePar.id;
                    }
                }
            }
            // The out parameter has to be assigned on every path, so a miss sets it to null before
            // 0 is returned; the trace prints both command numbers in decimal.
            gnpCommand = null;
            System.Diagnostics.Trace.WriteLine(String.Format("Main command '{0:D}' with sub command '{1:D}' not found", mainCmd, subCmd));

            return 0;
        }
        /// <summary>
        /// The internal checks ignore the ishidden flag, so hidden parameters still count as
        /// supported for StartUp, ShutDown and other internal callers.
        /// </summary>
        internal bool IsParameterSupportedInternal(int parameterId)
        {
            DeviceParameter par = Array.Find(m_DeviceAttributes.deviceParameters, devPar => devPar.id == parameterId);

            return (par == null) ? false : true;
        }
        internal bool IsParameterSupportedInternal(String parameterName)
        {
            DeviceParameter par = Array.Find(m_DeviceAttributes.deviceParameters, devPar => devPar.name == parameterName);

            return (par == null) ? false : true;
        }
        /// <summary>
        /// The public check also requires the parameter to be visible. A hidden parameter reports
        /// false here, yet the get and set methods still accept its id.
        /// </summary>
        public bool IsParameterSupported(int parameterId)
        {
            DeviceParameter parameter = Array.Find(m_DeviceAttributes.deviceParameters, devPar => ((devPar.id == parameterId) && (devPar.parameterAttributes.ishidden == false)));

            return (parameter == null) ? false : true;
        }
        public bool IsParameterSupported(String parameterName)
        {
            DeviceParameter parameter = Array.Find(m_DeviceAttributes.deviceParameters, devPar => ((devPar.name == parameterName) && (devPar.parameterAttributes.ishidden == false)));

            return (parameter == null) ? false : true;
        }
        /// <summary>
        /// Visible parameters only, in table order; the result is an empty array when every
        /// parameter is hidden.
        /// </summary>
        public ParameterAttributes[] GetSupportedParameters()
        {
            IEnumerable<ParameterAttributes> parameters = from deviceParameter in
                                                               (from deviceParameter in m_DeviceAttributes.deviceParameters where deviceParameter.parameterAttributes.ishidden == false select deviceParameter)
                                                           select deviceParameter.parameterAttributes;
            return parameters.ToArray();
        }
        /// <summary>
        /// Unlike GetSupportedParameters, this returns hidden parameters too; only an unknown id
        /// throws.
        /// </summary>
        public ParameterAttributes GetParameterAttributes(int parameterId)
        {
            DeviceParameter parameter = Array.Find(m_DeviceAttributes.deviceParameters, devPar => devPar.id == parameterId);

            if (parameter == null)
            {
                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Parameter attributes not found");
            }
            return parameter.parameterAttributes;
        }
        /// <summary>
        /// Every failure trace in the transfer methods calls this; an unknown id becomes
        /// UnsupportedParameterException.
        /// </summary>
        public string GetParameterNameFromId(int parameterId)
        {
            try
            {
                return m_DeviceAttributes.deviceParameters.First(par => par.id == parameterId).name;
            }
            catch
            {                
                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Parameter Id not found");
            }
        }
        /// <summary>
        /// Resolves a name by exact, case-sensitive equality and returns the first match. Every
        /// string overload goes through here, so an unknown name throws
        /// UnsupportedParameterNameException before any device access.
        /// </summary>
        public int GetParameterIdFromName(string name)
        {
            try
            {
                return m_DeviceAttributes.deviceParameters.First(par => par.name == name).id;
            }
            catch
            {      
                throw new UnsupportedParameterNameException(m_DeviceInfo.deviceHandle, name, String.Format("Name '{0:S}' not found", name));                
            }
        }
        /// <summary>
        /// List.Find returns default(ParameterValue) when no entry has the id, and its value is
        /// null, so a missing id and a stored null both end in UnsupportedParameterException.
        /// </summary>
        private object GetLocalParameterValue(int parameterId)
        {
            ParameterValue parameterValue = m_ParameterValues.Find(parVal => parVal.parameterId == parameterId);

            if (parameterValue.value == null)
            {
                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Parameter value is null");
            }

            return parameterValue.value;
        }
        /// <summary>
        /// ParameterValue is a value type, so Find returns a copy; the copy is changed and written
        /// back at the index of the original. IndexOf compares whole values, so it finds the first
        /// entry equal to the one Find returned.
        /// </summary>
        private void SetLocalParameterValue(int parameterId, object value)
        {
           ParameterValue parameterValue = m_ParameterValues.Find(parVal => parVal.parameterId == parameterId);

           // Same null rule as the getter: an id with no entry, or whose current value is null,
           // cannot be set.
           if (parameterValue.value == null)
           {
               throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Parameter value is null");
           }
           int index = m_ParameterValues.IndexOf(parameterValue);
           parameterValue.value = value;
           m_ParameterValues[index] = parameterValue;           
        }
        /// <summary>
        /// Sends a command that carries no value. After the writeable check, a HID output button is
        /// pressed or the single data-less GNP command is sent. A parameter with neither a HID
        /// command nor GNP commands sends nothing and raises no error, and the cache is never
        /// touched.
        /// </summary>
        public void SendCommand(int parameterId, int targetGnpAddress=-1)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.hidCommand != null)
            {
                if (deviceParameter.hidCommand.reportType == ReportType.Output && deviceParameter.hidCommand.usageType == UsageType.Button)
                {                    
                    // Sends the button usage as true with the absolute flag false.
                    m_ProtocolInterface.SetButtonOutput(deviceParameter.hidCommand.page, deviceParameter.hidCommand.usage, true, false);                   
                }
                else
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Report or usage type doesn't match parameter type");
                }
            }
            else if (deviceParameter.gnpCommands != null)
            {
                // Candidates are commands to the device (toPC false) with no payload type and a
                // Write or Undefined attribute. The query is deferred, so Count and First each run
                // it again over the command array.
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    (gnpCmd.deviceDataType == DeviceDataType.Undefined &&
                                    ((gnpCmd.cmdAttribute == CmdAttribute.Undefined) ||
                                    (gnpCmd.cmdAttribute == CmdAttribute.Write))))
                                 select gnpCmd;

                // Zero or several candidates are both rejected, so the table has to define exactly
                // one such command.
                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }

                GnpCommand command = gnpCommand.First();

                // Address precedence: a positive argument wins, else the parameter's own
                // targetGnpAddress if positive, else the overload without an address. With the
                // default -1 and a table value of 5 the command goes to 5; passing 3 sends it to
                // 3.
                if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                {
                    targetGnpAddress = deviceParameter.targetGnpAddress;
                }
                try
                {
                    // The byte cast keeps only the low eight bits, so an argument of 300 would
                    // address 44.
                    if (targetGnpAddress > 0)
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, null, (byte)targetGnpAddress, true);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, null, (byte)targetGnpAddress, true);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, null);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, null);
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logs the address actually used, or the device's own address when none was
                    // set, and rethrows with throw; so the original stack trace is kept.
                    int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                    System.Diagnostics.Trace.WriteLine(String.Format("Send command {0} to address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                    throw;
                }
            }
        }
        /// <summary>
        /// The name overload always uses the default address rules; no explicit target can be given
        /// through it.
        /// </summary>
        public void SendCommand(String parameterId)
        {
            SendCommand(GetParameterIdFromName(parameterId));
        }
        /// <summary>
        /// Writes a boolean: checks that the parameter is writeable and Boolean, sends the value
        /// over HID or GNP, and only after a successful send updates the cache and, for a
        /// PC-persisted parameter with settings present, the settings entry. A parameter with
        /// neither route is only stored locally.
        /// </summary>
        public void SetParameter(int parameterId, Boolean value, int targetGnpAddress=-1)
        {           
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Boolean)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not bool type");
            }
            if (deviceParameter.hidCommand != null)
            {
                if (deviceParameter.hidCommand.usageType == UsageType.Button)
                {
                    switch (deviceParameter.hidCommand.reportType)
                    {
                        case ReportType.Output:
                            // A special firmware case may perform the write itself; when it
                            // returns true the generic button output is skipped.
                            if (GN93xxOnlineCommand(parameterId, value) == false)
                            {
                                // Unlike SendCommand, this passes the real value and the table's
                                // absolute flag.
                                m_ProtocolInterface.SetButtonOutput(deviceParameter.hidCommand.page, deviceParameter.hidCommand.usage, value, deviceParameter.hidCommand.absolute);
                            }
                            break;
                        case ReportType.Feature:
                            // Feature reports take the value with no absolute flag.
                            m_ProtocolInterface.SetButtonFeature(deviceParameter.hidCommand.page, deviceParameter.hidCommand.usage, value);
                            break;
                        default:
                            // Only output and feature reports can be written; an input-report
                            // button is refused.
                            throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Report type doesn't match parameter type");
                    }
                }
                else
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Usage type doesn't match parameter type");
                }
            }
            else if (deviceParameter.gnpCommands != null)
            {
                // Accepts commands to the device whose payload is a Byte or a Boolean and whose
                // attribute is Write or Undefined.
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.Byte) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Boolean)) &&
                                    ((gnpCmd.cmdAttribute == CmdAttribute.Undefined) ||
                                    (gnpCmd.cmdAttribute == CmdAttribute.Write)))
                                 select gnpCmd;

                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
                // The bool goes out as a single byte: true becomes 1, false 0.
                Byte value2 = value ? (Byte)1 : (Byte)0;
                GnpCommand command = gnpCommand.First();               

                if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                {
                    targetGnpAddress = deviceParameter.targetGnpAddress;
                }
                try
                {
                    if (targetGnpAddress > 0)
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, value2, (byte)targetGnpAddress, true);
                                break;
                             case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, value2, (byte)targetGnpAddress, true);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, value2);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, value2);
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Same trace-and-rethrow as SendCommand; the cache and settings below are
                    // skipped because the exception leaves the method.
                    int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                    System.Diagnostics.Trace.WriteLine(String.Format("Set boolean parameter {0} to address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                    throw;
                }
            }
            // Reached after any successful send and also when the parameter has no device route.
            // The boxed bool stored here is what GetBooleanParameter later checks against
            // typeof(Boolean).
            SetLocalParameterValue(parameterId, value);
            // Settings are keyed by this device's own product id here; the SetLocal methods take
            // the product id as an argument instead.
            if (deviceParameter.parameterAttributes.isPersistedByPc == true && m_Settings != null)
            {
                m_Settings.ChangeSettingsValue(m_DeviceInfo.productId, parameterId, value);
            }
        }
        public void SetParameter(String parameterId, Boolean value)
        {
            SetParameter(GetParameterIdFromName(parameterId), value);
        }
        /// <summary>
        /// Integer counterpart with the same checks and address rules, but there is no HID route: a
        /// parameter with only a HID command sends nothing and just updates the cache and settings.
        /// </summary>
        public void SetParameter(int parameterId, int value, int targetGnpAddress = -1)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Integer)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not integer type");
            }            
            if (deviceParameter.gnpCommands != null)
            {
                // Byte, Int16 and Int32 payloads are all accepted; the int is handed to the
                // protocol interface unchanged for every width.
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.Byte) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Int16) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Int32)) && 
                                    ((gnpCmd.cmdAttribute == CmdAttribute.Undefined) ||
                                    (gnpCmd.cmdAttribute == CmdAttribute.Write)))
                                 select gnpCmd;

                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
                GnpCommand command = gnpCommand.First();

                if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                {
                    targetGnpAddress = deviceParameter.targetGnpAddress;
                }
                try
                {
                    if (targetGnpAddress > 0)
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, value, (byte)targetGnpAddress, true);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, value, (byte)targetGnpAddress, true);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, value);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, value);
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Trace-and-rethrow; the cache and settings keep their earlier value when the
                    // send fails.
                    int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                    System.Diagnostics.Trace.WriteLine(String.Format("Set integer parameter {0} to address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                    throw;
                }
            }
            // The boxed int stored here is what GetIntegerParameter's fallback checks against
            // typeof(int).
            SetLocalParameterValue(parameterId, value);
            if (deviceParameter.parameterAttributes.isPersistedByPc == true && m_Settings != null)
            {
                m_Settings.ChangeSettingsValue(m_DeviceInfo.productId, parameterId, value);
            }
        }
        public void SetParameter(String parameterId, int value)
        {
            SetParameter(GetParameterIdFromName(parameterId), value);
        }
        /// <summary>
        /// String counterpart. It accepts both zero-terminated encodings and plain String, and the
        /// string goes to the protocol interface unchanged. A null value is stored in the cache as
        /// null, after which local reads and writes of this parameter throw.
        /// </summary>
        public void SetParameter(int parameterId, String value, int targetGnpAddress = -1)
        {   
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.String)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not string type");
            }            
            if (deviceParameter.gnpCommands != null)
            {
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.AsciiStringZeroTerminated) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Utf8StringZeroTerminated) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.String)) &&
                                    ((gnpCmd.cmdAttribute == CmdAttribute.Undefined) ||
                                    (gnpCmd.cmdAttribute == CmdAttribute.Write)))
                                 select gnpCmd;

                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
                GnpCommand command = gnpCommand.First();

                if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                {
                    targetGnpAddress = deviceParameter.targetGnpAddress;
                }
                try
                {
                    if (targetGnpAddress > 0)
                    {
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, value, (byte)targetGnpAddress, true);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, value, (byte)targetGnpAddress, true);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {                            
                        switch (command.cmdAttribute)
                        {
                            case CmdAttribute.Event:
                                m_ProtocolInterface.SendEventCommandData(command, value);
                                break;
                            case CmdAttribute.Write:
                                m_ProtocolInterface.SendWriteCommandData(command, value);
                                break;
                            default:
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Trace-and-rethrow, as in the other setters.
                    int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                    System.Diagnostics.Trace.WriteLine(String.Format("Set string parameter {0} to address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                    throw;
                }
            }
            SetLocalParameterValue(parameterId, value);
            if (deviceParameter.parameterAttributes.isPersistedByPc == true && m_Settings != null)
            {
                m_Settings.ChangeSettingsValue(m_DeviceInfo.productId, parameterId, value);
            }
        }
        /// <summary>
        /// Changes only the PC-side value; no device command is sent. The parameter has to be
        /// writeable, Boolean and persisted by the PC. When settings exist, an entry for productId
        /// is created with an empty parameter array if missing, and then the value is written.
        /// </summary>
        public void SetLocalBooleanParameter(int parameterId, Boolean value, String productId)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Boolean)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not boolean type");
            }
            if (deviceParameter.parameterAttributes.isPersistedByPc == false)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not local (isPersistedByPc)");
            }
            SetLocalParameterValue(parameterId, value);
            if (m_Settings != null)
            {
                if (m_Settings.DeviceInSettingsXML(productId) == false)
                {
                    m_Settings.DeviceToSettingsXML(productId, new DeviceParameter[0]);
                }
                m_Settings.ChangeSettingsValue(productId, parameterId, value);
            }
        }
        /// <summary>
        /// Integer form of SetLocalBooleanParameter with the same three checks; productId need not
        /// be this device's own id.
        /// </summary>
        public void SetLocalIntegerParameter(int parameterId, int value, String productId)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Integer)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not integer type");
            }
            if (deviceParameter.parameterAttributes.isPersistedByPc == false)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not local (isPersistedByPc)");
            }
            SetLocalParameterValue(parameterId, value);
            if (m_Settings != null)
            {
                if (m_Settings.DeviceInSettingsXML(productId) == false)
                {
                    m_Settings.DeviceToSettingsXML(productId, new DeviceParameter[0]);
                }
                m_Settings.ChangeSettingsValue(productId, parameterId, value);
            }
        }
        /// <summary>
        /// String form of SetLocalBooleanParameter; a null value is stored as is and then blocks
        /// later local writes.
        /// </summary>
        public void SetLocalStringParameter(int parameterId, String value, String productId)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.String)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not string type");
            }
            if (deviceParameter.parameterAttributes.isPersistedByPc == false)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not local (isPersistedByPc)");
            }
            SetLocalParameterValue(parameterId, value);
            if (m_Settings != null)
            {
                if (m_Settings.DeviceInSettingsXML(productId) == false)
                {
                    m_Settings.DeviceToSettingsXML(productId, new DeviceParameter[0]);
                }
                m_Settings.ChangeSettingsValue(productId, parameterId, value);
            }
        }
        public void SetParameter(String parameterId, String value)
        {
            SetParameter(GetParameterIdFromName(parameterId), value);
        }
        /// <summary>
        /// Writes a byte array. A ByteArray command sends it in one call and then reports
        /// completion; a Binary command transfers it as a named file through SetBinaryFileValue,
        /// which gets the progress callback. Binary parameters are never cached or saved to
        /// settings, and a parameter without GNP commands throws.
        /// </summary>
        public void SetParameter(int parameterId, Byte[] data, ProgressEventHandler progressEvent, int targetGnpAddress = -1)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.WriteOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not writeable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Binary)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not byte array type");
            }            
            if (deviceParameter.gnpCommands != null)
            {
                // Commands to the device with a Binary or ByteArray payload and a Write or
                // Undefined attribute; exactly one has to match.
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.Binary) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.ByteArray)) &&
                                    ((gnpCmd.cmdAttribute == CmdAttribute.Write) ||
                                    (gnpCmd.cmdAttribute == CmdAttribute.Undefined)))
                                 select gnpCmd;

                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
                GnpCommand command = gnpCommand.First();

                if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                {
                    targetGnpAddress = deviceParameter.targetGnpAddress;
                }
                try
                {
                    switch (command.deviceDataType)
                    {
                        case DeviceDataType.ByteArray:
                            if (targetGnpAddress > 0)
                            {
                                switch (command.cmdAttribute)
                                {
                                    case CmdAttribute.Event:
                                        m_ProtocolInterface.SendEventCommandData(command, data, (byte)targetGnpAddress, true);
                                        break;
                                    case CmdAttribute.Write:
                                        m_ProtocolInterface.SendWriteCommandData(command, data, (byte)targetGnpAddress, true);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            else
                            {                                
                                switch (command.cmdAttribute)
                                {
                                    case CmdAttribute.Event:
                                        m_ProtocolInterface.SendEventCommandData(command, data);
                                        break;
                                    case CmdAttribute.Write:
                                        m_ProtocolInterface.SendWriteCommandData(command, data);
                                        break;
                                    default:
                                        break;
                                }
                            }
                            if (progressEvent != null)
                            {
                                // Completion is reported once after the send, with no intermediate
                                // calls: a 16-byte array gives progressEvent(100, 16, 16,
                                // TransferCompleted).
                                progressEvent((100), (data.Length), (data.Length), TransferStatus.TransferCompleted);
                            }
                            break;

                        case DeviceDataType.Binary:
                            // An empty file name is refused; the exception is thrown inside the
                            // try, so it is traced and rethrown like a send failure.
                            if (command.fileName != "")
                            {
                                m_ProtocolInterface.SetBinaryFileValue(data, command.fileName, progressEvent);
                            }
                            else
                            {
                                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Missing device filename");
                            }
                            break;
                        default:
                            break;
                    } 
                }
                catch (Exception ex)
                {
                    // The address traced here is the one the ByteArray branch would use, also for
                    // file transfers.
                    int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                    System.Diagnostics.Trace.WriteLine(String.Format("Set binary parameter {0} to address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                    throw;
                }
            }
            else
            {
                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "Unspecified GnpCommand");
            }
        }        
        /// <summary>
        /// Name overload; the address comes from the table or the default route.
        /// </summary>
        public void SetParameter(String parameterId, Byte[] data, ProgressEventHandler progressEvent)
        {
            SetParameter(GetParameterIdFromName(parameterId), data, progressEvent);
        }
        /// <summary>
        /// Reads a boolean. A HID parameter is read from its feature button, a GNP parameter with
        /// its single Read command. Any other case, including a HID parameter that is not a feature
        /// button or a GNP list without exactly one match, returns the cached value.
        /// </summary>
        public Boolean GetBooleanParameter(int parameterId, int targetGnpAddress = -1)
        {            
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.ReadOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not readable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Boolean)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not bool type");
            }            
            if (deviceParameter.hidCommand != null)
            {
                // Because of the else-if, a HID parameter never reaches the GNP branch; one that
                // is not a feature button goes straight to the cache.
                if (deviceParameter.hidCommand.usageType == UsageType.Button && deviceParameter.hidCommand.reportType == ReportType.Feature)
                {
                    Boolean value;

                    // The native read returns through the out parameter; the cache is not updated
                    // with the value.
                    m_ProtocolInterface.GetButtonFeature(deviceParameter.hidCommand.page, deviceParameter.hidCommand.usage, out value);
                    return value;
                }               
            }             
            else if (deviceParameter.gnpCommands != null)
            {
                // Only Read commands with a Byte or Boolean payload qualify.
                var gnpCommand = from gnpCommand1 in deviceParameter.gnpCommands
                                 where (gnpCommand1.toPC == false &&
                                    ((gnpCommand1.deviceDataType == DeviceDataType.Byte) ||
                                    (gnpCommand1.deviceDataType == DeviceDataType.Boolean)) && 
                                    (gnpCommand1.cmdAttribute == CmdAttribute.Read))
                                 select gnpCommand1;

                if (gnpCommand.Count() == 1)
                {
                    GnpCommand command = gnpCommand.First();

                    if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                    {
                        targetGnpAddress = deviceParameter.targetGnpAddress;
                    }
                    try
                    {
                        // Same address precedence as the setters; the overload without an address
                        // is used when neither the argument nor the table gives a positive one.
                        object value = (targetGnpAddress > 0) ? m_ProtocolInterface.GetReadCommandData(command, (byte)targetGnpAddress) : m_ProtocolInterface.GetReadCommandData(command);

                        if (command.deviceDataType == DeviceDataType.Boolean)
                        {
                            return (Boolean)value;
                        }
                        else
                        {
                            // Any nonzero byte is true: 0 gives false, 1 and 2 give true. The cast
                            // unboxes, so the reply must be a boxed Byte here and a boxed Boolean
                            // above.
                            return ((Byte)value > 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Trace-and-rethrow; a failed device read does not fall back to the cache.
                        int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                        System.Diagnostics.Trace.WriteLine(String.Format("Get boolean parameter {0} from address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                        throw;
                    }
                }
            }
            // Fallback: the cached value must exist, be non-null and be a boxed Boolean, or the
            // method throws.
            object parValue = GetLocalParameterValue(parameterId);

            if (parValue.GetType() != typeof(Boolean))
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not boolean type");
            }
            return (Boolean)parValue;                       
        }
        public Boolean GetBooleanParameter(String parameterId)
        {
            return GetBooleanParameter(GetParameterIdFromName(parameterId));
        }
        /// <summary>
        /// Integer read with no HID route: with exactly one Byte, Int16 or Int32 Read command the
        /// device is asked; otherwise the cached value is returned.
        /// </summary>
        public int GetIntegerParameter(int parameterId, int targetGnpAddress=-1)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.ReadOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not readable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Integer)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not integer type");
            }

            if (deviceParameter.gnpCommands != null)
            {
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.Byte) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Int16) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Int32)) && 
                                    (gnpCmd.cmdAttribute == CmdAttribute.Read))
                                 select gnpCmd;

                if (gnpCommand.Count() == 1)
                {
                    GnpCommand command = gnpCommand.First();

                    if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                    {
                        targetGnpAddress = deviceParameter.targetGnpAddress;
                    }
                    try
                    {
                        object value = (targetGnpAddress > 0) ? m_ProtocolInterface.GetReadCommandData(command, (byte)targetGnpAddress) : m_ProtocolInterface.GetReadCommandData(command);

                        // Unboxing needs the exact type: Int16 and Int32 commands must yield a
                        // boxed int, while a Byte command yields a boxed Byte that is then
                        // widened, so 200 stays 200.
                        if (command.deviceDataType != DeviceDataType.Byte)
                        {
                            return (int)value;
                        }
                        else
                        {
                            return (Byte)value;
                        }
                    }
                    catch (Exception ex)
                    {
                        int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                        System.Diagnostics.Trace.WriteLine(String.Format("Get integer parameter {0} from address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                        throw;
                    }
                }
            }
            // The cached value has to be a boxed int; one stored as another numeric type fails the
            // typeof check.
            object parValue = GetLocalParameterValue(parameterId);

            if (parValue.GetType() != typeof(int))
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not int32 type");
            }
            return (int)parValue;
        }
        public int GetIntegerParameter(String parameterId)
        {
            return GetIntegerParameter(GetParameterIdFromName(parameterId));
        }
        /// <summary>
        /// String read. Unlike the boolean and integer reads, a GNP list without exactly one
        /// matching Read command throws instead of falling back; the cache is used only when the
        /// parameter has no GNP commands at all.
        /// </summary>
        public String GetStringParameter(int parameterId, int targetGnpAddress = -1)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.ReadOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not readable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.String)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not string type");
            }            
            if (deviceParameter.gnpCommands != null)
            {
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.AsciiStringZeroTerminated) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.Utf8StringZeroTerminated) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.String)) && 
                                    (gnpCmd.cmdAttribute == CmdAttribute.Read))
                                 select gnpCmd;

                if (gnpCommand.Count() == 1)
                {
                    GnpCommand command = gnpCommand.First();

                    if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                    {
                        targetGnpAddress = deviceParameter.targetGnpAddress;
                    }
                    try
                    {
                       object value = (targetGnpAddress > 0) ? m_ProtocolInterface.GetReadCommandData(command, (byte)targetGnpAddress) : m_ProtocolInterface.GetReadCommandData(command);

                        // A null reply becomes an empty string, so the device path never returns
                        // null.
                        return ((value == null) ? "" : (string)value);
                    }
                    catch (Exception ex)
                    {
                        int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                        System.Diagnostics.Trace.WriteLine(String.Format("Get string parameter {0} from address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                        throw;
                    }
                }
                else
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
            }
            // Fallback for parameters without GNP commands; a cached value that is not a string
            // throws.
            object parValue = GetLocalParameterValue(parameterId);

            if (parValue.GetType() != typeof(string))
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not string type");
            }
            return (string)parValue;
        }
        public String GetStringParameter(string parameterId)
        {
            return GetStringParameter(GetParameterIdFromName(parameterId));
        }
        /// <summary>
        /// Binary read with progress. A ByteArray command is read in one call with a single
        /// completion report; a Binary command is fetched as a named file with the callback passed
        /// through. Without GNP commands, the cached byte array is returned and completion is
        /// reported for it.
        /// </summary>
        public Byte[] GetBinaryParameter(int parameterId, ProgressEventHandler progressEvent)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.ReadOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not readable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Binary)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not byte array type");
            }
            if (deviceParameter.gnpCommands != null)
            {
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                    (gnpCmd.cmdAttribute == CmdAttribute.Read) &&
                                    ((gnpCmd.deviceDataType == DeviceDataType.Binary) ||
                                    (gnpCmd.deviceDataType == DeviceDataType.ByteArray)))
                                 select gnpCmd;

                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
                GnpCommand command = gnpCommand.First();

                try
                {
                    switch (command.deviceDataType)
                    {
                        case DeviceDataType.ByteArray:                        
                            object value;

                            // This overload has no address argument, so only the parameter's own
                            // targetGnpAddress can redirect the read.
                            if (deviceParameter.targetGnpAddress > 0)
                            {
                                value = m_ProtocolInterface.GetReadCommandData(command, (byte)deviceParameter.targetGnpAddress);
                            }
                            else
                            {
                                value = m_ProtocolInterface.GetReadCommandData(command);
                            }
                            if (progressEvent != null)
                            {
                                // The reply is cast before Length is read, so a reply that is not
                                // a byte array throws InvalidCastException and a null reply a
                                // NullReferenceException; the catch traces and rethrows both.
                                progressEvent(100, ((Byte[])value).Length, ((Byte[])value).Length, TransferStatus.TransferCompleted);
                            }
                            return (Byte[])value;
                        case DeviceDataType.Binary:
                            if (command.fileName != "")
                            {
                                return m_ProtocolInterface.GetBinaryFileValue(command.fileName, progressEvent);
                            }
                            else
                            {
                                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "A filename must be specified");
                            }
                        default:
                            return null;
                    }
                }
                catch (Exception ex)
                {
                    // The trace always shows the device's own address, even when the table
                    // redirected the read.
                    System.Diagnostics.Trace.WriteLine(String.Format("Get binary parameter {0} from address {1} exception: '{2}'", GetParameterNameFromId(parameterId), m_DeviceAddress, ex.Message));
                    throw;
                }
            }
            object parValue = GetLocalParameterValue(parameterId);

            if (parValue.GetType() != typeof(byte[]))
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not binary type");
            }
            // The cached path also reports completion once, with the cached length twice.
            if (progressEvent != null)
            {
                progressEvent(100, ((Byte[])parValue).Length, ((Byte[])parValue).Length, TransferStatus.TransferCompleted);
            }
            return (Byte[])parValue;
        }
        /// <summary>
        /// Binary read that forwards request data to the read command. Only a single ByteArray Read
        /// command qualifies: there is no file transfer, no progress report and no cache fallback,
        /// so a parameter without GNP commands throws.
        /// </summary>
        public Byte[] GetBinaryParameter(int parameterId, Byte[] parameterInputData = null, int targetGnpAddress = -1)
        {      
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);

            if (deviceParameter.parameterAttributes.access != AccessMode.ReadWrite && deviceParameter.parameterAttributes.access != AccessMode.ReadOnly)
            {
                throw new ParameterAccessViolationException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not readable");
            }
            if (deviceParameter.parameterAttributes.dataType != DataType.Binary)
            {
                throw new ParameterTypeMismatchException(m_DeviceInfo.deviceHandle, parameterId, "Parameter is not byte array type");
            }
            if (deviceParameter.gnpCommands != null)
            {
                var gnpCommand = from gnpCmd in deviceParameter.gnpCommands
                                 where (gnpCmd.toPC == false &&
                                        (gnpCmd.cmdAttribute == CmdAttribute.Read) &&
                                        (gnpCmd.deviceDataType == DeviceDataType.ByteArray))
                                 select gnpCmd;

                if (gnpCommand.Count() != 1)
                {
                    throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");
                }
                GnpCommand command = gnpCommand.First();

                if (deviceParameter.targetGnpAddress > 0 && targetGnpAddress <= 0)
                {
                    targetGnpAddress = deviceParameter.targetGnpAddress;
                }
                try
                {
                    // parameterInputData may be null; both branches forward it as given.
                    object value = (targetGnpAddress > 0) ? m_ProtocolInterface.GetReadCommandData(command, (byte)targetGnpAddress, parameterInputData) : m_ProtocolInterface.GetReadCommandData(command, parameterInputData);

                    return (Byte[])value;
                }
                catch (Exception ex)
                {
                    int Address = (targetGnpAddress > 0) ? targetGnpAddress : m_DeviceAddress;

                    System.Diagnostics.Trace.WriteLine(String.Format("Get binary parameter {0} from address {1} exception: '{2}'", GetParameterNameFromId(parameterId), Address, ex.Message));
                    throw;
                }
            }
            else
            {
                throw new UnsupportedParameterException(m_DeviceInfo.deviceHandle, parameterId, "GnpCommand data specifications doesn't match parameter type");                
            }
        }
        /// <summary>
        /// Sends a raw packet built by the caller as a read, bypassing the parameter table and
        /// every access check. The first byte of the packet is taken as the target address, so an
        /// empty array throws IndexOutOfRangeException and a null one a NullReferenceException.
        /// </summary>
        public Byte[] SendGnpReadPacket(Byte[] packetData)
        {       
            GnpCommand command = new GnpCommand();

            command.cmdAttribute = CmdAttribute.Read;
            command.basePacket = packetData;

            object value = m_ProtocolInterface.GetReadCommandData(command, packetData[0]);

            return (Byte[])value;
        }
        /// <summary>
        /// Raw write counterpart: the packet becomes the base of a ByteArray write command with an
        /// empty payload, sent through the overload without a target address.
        /// </summary>
        public void SendGnpWritePacket(Byte[] packetData)
        {
            GnpCommand command = new GnpCommand();
            Byte[] inputValue = new byte[0];

            command.cmdAttribute = CmdAttribute.Write;
            command.deviceDataType = DeviceDataType.ByteArray;
            command.basePacket = packetData;

            m_ProtocolInterface.SendWriteCommandData(command, inputValue);
        }
        /// <summary>
        /// Name overload resolving to the progress variant.
        /// </summary>
        public Byte[] GetBinaryParameter(String parameterId, ProgressEventHandler progressEvent)
        {
            return GetBinaryParameter(GetParameterIdFromName(parameterId), progressEvent);
        }
        /// <summary>
        /// Sets the native input-button state for a usage to on, but only for absolute Boolean
        /// parameters whose HID command is an input button. Any other parameter is silently
        /// ignored, an unknown id still throws from GetDeviceParInfo, and the cache is not changed.
        /// </summary>
        public void SetHidButtonInputInternalStateToOn(int parameterId)
        {
            DeviceParameter deviceParameter = GetDeviceParInfo(parameterId);
            if (deviceParameter.parameterAttributes.isAbsolute == true && deviceParameter.parameterAttributes.dataType == DataType.Boolean)
            {
                   if (deviceParameter.hidCommand != null)
                   {
                        if (deviceParameter.hidCommand.usageType == UsageType.Button && deviceParameter.hidCommand.reportType == ReportType.Input)
                        {                            
                            // HID Commands:
                            IGNDeviceInterface devInterface = m_ProtocolInterface.GetDeviceInterface();

                            devInterface.GN_USB_InitializeInputButtonOnUsage(DeviceIndex, deviceParameter.hidCommand.page, deviceParameter.hidCommand.usage);
                        }
                   }
            }
        }
        /// <summary>
        /// Special path for parameter id 105 on a device reporting firmware "1.0" and one of the
        /// two listed product ids. The boolean selects usage 42 (true) or 43 (false) on page 8,
        /// each sent as a pressed button with absolute false. Returns true when it sent, so
        /// SetParameter skips its normal output; every other case returns false.
        /// </summary>
        private Boolean GN93xxOnlineCommand(int parameterId, Boolean value)
        {
            if (parameterId == 105 && m_DeviceInfo.firmwareVersion == "1.0")
            {
                if (m_DeviceInfo.productId == "GN9330" || m_DeviceInfo.productId == "GN9350")
                {
                    if (value)
                    {
                        m_ProtocolInterface.SetButtonOutput(8, 42, true, false);
                    }
                    else
                    {
                        m_ProtocolInterface.SetButtonOutput(8, 43, true, false);
                    }
                    return true;
                }
            }
            return false; 
        }       
    }
}
