namespace PelleNex
{
	using Microsoft.Win32;
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Xml.Linq;

	/// <summary>
	/// DRANOZA Device Manager API
	/// </summary>
	public class DeviceManager
	{
		/// <summary>
		/// Consider checking first device scan done every 50 ms ...
		/// </summary>
		private const int DEV_SCAN_DONE_CHECK_INTERVAL_MS = 50;
		/// <summary>
		/// ... for max 10 seconds
		/// </summary>
		private const int DEV_SCAN_DONE_CHECK_TOTAL_TIME_MS = 10000;

		/// <summary>
		/// Convenience table for storing attached devices together with its current parameter values
		/// </summary>
		private struct AttachedDevice
		{
			public Device device;												// Device API class with functions for access of parameters
			public List<ParameterValue> parameterValues;						// Current parameter values
		}

		/// <summary>
		/// Convenience table for storing any ongoing input button event
		/// </summary>
		private struct UsageInfo
		{
			public ushort deviceIndex;
			public ushort usagePage;
			public ushort usage;
			public Boolean buttonSet;
		}

		private const Byte defaultDongleAddress =  1;
		private const Byte defaultHeadsetAddress = 4;
		private const Byte defaultCradleAddress = 10;
		private const int deviceAddressParameterId = 11;

		private const String defaultProductId = "GN0000";

		private Config m_Config;												// Device configuration from XML file
		private Settings m_Settings;											// Storage for persisted parameter values

		private System.Threading.Timer checkFirstDevScanDoneTimer; 
		private  AutoResetEvent checkFirstDevScanDoneEvent = new AutoResetEvent(false);

		#region List of attached devices, including the current parameter values
		// Use two attached devices lists: 'attached devices' and 'attached unknown devices'
		// Notes:
		// 1) The content of the latter list is transferred to the first list between DeviceAttached() and DeviceReady()
		// 2) The latter list is solely maintained for diagnostic purpose, and we therefore do not need to query any device yet unknown
		private List<AttachedDevice> m_AttachedDevices;							// List of currently attached devices
		private List<DeviceInfo> m_AttachedUnknownDevices;						// List of currently attached, but yet unknown devices (i.e. awaiting GN_USB_DeviceReady())
		#endregion

		private List<UsageInfo> m_InputUsages;									// List of unhandled input buttons events

		private GNDeviceInterface m_DeviceInterface;							// Device API calls implemented in native DLL

		private object m_ProtocolInputDataLock;									// Lock for access of protocol input data
		private object m_InputButtonDataLock;									// Lock for access of input button data
		private object m_DeviceAddRemoveLock;									// Lock for add remove of devices
		/// <summary>
		/// The range is 1 to 0xF9 because Next(1, 0xFA) excludes its upper bound.
		/// </summary>
		private Random m_RandomPacketId;										// Random counter for protocol commandpackets (from 1 to 0xF9)
		private bool m_initializeDeviceParameters;

		#region Events for thread synchronization
		// Delegates for execution of input button callbacks made from native DLL (by the device read thread)
		private delegate void InputButtonDataDelegate();
		private InputButtonDataDelegate inputButtonDataDel;

		// Delegates for execution of headset attached callbacks made from native DLL (by the device read thread)
		private delegate void HeadsetAttachedDelegate(AttachedDevice attachedDevice, Byte headsetAddress);
		private HeadsetAttachedDelegate headsetAttachedDel;

		// Delegates for execution of suspend resumed made from windows (by main thread)
		private delegate void SuspendResumedDelegate();
		private SuspendResumedDelegate suspendResumedDel;
		#endregion

		#region Construction
		/// <summary>
		/// Create device manager
		/// </summary>
		/// <param name="deviceConfiguration">Device configuration; when null, the embedded default configuration is used</param>
		/// <param name="deviceSettings">Settings file for persisted parameter values; when null, no values are persisted</param>
		/// <param name="startDeviceScannerThread">True to start scanning for devices right away</param>
		public DeviceManager(XDocument deviceConfiguration, String deviceSettings, bool startDeviceScannerThread = true)
		{
			// A null configuration falls back to the embedded default document.
			if (deviceConfiguration == null)
				deviceConfiguration = DeviceParametersResourceLoader.DeviceParametersDocument();

			m_Config = new Config(deviceConfiguration);
			// Without a settings file, persisted parameters start from the configuration defaults
			// and are never written.
			m_Settings = (deviceSettings != null) ? new Settings(deviceSettings) : null;

			m_AttachedDevices = new List<AttachedDevice>();
			m_AttachedUnknownDevices = new List<DeviceInfo>();
			m_InputUsages = new List<UsageInfo>();

			m_ProtocolInputDataLock = new object();
			m_InputButtonDataLock = new object();
			m_DeviceAddRemoveLock = new object();
			m_RandomPacketId = new Random();
			m_initializeDeviceParameters = true;

			inputButtonDataDel = new InputButtonDataDelegate(InputButtonData);
			headsetAttachedDel = new HeadsetAttachedDelegate(HeadsetAttached);
			suspendResumedDel = new SuspendResumedDelegate(OnResumeFromSuspendMode);

			// The timer is created stopped (infinite due time) and only started by
			// GetAttachedDevices or GetAttachedUnknownDevices.
			checkFirstDevScanDoneTimer = new System.Threading.Timer(new TimerCallback(CheckFirstDevScanDone), null, Timeout.Infinite, DEV_SCAN_DONE_CHECK_INTERVAL_MS);

			// Native device interface with its callbacks
			m_DeviceInterface = new GNDeviceInterface(startDeviceScannerThread,
				new GN_USB_DeviceAttachedDel(GN_USB_DeviceAttached),
				new GN_USB_DeviceRemovedDel(GN_USB_DeviceRemoved),
				new GN_USB_InputButtonDataDel(GN_USB_InputButtonData),
				new GN_USB_InputValueDataDel(GN_USB_InputValueData),
				new GN_USB_InputValueArrDataDel(GN_USB_InputValueArrData),
				new GN_USB_ProtocolInputDataDel(GN_USB_ProtocolInputData),
				1500, 8000);

			// SystemEvents is static, so this subscription keeps the manager reachable and active
			// until it is removed.
			SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);
		}

		/// <summary>
		/// Create device manager without persisted settings
		/// </summary>
		public DeviceManager(XDocument deviceConfiguration)
			: this(deviceConfiguration, null, true)
		{
		}

		/// <summary>
		/// Create device manager without persisted settings
		/// </summary>
		/// <param name="initializeDeviceParameters">True when the PC shall initialize device parameters</param>
		public DeviceManager(XDocument deviceConfiguration, bool initializeDeviceParameters)
			: this(deviceConfiguration, null, true)
		{
			m_initializeDeviceParameters = initializeDeviceParameters;
		}
		#endregion

		/// <summary>
		/// Get attached device by its USB device path
		/// </summary>
		/// <returns>Device or null if not found</returns>
		public Device GetDevice(String usbDevicePath)
		{
			AttachedDevice attachedDevice = m_AttachedDevices.Find(attDev => attDev.device.UsbDevicePath.Equals(usbDevicePath));
			// A struct with a null device means no match.
			if (attachedDevice.device != null)
				return attachedDevice.device;

			// Not yet known, so scan for the device and look again
			if (m_DeviceInterface.GN_USB_ScanForDevice(usbDevicePath) == GN_USB_RetCode.GN_USB_SUCCESS)
			{
				attachedDevice = m_AttachedDevices.Find(attDev => attDev.device.UsbDevicePath.Equals(usbDevicePath));
				if (attachedDevice.device != null)
					return attachedDevice.device;
			}

			return null;
		}

		#region Events for termination of user application
		// Notes: 
		// 1) The exposed eventhandler pairs (add/remove) above may arrive ambigious from the "outside", thus two internal eventhandlers are used instead
		// 2) The eventhandler triggered by the "outer" handler is invoked from the "inner" handler, e.g.
		// Outside:
		//     DeviceManager.DeviceAttached += Dev_DeviceAttached
		//     DeviceManager.DeviceDetached += Dev_DeviceDetached
		// Inside:
		//     DeviceAttachedEventHandler.m_DeviceAttachedEventHandler = Dev_DeviceAttached
		//     DeviceDetachedEventHandler.m_DeviceDetachedEventHandler = Dev_DeviceDetached
		#region Inside DeviceAttached<->DeviceDetached
		/// <summary>
		/// Device attached notification
		/// </summary>
		private event DeviceAttachedEventHandler m_DeviceAttachedEventHandler;

		/// <summary>
		/// Device detached notification
		/// </summary>
		private event DeviceDetachedEventHandler m_DeviceDetachedEventHandler;
		#endregion

		#region Outside DeviceAttached<->DeviceDetached
		/// <summary>
		/// Device attachment notification
		/// Called in a seperate thread for each device attached
		/// </summary>
		public event DeviceAttachedEventHandler DeviceAttached
		{
			add
			{
				// A new subscriber is first added, then sent an attach event for each already
				// attached device. Devices attached before subscribing are not missed.
				m_DeviceAttachedEventHandler += value;

				NotifyAttachedDevices(value);
			}

			remove
			{
				m_DeviceAttachedEventHandler -= value;
			}
		}

		/// <summary>
		/// Device detached notification
		/// </summary>
		public event DeviceDetachedEventHandler DeviceDetached
		{
			add
			{
				m_DeviceDetachedEventHandler += value;
			}

			remove
			{
				m_DeviceDetachedEventHandler -= value;
			}
		}
		#endregion

		private void NotifyAttachedDevices(DeviceAttachedEventHandler deviceAttachedEventHandler)
		{
			// Assumption: Any UI is bound to this function assigned to the outside 'DeviceAttached' event

			lock (m_AttachedDevices)
			{
				// Notify about any still previously attached devices
				foreach (AttachedDevice attDev in m_AttachedDevices)
					deviceAttachedEventHandler(attDev.device);
			}
		}
		#endregion

		#region Callbacks from native DLL
		/// <summary>
		/// Device attached by native DLL
		/// </summary>
		private void GN_USB_DeviceAttached(GN_USB_DeviceInfo usbDeviceInfo)
		{
			lock (m_DeviceAddRemoveLock)
			{
				System.Diagnostics.Trace.WriteLine(String.Format("DeviceManager.GN_USB_DeviceAttached: '{0}' (mainUsage: 0x{1:X})", usbDeviceInfo.DeviceName, usbDeviceInfo.MainUsagePage));

				try
				{
					DeviceInfo deviceInfo = ConvertDeviceInfo(usbDeviceInfo);

					// A second attach for an index that is already attached is only traced, so the
					// device is not created twice.
					if (!DeviceIsAttached(deviceInfo.deviceIndex))
					{
						DeviceAttributes deviceAttributes;

						if (DeviceIsKnown(deviceInfo))
						{
							deviceAttributes = GetDeviceAttributes(deviceInfo);
							AcceptAttachedDevice(deviceInfo, deviceAttributes);
						}
						else
						{
							// Report unknown vendor specific devices
							if (usbDeviceInfo.MainUsagePage == 0xFF00)
								System.Diagnostics.Trace.WriteLine(String.Format("DeviceManager.GN_USB_DeviceAttached: '{0}' (mainUsage: 0x{1:X}) is unknown. FW: {2}, ProductTypeId: {3}", usbDeviceInfo.DeviceName, usbDeviceInfo.MainUsagePage, deviceInfo.firmwareVersion, deviceInfo.productTypeId));

							// Accept as default device when possible
							if (UnknownDeviceIsAccepted(deviceInfo))
							{
								// An accepted unknown device is matched under the default product
								// id. Its parameters are then narrowed to the HID usages the
								// device really reports.
								deviceInfo.productId = defaultProductId;
								deviceAttributes = GetDeviceAttributes(deviceInfo);
								AdjustDeviceAttributes(deviceInfo, ref deviceAttributes);
								AcceptAttachedDevice(deviceInfo, deviceAttributes);
							}
							else
								lock (m_AttachedUnknownDevices)
									m_AttachedUnknownDevices.Add(deviceInfo);
						}
					}
					else
						System.Diagnostics.Trace.WriteLine(String.Format("DeviceManager.GN_USB_DeviceAttached: '{0}' (mainUsage: 0x{1:X}, index: {2}) is already attached", usbDeviceInfo.DeviceName, usbDeviceInfo.MainUsagePage, deviceInfo.deviceIndex));
				}
				catch (Exception e)
				{
					// Any failure during identification or setup drops this device. It is not
					// added to any list.
					System.Diagnostics.Trace.WriteLine(String.Format("DeviceManager.GN_USB_DeviceAttached: Ignoring attach event for '{0}' (mainUsage: 0x{1:X}) due to exception: {2}", usbDeviceInfo.DeviceName, usbDeviceInfo.MainUsagePage, e));
				}
			}
		}

		/// <summary>
		/// Device removed by native DLL
		/// </summary>
		private void GN_USB_DeviceRemoved(ushort deviceIndex)
		{
			lock (m_DeviceAddRemoveLock)
			{
				// An index that is not in the attached list is treated as an unknown device.
				// Removing an index that is in neither list has no effect.
				if (DeviceIsAttached(deviceIndex))
					RemoveAttachedDevice(deviceIndex);
				else
					RemoveAttachedUnknownDevice(deviceIndex);
			}
		}

		/// <summary>
		/// Input button event from native DLL
		/// </summary>
		/// <remarks>
		/// The event is queued and handled on a seperate thread
		/// </remarks>
		private void GN_USB_InputButtonData(ushort deviceIndex, ushort usagePage, ushort usage, bool buttonSet)
		{
			UsageInfo usageInfo = new UsageInfo();
			usageInfo.deviceIndex = deviceIndex;
			usageInfo.usagePage = usagePage;
			usageInfo.usage = usage;
			usageInfo.buttonSet = buttonSet;

			lock (m_InputUsages)
				m_InputUsages.Add(usageInfo);

			// One queued invocation per button event. Each invocation takes the oldest queued
			// entry, so events are handled in arrival order even if pool threads start out of
			// order.
			inputButtonDataDel.BeginInvoke(null, null);
		}

		/// <summary>
		/// Handle oldest queued input button event
		/// </summary>
		private void InputButtonData()
		{
			// This lock lets only one button event be handled at a time, so parameter updates and
			// notifications for one device do not interleave.
			lock (m_InputButtonDataLock)
			{
				ushort deviceIndex, usagePage, usage;
				bool buttonSet;

				// Fetch oldest event
				lock (m_InputUsages)
				{
					if (m_InputUsages.Count > 0)
					{
						deviceIndex = m_InputUsages[0].deviceIndex;
						usagePage = m_InputUsages[0].usagePage;
						usage = m_InputUsages[0].usage;
						buttonSet = m_InputUsages[0].buttonSet;
						m_InputUsages.RemoveAt(0);
					}
					else
						return;
				}

				if (DeviceIsAttached(deviceIndex))
				{
					AttachedDevice attachedDevice = GetAttachedDevice(deviceIndex);
					if (attachedDevice.device != null)
					{
						EventParameterChangedEventArgs eventArgs = new EventParameterChangedEventArgs();
						eventArgs.parameterId = attachedDevice.device.GetParameterIdFromUsage(usagePage, usage);
						// Usages that map to id 0 or to a parameter the device does not support
						// are dropped, but they have already been removed from the queue.
						if ((eventArgs.parameterId != 0) && attachedDevice.device.IsParameterSupportedInternal(eventArgs.parameterId))
						{
							// attachedDevice is a struct copy, but parameterValues refers to the
							// same List instance, so the stored value is still updated for the
							// attached device.
							SetParameterValue(ref attachedDevice.parameterValues, eventArgs.parameterId, buttonSet);

							DeviceParameter deviceParameter = attachedDevice.device.GetDeviceParInfo(eventArgs.parameterId);
							eventArgs.device = attachedDevice.device;
							// A HID command's absolute flag wins. Without one, the device-level
							// setting is used.
							eventArgs.isAbsolute = (deviceParameter.hidCommand == null) ? deviceParameter.deviceAbsolute : deviceParameter.hidCommand.absolute;
							eventArgs.newValue = buttonSet;
							eventArgs.parameterName = GetParameterNameFromId(eventArgs.parameterId);
							attachedDevice.device.SendParameterChangedEvent(eventArgs);
						}
					}
				}
			}
		}

		/// <summary>
		/// Input value event from native DLL (not used)
		/// </summary>
		private void GN_USB_InputValueData(ushort deviceIndex, ushort usagePage, ushort usage, ushort valueBytes, uint value)
		{
		}

		/// <summary>
		/// Input value array event from native DLL (not used)
		/// </summary>
		private void GN_USB_InputValueArrData(ushort deviceIndex, ushort usagePage, ushort usage, ushort valueBytes, byte[] valueData)
		{
		}

		/// <summary>
		/// DRANOZA protocol packet received from native DLL
		/// </summary>
		private void GN_USB_ProtocolInputData(ushort deviceIndex, byte[] protocolPacket)
		{
			lock (m_ProtocolInputDataLock)
			{
				// Bytes 3 to 5 are read below, so a packet needs at least 6 bytes. Shorter packets
				// and packets for unattached indices are dropped silently.
				if ((protocolPacket.Count() > 5) && DeviceIsAttached(deviceIndex))
				{
					AttachedDevice attachedDevice = GetAttachedDevice(deviceIndex);

					// Only handle plain events
					if ((attachedDevice.device != null) && ((protocolPacket[3] & 0xC0) == 0))
					{
						GN_USB_RetCode rc = GN_USB_RetCode.GN_USB_SUCCESS;
						if (!GNProtocolInterface.CheckNackReturned(protocolPacket, ref rc))
						{
							GnpCommand gnpCommand;
							// A parameter id of 0 means the command maps to no configured
							// parameter, and the packet is ignored.
							int parameterId = attachedDevice.device.GetParameterIdFromCommand(true, (CmdAttribute)(protocolPacket[3] & 0xC0), protocolPacket[4], protocolPacket[5], out gnpCommand);
							if (parameterId != 0)
							{
								String parameterName = GetParameterNameFromId(parameterId);
								EventParameterChangedEventArgs eventArgs = new EventParameterChangedEventArgs();
								Byte headsetAddress;

								switch (parameterName)
								{
									case "ATTACH_EVENT":
										attachedDevice.device.ClearConnectedHeadsetEventTimer();
										headsetAddress = (Byte)GNProtocolInterface.ExtractInCommandPacket(protocolPacket, gnpCommand);

										// The headset address (4) returning means the headset is
										// back in range, so TEL_OUT_OF_RANGE is cleared.
										if (headsetAddress == defaultHeadsetAddress)
										{
											// Headset back in range
											if (attachedDevice.device.IsParameterSupportedInternal("TEL_OUT_OF_RANGE"))
											{
												SetParameterValue(ref attachedDevice.parameterValues, GetParameterIdFromName("TEL_OUT_OF_RANGE"), false);
												eventArgs.device = attachedDevice.device;
												eventArgs.parameterName = "TEL_OUT_OF_RANGE";
												eventArgs.parameterId = GetParameterIdFromName(eventArgs.parameterName);
												eventArgs.isAbsolute = true;
												eventArgs.newValue = false;
												attachedDevice.device.SendParameterChangedEvent(eventArgs);
											}
										}
										else if ((headsetAddress == defaultCradleAddress) && attachedDevice.device.IsParameterSupportedInternal("HEADSET_DOCKED_EVENT"))
										{
											// Headset docked in cradle
											eventArgs.device = attachedDevice.device;
											eventArgs.parameterName = "HEADSET_DOCKED_EVENT";
											eventArgs.parameterId = GetParameterIdFromName(eventArgs.parameterName);
											eventArgs.isAbsolute = false;
											eventArgs.newValue = null;
											attachedDevice.device.SendParameterChangedEvent(eventArgs);
										}

										// Scan headset on a seperate thread, unless its address is ignored
										if ((attachedDevice.device.IgnoreChildAddresses == null) || !attachedDevice.device.IgnoreChildAddresses.Contains(headsetAddress))
											headsetAttachedDel.BeginInvoke(attachedDevice, headsetAddress, null, null);
										break;

									case "DETACH_EVENT":
										headsetAddress = (Byte)GNProtocolInterface.ExtractInCommandPacket(protocolPacket, gnpCommand);

										if ((headsetAddress == defaultCradleAddress) && attachedDevice.device.IsParameterSupportedInternal("HEADSET_UNDOCKED_EVENT"))
										{
											// Headset undocked from cradle
											eventArgs.device = attachedDevice.device;
											eventArgs.parameterName = "HEADSET_UNDOCKED_EVENT";
											eventArgs.parameterId = GetParameterIdFromName(eventArgs.parameterName);
											eventArgs.isAbsolute = false;
											eventArgs.newValue = null;
											attachedDevice.device.SendParameterChangedEvent(eventArgs);
										}

										// Remove headset, unless its address is ignored
										if ((attachedDevice.device.IgnoreChildAddresses == null) || !attachedDevice.device.IgnoreChildAddresses.Contains(headsetAddress))
											HeadsetDetached(attachedDevice, headsetAddress);
										break;

									case "CONNECTED_HEADSET_NAME":
										// A connected headset is in range
										if (attachedDevice.device.IsParameterSupportedInternal("TEL_OUT_OF_RANGE"))
										{
											SetParameterValue(ref attachedDevice.parameterValues, GetParameterIdFromName("TEL_OUT_OF_RANGE"), false);
											eventArgs.device = attachedDevice.device;
											eventArgs.parameterName = "TEL_OUT_OF_RANGE";
											eventArgs.parameterId = GetParameterIdFromName(eventArgs.parameterName);
											eventArgs.isAbsolute = true;
											eventArgs.newValue = false;
											attachedDevice.device.SendParameterChangedEvent(eventArgs);
										}
										break;

									case "BATTERY_STATE_CHANGED":
										// Battery state: flags (bit 0 charging, bit 1 low) followed by level in percent
										Byte[] batteryState = (Byte[])GNProtocolInterface.ExtractInCommandPacket(protocolPacket, gnpCommand);
										// At least two bytes are needed: byte 0 holds the flags
										// and byte 1 the level. Example: {0x03, 40} gives
										// charging, low, 40 %.
										if ((batteryState == null) || (batteryState.Length <= 1))
											break;

										if (attachedDevice.device.IsParameterSupportedInternal("BATTERY_CHARGING"))
											SetParameterValue(ref attachedDevice.parameterValues, GetParameterIdFromName("BATTERY_CHARGING"), (batteryState[0] & 0x01) != 0);
										if (attachedDevice.device.IsParameterSupportedInternal("BATTERY_LOW"))
											SetParameterValue(ref attachedDevice.parameterValues, GetParameterIdFromName("BATTERY_LOW"), (batteryState[0] & 0x02) != 0);
										if (attachedDevice.device.IsParameterSupportedInternal("BATTERY_LEVEL_PCT"))
											SetParameterValue(ref attachedDevice.parameterValues, GetParameterIdFromName("BATTERY_LEVEL_PCT"), (int)batteryState[1]);

										eventArgs.device = attachedDevice.device;
										eventArgs.parameterName = parameterName;
										eventArgs.parameterId = parameterId;
										eventArgs.isAbsolute = false;
										// Relative notification. true only marks that the battery
										// values changed, and listeners read the stored parameters
										// for the values themselves.
										eventArgs.newValue = true;
										attachedDevice.device.SendParameterChangedEvent(eventArgs);
										break;

									default:
										// Any other parameter: store and notify new value
										Object value = GNProtocolInterface.ExtractInCommandPacket(protocolPacket, gnpCommand);
										SetParameterValue(ref attachedDevice.parameterValues, parameterId, value);
										eventArgs.device = attachedDevice.device;
										eventArgs.parameterName = parameterName;
										eventArgs.parameterId = parameterId;
										eventArgs.isAbsolute = true;
										eventArgs.newValue = value;
										attachedDevice.device.SendParameterChangedEvent(eventArgs);
										break;
								}
							}
						}
					}
				}
			}
		}
		#endregion

		// Handling of system suspend/resume
		private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
		{
			if (e.Mode == Microsoft.Win32.PowerModes.Resume)
			{
				try
				{
					// We need to fire this on a seperate thread
					// Otherwise this windows event would be grabbed by us, and the resume would already have been executed by us
					suspendResumedDel.BeginInvoke(null, null);
				}
				catch
				{
					// We may loose some suspend/resume events (too busy) - but we don't care
				}
			}
		}

		// After resume from PC power save mode, the headset state parameters might have been reset (by firmware intelligence)
		// We therefore need to restore (parts of) the headset state after resume
		private void OnResumeFromSuspendMode()
		{
			// First give any Headsets a little time to start ...
			Thread.Sleep(3000);

			lock (m_AttachedDevices)
			{
				// Now initialize all devices, as we initialize device parameters before any DRANOZA command
				// Notes:
				// 1) The parameter initializations performed here are a subset of the overall initializations in InitDevice()
				// 2) It sufficies to exclude initialization of persisted parameters - as we initialize all device parameters here
				// 3) We in any case attempt to initialize parameters only when supported - see IsParameterSupportedInternal() function
				// 4) We ignore any errors occuring during initialization - we cannot tell failure from "unknown"
				//    The result is that we may be unable to perform any initialization after resume (disconnected, detached, system busy)
				//    but this situation is beyond our control
				// 5) We cannot properly handle attach status either, where we neglect the following states:
				//    ADDRESS_IN_USE (another master has ownership rights), HEADSET_ESTABLISHING (we/other tries to establish a link), CHECKING_CABLE (cable is being evaluated)
				foreach (AttachedDevice attachedDevice in m_AttachedDevices)
				{
					if (attachedDevice.device.IsParameterSupportedInternal("ATTACH_EVENT"))
						try
						{
							// Asking for ATTACH_EVENT makes the device report its attach state
							// again, which refreshes headset and range state through the protocol
							// handler.
							attachedDevice.device.SendCommand("ATTACH_EVENT");
						}
						catch
						{
						}

					// Values are restored from the stored list, not from the configuration
					// defaults. A cast that does not fit the stored value throws and skips only
					// that parameter.
					if (m_initializeDeviceParameters)
						foreach (DeviceParameter deviceParameter in attachedDevice.device.DeviceParameters)
							if (deviceParameter.parameterAttributes.isInitializedByPc)
								try
								{
									switch (deviceParameter.deviceDatatype)
									{
										case DeviceDataType.Boolean: attachedDevice.device.SetParameter(deviceParameter.id, (Boolean)GetParameterValue(attachedDevice.parameterValues, deviceParameter.id)); break;
										case DeviceDataType.Byte:
										case DeviceDataType.Int16:
										case DeviceDataType.Int32: attachedDevice.device.SetParameter(deviceParameter.id, (int)GetParameterValue(attachedDevice.parameterValues, deviceParameter.id)); break;
										case DeviceDataType.String: attachedDevice.device.SetParameter(deviceParameter.id, (String)GetParameterValue(attachedDevice.parameterValues, deviceParameter.id)); break;
										default: break;
									}
								}
								catch
								{
								}
				}
			}
		}

		#region Initialize any device
		/// <summary>
		/// Initialize any device
		/// </summary>
		/// <param name="deviceInfo">Device info</param>
		/// <param name="device">Device to initialize</param>
		/// <param name="parameterValues">List to store initial values for device parameters</param>
		/// <remarks>
		/// Depending on setup of DeviceManager, initial values are either taken from current device settings (if any) or from XML configuration file defaults.
		/// </remarks>
		private void InitDevice(DeviceInfo deviceInfo, Device device, ref List<ParameterValue> parameterValues)
		{
			// Locking the device keeps other users of the same Device object from running while it
			// is being initialized.
			lock (device)
			{
				Object value = null;
				bool deviceToSettingsXMLCalled = false;

				// Use special Call State flags support (from firmware PROJ J) for Hook Switch init (at least for Predator series)
				// In case, this function fail, do not apply a Call State flags method
				int callStateFlags = 0;
				// CALL_STATE_FLAGS bits used below: 0 connected, 1 line requested, 2 headset on, 3
				// mic mute, 4 speaker on, 5 pseudo hook switch. Example: 0x03 sets TEL_ON_LINE and
				// TEL_HOOK_SWITCH.
				bool doCallStateFlagsInit = device.IsParameterSupported("CALL_STATE_FLAGS");
				if (doCallStateFlagsInit)
					try
					{
						callStateFlags = device.GetIntegerParameter("CALL_STATE_FLAGS");
					}
					catch
					{
						doCallStateFlagsInit = false;
					}

				foreach (DeviceParameter deviceParameter in device.DeviceParameters)
				{
					// Put device settings (parameter value) into local parameter list and potentially also to COM/PCI parameter ...
					if (deviceParameter.parameterAttributes.isPersistedByPc)
					{
						// Initial value determined by:
						// 1) Any existing persisted value, else
						// 2) Default value in XML if persisting device, else
						// 3) Default value in SettingsXMLTemplate

						if (m_Settings != null)
						{
							// We need to add device settings when no existing XML file is available (i.e. without [DeviceSpecificSettings] tag) ...
							if (!deviceToSettingsXMLCalled && !(m_Settings.DeviceInSettingsXML(deviceInfo.productId)))
							{
								try
								{
									m_Settings.DeviceToSettingsXML(deviceInfo.productId, device.DeviceParameters);
								}
								catch (DeviceSettingsFileException)
								{
									// If not available (read-only file), don't take it personal, just don't ignore it either ...
								}
								deviceToSettingsXMLCalled = true;
							}

							// Determine initial parameter value
							value = m_Settings.GetSettingsValue(deviceInfo.productId, deviceParameter.id, deviceParameter.deviceDatatype, deviceParameter.defaultValue);
						}
						else
							value = deviceParameter.defaultValue;

						// and store
						SetParameterValue(ref parameterValues, deviceParameter.id, value);
					}
					else
						value = deviceParameter.defaultValue;

					// Also set any PC initialized parameter as needed (eg. required at startup by firmware, USB_RESPONSE_DELAY or simply clean firmware twisted by EEPROM settings
					if (m_initializeDeviceParameters && deviceParameter.parameterAttributes.isInitializedByPc)
						try
						{
							// A null or mismatched value makes the cast throw. This is caught, and
							// only this parameter stays uninitialized.
							switch (deviceParameter.deviceDatatype)
							{
								case DeviceDataType.Boolean: device.SetParameter(deviceParameter.id, (Boolean)value); break;
								case DeviceDataType.Byte:
								case DeviceDataType.Int16:
								case DeviceDataType.Int32: device.SetParameter(deviceParameter.id, (int)value); break;
								case DeviceDataType.String: device.SetParameter(deviceParameter.id, (String)value); break;
								default: break;
							}
						}
						catch
						{
						}

					// Initialize Call State flags untouchable - as supported
					if (doCallStateFlagsInit)
						switch (deviceParameter.name)
						{
							case "TEL_HOOK_SWITCH":
								// Emulate any hook switch ON
								if ((callStateFlags & (1 << 1/* LINE REQUESTED */)) != 0)
								{
									device.SetHidButtonInputInternalStateToOn(deviceParameter.id);
									SetParameterValue(ref parameterValues, deviceParameter.id, true);
								}
								break;
							case "TEL_SPEAKER_PHONE":
								// Emulate any speakerphone ON
								if ((callStateFlags & (1 << 4/* SPEAKER ON */)) != 0)
								{
									device.SetHidButtonInputInternalStateToOn(deviceParameter.id);
									SetParameterValue(ref parameterValues, deviceParameter.id, true);
								}
								break;
							case "TEL_ON_LINE":
								// Emulate any on line / connected ON
								if ((callStateFlags & (1 << 0/* CONNECTED */)) != 0)
								{
									device.SetHidButtonInputInternalStateToOn(deviceParameter.id);
									SetParameterValue(ref parameterValues, deviceParameter.id, true);
								}
								break;
							case "TEL_LINE_BUSY":
								// Emulate any headset/headphone is busy ON
								//   [Notice: HEADSET_BUSY_FLAG is fived ON, when eg. HOOK_SWITCH is ON, SPEAKER_PHONE is ON or HOST_HOOK_REQUEST is ON
								if ((callStateFlags & (1 << 2/* HEADSET ON */)) != 0)
								{
									device.SetHidButtonInputInternalStateToOn(deviceParameter.id);
									SetParameterValue(ref parameterValues, deviceParameter.id, true);
								}
								break;
							case "TEL_PHONE_MUTE":
								// Emulate any MUTE ON (for outgoing speech)
								// Tricky ...: Use MICROPHONE_MUTE event to detect a change in DEFAULT_PHONE_MUTE_STATUS
								//             Use HANDSET_MUTE event to detect a change in local push button state
								//  Keep track of state on both events to avoid emulation conflicts
								if ((callStateFlags & (1 << 3/* MUTE_MIC ON */)) != 0)
								{
									device.SetHidButtonInputInternalStateToOn(deviceParameter.id);
									SetParameterValue(ref parameterValues, deviceParameter.id, true);
								}
								break;
							case "TEL_PSEUDO_HOOK_SWITCH":
								// Emulate any pseudo hook switch ON
								if ((callStateFlags & (1 << 5/* PSEUDO_HOOK_SWITCH_ON */)) != 0)
								{
									device.SetHidButtonInputInternalStateToOn(deviceParameter.id);
									SetParameterValue(ref parameterValues, deviceParameter.id, true);
								}
								break;
							default:
								break;
						}
				}// foreach (DeviceParameter deviceParameter in device.DeviceParameters)
			} // lock
		}
		#endregion

		/// <summary>
		/// Accept attached device
		/// </summary>
		/// <remarks>
		/// Notify user about new attached device
		/// </remarks>
		private void AcceptAttachedDevice(DeviceInfo deviceInfo, DeviceAttributes deviceAttributes)
		{
			// Every attached device starts as a default struct and is filled in fully before it is
			// added to the list.
			AttachedDevice attachedDevice = new AttachedDevice();

			// Prepare for communication with target device
			// Any device is by default assigned an initial address of 1
			// Notice: For COM devices, the address may only be altered when all refering timers have been re-initilized
			byte multiplexedProtocolBaseAddress = defaultDongleAddress;
			int deviceAddressParVal = GetDeviceParameterDefaultValueInt(deviceInfo.productId, deviceInfo.productTypeId, deviceInfo.firmwareVersion, deviceAddressParameterId);
			byte deviceAddressDef;
			// Same rule as in ConvertDeviceInfo: a nonzero default that fits a byte replaces the
			// base address of 1. Example: a default of 10 gives base address 10, and 300 keeps 1.
			if ((deviceAddressParVal != 0) && (Byte.TryParse(deviceAddressParVal.ToString(), out deviceAddressDef)))
				multiplexedProtocolBaseAddress = deviceAddressDef;
			// Random.Next excludes the upper bound, so the first packet id is 1 to 0xF9, never 0.
			GNProtocolInterface protoIntf = new GNProtocolInterface(deviceInfo.deviceIndex, deviceInfo.deviceHandle, m_DeviceInterface, multiplexedProtocolBaseAddress, (Byte)m_RandomPacketId.Next(1, 0xFA));

			// Setup initial parameter values
			attachedDevice.parameterValues = new List<ParameterValue>();

			// Promote to a device
			attachedDevice.device = new Device(deviceInfo, m_Settings, deviceAttributes, protoIntf, ref attachedDevice.parameterValues, multiplexedProtocolBaseAddress);

			// Initialize device parameters
			InitDevice(deviceInfo, attachedDevice.device, ref attachedDevice.parameterValues);

			// Notify functions now available
			attachedDevice.device.StartUp();

			// Place on list of known devices
			lock (m_AttachedDevices)
				// Store device to attached list
				m_AttachedDevices.Add(attachedDevice);

			// Notify user application ...
			if (m_DeviceAttachedEventHandler != null)
				lock (m_DeviceAttachedEventHandler)
					m_DeviceAttachedEventHandler(attachedDevice.device);
		}

		/// <summary>
		/// Headset attached
		/// </summary>
		/// <remarks>
		/// Initiate scan and notify user about new attached headset
		/// </remarks>
		private void HeadsetAttached(AttachedDevice attachedDevice, Byte headsetAddress)
		{
			// Repeated ATTACH events for an address that already has a headset are ignored.
			if (!HeadsetIsAttached(attachedDevice, headsetAddress))
				try
				{
					// Get firmware version of headset
					String firmwareVersion = attachedDevice.device.GetStringParameter(GetParameterIdFromName("FIRMWARE_VERSION"), headsetAddress);

					// Get headset device type
					Byte[] deviceType = attachedDevice.device.GetBinaryParameter(GetParameterIdFromName("DEVICE_TYPE"), null, headsetAddress);

					// Convert (2 Bytes) binary device type to produce a string on the same format as string parameter 'DEVICE_TYPE'
					String productTypeId = String.Format("{0:X2}{1:X2}", deviceType[0], deviceType[1]).ToUpper();

					// Find headset attributes
					if (HeadsetIsKnown(productTypeId, firmwareVersion))
					{
						// Headset is known !
						DeviceAttributes attributes = GetHeadsetAttributes(productTypeId, firmwareVersion);

						DeviceInfo deviceInfo;
						// A headset has no USB identity of its own. It inherits index, handle and
						// sub id from its parent, and it never carries a serial number.
						deviceInfo.vendorId      = (ushort)0xB0E;
						deviceInfo.productId     = attributes.productId;
						deviceInfo.productTypeId = productTypeId;
						deviceInfo.firmwareVersion = firmwareVersion;
						deviceInfo.deviceName    = attachedDevice.device.GetStringParameter(GetParameterIdFromName("DEVICE_NAME"), headsetAddress);
						deviceInfo.deviceIndex   = attachedDevice.device.DeviceIndex;
						deviceInfo.deviceHandle  = attachedDevice.device.DeviceHandle;
						deviceInfo.productSubId  = attachedDevice.device.ProductSubId;
						deviceInfo.serialNumber  = null;

						// Setup headset for communication
						AttachedHeadset attachedHeadset = new AttachedHeadset();
						attachedHeadset.parameterValues = new List<ParameterValue>();
						attachedHeadset.address = headsetAddress;

						// Each headset gets its own protocol interface, addressed by its headset
						// address on the parent's device index and handle.
						GNProtocolInterface protoIntf = new GNProtocolInterface(deviceInfo.deviceIndex, deviceInfo.deviceHandle, m_DeviceInterface, headsetAddress, (Byte)m_RandomPacketId.Next(1, 0xFA));
						attachedHeadset.headset = new Device(deviceInfo, m_Settings, attributes, protoIntf, ref attachedHeadset.parameterValues, headsetAddress);

						// Initialize headset parameters
						InitDevice(deviceInfo, attachedHeadset.headset, ref attachedHeadset.parameterValues);

						// Notify that headset is attached to dongle
						lock (attachedDevice.device.m_AttachedHeadsets)
							attachedDevice.device.m_AttachedHeadsets.Add(attachedHeadset);

						// Now active, so notify others
						attachedDevice.device.SendHeadsetAttachedEvent(attachedHeadset.headset);
					}
				}
				catch(Exception e)
				{
					// Just ignore addtional DRANOZA Protocol communication problems (for the moment)
					System.Diagnostics.Trace.WriteLine("DeviceManager.HeadsetAttached exception: " + e.Message);
				}
		}

		/// <summary>
		/// Headset detached
		/// </summary>
		private void HeadsetDetached(AttachedDevice attachedDevice, Byte headsetAddress)
		{
			if (HeadsetIsAttached(attachedDevice, headsetAddress))
			{
				AttachedHeadset attachedHeadset = GetAttachedHeadset(attachedDevice, headsetAddress);

				// Before removing the headset, notify that headset is ABOUT to detach
				attachedDevice.device.SendHeadsetDetachedEvent(attachedHeadset.headset);

				// Notify application about headset device removed
				attachedHeadset.headset.Close();

				// Locate and remove detached device
				RemoveAttachedHeadset(attachedDevice, headsetAddress);
			}
		}

		#region Converting USB device info produced by Native DLL
		/// <summary>
		/// Get firmware version of any connected device
		/// </summary>
		/// <param name="deviceAddress">Device address</param>
		/// <param name="deviceIndex">Device index</param>
		/// <param name="versionNumber">USB device version number</param>
		/// <param name="rc">Error code</param>
		/// <returns>Revision code as string</returns>
		private String GetFirmwareVersion(byte deviceAddress, ushort deviceIndex, ushort versionNumber, out GN_USB_RetCode rc)
		{
			rc = GN_USB_RetCode.GN_USB_SUCCESS;
			Boolean gnProtocolSupported;

			if (m_DeviceInterface.GN_USB_IsGnProtocolSupported(deviceIndex, out gnProtocolSupported) == GN_USB_RetCode.GN_USB_SUCCESS)
			{
				if (gnProtocolSupported == true)
					return GNProtocolInterface.GetFirmwareVersion(deviceAddress, deviceIndex, m_DeviceInterface, (Byte)m_RandomPacketId.Next(1, 0xFA), out rc);
			}

			// Fallback when the device does not speak the protocol: the BCD-style USB version,
			// high byte then low byte, in hex without padding. Example: 0x0152 gives "1.52",
			// 0x0105 gives "1.5".
			return String.Format("{0:X}.{1:X}", (versionNumber >> 8) & 0xFF, versionNumber & 0xFF);
		}

		/// <summary>
		/// Get product type id of any connected device
		/// </summary>
		/// <param name="deviceAddress">Device address</param>
		/// <param name="deviceIndex">Device index</param>
		/// <param name="rc">Error code</param>
		/// <returns>Product type id as string</returns>
		private String GetProductTypeId(byte deviceAddress, ushort deviceIndex, out GN_USB_RetCode rc)
		{
			rc = GN_USB_RetCode.GN_USB_SUCCESS;
			Boolean gnProtocolSupported;

			if(m_DeviceInterface.GN_USB_IsGnProtocolSupported(deviceIndex, out gnProtocolSupported) == GN_USB_RetCode.GN_USB_SUCCESS)
			{
				if (gnProtocolSupported == true)
					return GNProtocolInterface.GetProductTypeId(deviceAddress, deviceIndex, m_DeviceInterface, (Byte)m_RandomPacketId.Next(1, 0xFA), out rc);
			}

			return "";
		}

		/// <summary>
		/// Get product id of any connected device
		/// </summary>
		/// <param name="deviceAddress">Device address</param>
		/// <param name="deviceIndex">Device index</param>
		/// <param name="rc">Error code</param>
		/// <returns>Full real Product Identity, not the emulated for HID compliance </returns>
		private String GetRealProductId(byte deviceAddress, ushort deviceIndex, out GN_USB_RetCode rc)
		{
			rc = GN_USB_RetCode.GN_USB_SUCCESS;
			Boolean gnProtocolSupported;

			if (m_DeviceInterface.GN_USB_IsGnProtocolSupported(deviceIndex, out gnProtocolSupported) == GN_USB_RetCode.GN_USB_SUCCESS)
			{
				if (gnProtocolSupported == true)
					return GNProtocolInterface.GetRealProductId(deviceAddress, deviceIndex, m_DeviceInterface, (Byte)m_RandomPacketId.Next(1, 0xFA), out rc);
			}

			return "";
		}

		/// <summary>
		/// Convert USB device info produced by Native DLL to our internal data type
		/// </summary>
		private DeviceInfo ConvertDeviceInfo(GN_USB_DeviceInfo usbDeviceInfo)
		{
			DeviceInfo deviceInfo = new DeviceInfo();
			byte deviceAddress = defaultDongleAddress;	// By default, the initial device address after attach is 1 (dongle)

			// Required for low level functions with usbDeviceInfo.DeviceID as parameter
			deviceInfo.deviceName	 = usbDeviceInfo.DeviceName;
			// Preliminary version from the USB descriptor, for example 0x0210 gives "2.10". The
			// protocol query below may replace it.
			deviceInfo.firmwareVersion = String.Format("{0:X}.{1:X}", (usbDeviceInfo.VersionNumber >> 8) & 0xFF, usbDeviceInfo.VersionNumber & 0xFF);
			deviceInfo.productTypeId = "";
			deviceInfo.deviceIndex	 = usbDeviceInfo.DeviceID;
			// The handle is always index + 1, so a real device never has handle 0.
			// RemoveAttachedUnknownDevice relies on 0 meaning "not found".
			deviceInfo.deviceHandle	 = (ushort)(usbDeviceInfo.DeviceID + 1);

			// Required by device interface, but strips device function
			deviceInfo.vendorId		 = usbDeviceInfo.VendorID;
			// The USB product id is padded to four hex digits, for example 0x1A gives
			// "DRANOZA001A". Configuration entries must use the same form to match.
			deviceInfo.productId	 = String.Format("DRANOZA{0:X4}", usbDeviceInfo.ProductID);
			deviceInfo.productSubId  = String.Format("0x{0:X}", usbDeviceInfo.MainUsagePage);

			// HSEN49303 [INT][CHECK] DeviceManagerLib shall allow for a device serial number. Unique or not.
			deviceInfo.serialNumber  = usbDeviceInfo.SerialNumber;

			// Determine device address (depending on multiplexed protocol support)
			int deviceAddressParVal = GetDeviceParameterDefaultValueInt(deviceInfo.productId, deviceInfo.productTypeId, deviceInfo.firmwareVersion, deviceAddressParameterId);
			// The int default only becomes an address if it fits a byte (0 to 255). Larger or
			// negative values fall back to address 1, and 0 also leaves address 1. Note that a
			// failed TryParse sets deviceAddress to 0 before the reset.
			if ((deviceAddressParVal != 0) && (!Byte.TryParse(deviceAddressParVal.ToString(), out deviceAddress)))
			{
				deviceAddress = defaultDongleAddress;
			}

			// Normally, we accept an error on ProductTypeId as new firmware may not accept GNP yet, so we requery for alternative id's
			int attempts = 0;
			bool retryRead;
			do
			{
				retryRead = false;
				GN_USB_RetCode rc;

				// Try ProductTypeId reading first
				deviceInfo.productTypeId = GetProductTypeId(deviceAddress, usbDeviceInfo.DeviceID, out rc);
				// On the retry, productTypeId is queried again first, so a retry caused by the
				// firmware version query repeats both queries.
				if (rc == GN_USB_RetCode.GN_USB_ERR_NOT_SUPPORTED)
				{
					attempts++;
					retryRead = true;
				}
				else
				{
					// Then FirmwareVersion reading
					deviceInfo.firmwareVersion = GetFirmwareVersion(deviceAddress, usbDeviceInfo.DeviceID, usbDeviceInfo.VersionNumber, out rc);
					if (rc == GN_USB_RetCode.GN_USB_ERR_NOT_SUPPORTED)
					{
						attempts++;
						retryRead = true;
					}
					else
					{
						// And finally RealProductId reading
						String id = GetRealProductId(deviceAddress, usbDeviceInfo.DeviceID, out rc);
						// An empty id means the protocol is not supported or returned nothing. The
						// USB-based productId from above is then kept.
						if (id != "")
						{
							// Replaces the USB-based id, so configuration matching from here on
							// uses the real product id.
							deviceInfo.productId = "DRANOZA" + id;
						}
					}
				}
			} while (retryRead && attempts < 2);

			return deviceInfo;
		}

		/// <summary>
		/// Check version
		/// </summary>
		private Boolean VersionMatch(String definedVersion, String checkVersion)
		{
			// No matching version defined ? 
			if (definedVersion == "")
				return true;

			// Wildcard version ?
			if (definedVersion.Contains('*'))
			{
				// Say we accept anything, if defined as '*' only
				if (definedVersion.Length == 1)
					return true;
				else
					return checkVersion.StartsWith(definedVersion.Substring(0, definedVersion.IndexOf('*')));
			}

			// Match with major, minor ,revision, and build numbers ...
			// Or in HID terms: Match with all four 4 bit BCD code groups ? : "HF.15.02.52"
			Version v1, v2;

			// "+" means this version or higher, and "-" means strictly lower. Example: "1.5+"
			// accepts "1.5" and "2.0". Strings that System.Version cannot parse, such as a single
			// number "1" or hex digits "A.3", make the match fail instead of throwing.
			if (definedVersion.EndsWith("+"))
			{
				// Higher versions or same version ?
				try
				{
					v1 = new Version(checkVersion);
					v2 = new Version(definedVersion.Substring(0, definedVersion.IndexOf('+')));
					return (v1.CompareTo(v2) >= 0);
				}
				catch
				{
					return false;
				}
			}
			else if (definedVersion.EndsWith("-"))
			{
				// Lower versions ?
				try
				{
					v1 = new Version(checkVersion);
					v2 = new Version(definedVersion.Substring(0, definedVersion.IndexOf('-')));
					return (v1.CompareTo(v2) < 0);
				}
				catch
				{
					return false;
				}
			}
			else
				// Match specified version ?
				return checkVersion == definedVersion;
		}

		/// <summary>
		/// Check type id
		/// </summary>
		private Boolean TypeIdMatch(String definedTypeId, String checkTypeId)
		{
			// No matching type id defined ? 
			if (definedTypeId == "")
				return true;

			// Match type id ...
			// Or in HID terms: Match on word format: CC00, CD00, 8500, 8600, C000, C100, 8800 or 1F00
			return checkTypeId == definedTypeId;
		}

		/// <summary>
		/// Check type id
		/// </summary>
		private Boolean TypeIdMatch(String definedTypeId, int checkTypeId)
		{
			// No matching type id defined ? 
			if (definedTypeId == "")
				return true;

			// Accepts both "0x1F00" and "1F00". Both parse as hex to 7936, and any parse failure
			// is treated as no match.
			if (definedTypeId.StartsWith("0x"))
				definedTypeId = definedTypeId.Substring(2);

			// Match type id ...
			try
			{
				int typeId = int.Parse(definedTypeId, System.Globalization.NumberStyles.HexNumber);
				return checkTypeId == typeId;
			}
			catch
			{
			}

			return false;
		}
		#endregion

		#region External API functions
		/// <summary>
		/// Get version number of device configuration file
		/// </summary>
		/// <returns>Version number</returns>
		public System.Version GetDeviceConfigurationFileVersion()
		{
			return m_Config.FileVersion;
		}

		/// <summary>
		/// Get parameter name from its ID
		/// </summary>
		/// <param name="parameterId">Paramter ID</param>
		/// <returns>Parameter name</returns>
		public String GetParameterNameFromId(int parameterId)
		{
			try
			{
				// First throws when no id matches, and this is turned into
				// UnsupportedParameterException.
				return m_Config.parametersAttributes.First(par => par.id == parameterId).name;
			}
			catch
			{
				throw new UnsupportedParameterException(0, parameterId, "Parameter Id not found");
			}
		}

		/// <summary>
		/// Get UI friendly name from its ID
		/// </summary>
		/// <param name="parameterId">Paramter ID</param>
		/// <returns>Parameter UI friendly name</returns>
		public String GetParameterUiNameFromId(int parameterId)
		{
			try
			{
				return m_Config.parametersAttributes.First(par => par.id == parameterId).uiName;
			}
			catch
			{
				throw new UnsupportedParameterException(0, parameterId, "Parameter Id not found");
			}
		}

		/// <summary>
		/// Get parameter ID from its name
		/// </summary>
		/// <param name="name">Parameter name</param>
		/// <returns>Parameter ID</returns>
		public int GetParameterIdFromName(String name)
		{
			try
			{
				// Names are compared exactly, including case. The first match wins if names
				// repeat.
				return m_Config.parametersAttributes.First(par => par.name == name).id;
			}
			catch
			{
				throw new UnsupportedParameterNameException(0, name, String.Format("Name '{0:S}' not found", name));
			}
		}

		/// <summary>
		/// Get ParameterAttributes supported by a device known by its product ID, optional type id and firmware version
		/// </summary>
		public ParameterAttributes[] GetSupportedParameters(String productId, String definedTypeId, String firmwareVersion)
		{
			var list =
				from device in m_Config.devicesAttributes
				from deviceParameter in device.deviceParameters
				where device.productId == productId && TypeIdMatch(device.productTypeId, definedTypeId) && VersionMatch(device.firmwareVersion, firmwareVersion)
				where !deviceParameter.parameterAttributes.ishidden
				select deviceParameter.parameterAttributes;

			return list.ToArray();
		}

		/// <summary>
		/// Get default value (string) for a parameter defined for a device known by its product id, type id and firmware
		/// </summary>
		/// <returns>Default value or null if not found</returns>
		public String GetDeviceParameterDefaultValueString(String productId, String productTypeId, String firmwareVersion, int parameterId)
		{
			var list =
				from device in m_Config.devicesAttributes
				from deviceParameter in device.deviceParameters
				where device.productId == productId && TypeIdMatch(device.productTypeId, productTypeId) && VersionMatch(device.firmwareVersion, firmwareVersion)
				where (deviceParameter.id == parameterId)
				select deviceParameter;

			try
			{
				// The cast fails for defaults that are not strings, and null is then returned.
				if (list.Count() > 0)
					return (String)(list.FirstOrDefault().defaultValue);
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// Get default value (string) for a parameter defined for a device known by its product id, char type id and firmware
		/// </summary>
		/// <returns>Default value or null if not found</returns>
		public String GetDeviceParameterDefaultValueString(String productId, int productTypeId, String firmwareVersion, int parameterId)
		{
			var list =
				from device in m_Config.devicesAttributes
				from deviceParameter in device.deviceParameters
				where device.productId == productId && TypeIdMatch(device.productTypeId, productTypeId) && VersionMatch(device.firmwareVersion, firmwareVersion)
				where (deviceParameter.id == parameterId)
				select deviceParameter;

			try
			{
				if (list.Count() > 0)
					return (String)(list.FirstOrDefault().defaultValue);
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// Get default value (string) for a parameter defined for a device known by its short product id, USB Product Id and firmware
		/// </summary>
		/// <param name="productId">Product Id value (HID spec)</param>
		/// <param name="firmwareVersion">DRANOZA defined Firmware version</param>
		/// <param name="parameterId">Parameter Id value</param>
		/// <returns>Default value or null if not found</returns>
		public String GetDeviceParameterDefaultValueString(int productId, String firmwareVersion, int parameterId)
		{
			var productIdString = String.Format("DRANOZA{0:X4}", productId);

			var list =
				from device in m_Config.devicesAttributes
				from deviceParameter in device.deviceParameters
				where device.productId.Equals(productIdString) && VersionMatch(device.firmwareVersion, firmwareVersion)
				where (deviceParameter.id == parameterId)
				select deviceParameter;

			try
			{
				if (list.Count() > 0)
					return (String)(list.FirstOrDefault().defaultValue);
			}
			catch
			{
			}

			return null;
		}

		/// <summary>
		/// Get default value (int) for a parameter defined for a device known by its product id, type id and firmware
		/// </summary>
		/// <returns>Default value or 0 if not found</returns>
		public int GetDeviceParameterDefaultValueInt(String productId, String productTypeId, String firmwareVersion, int parameterId)
		{
			var list =
				from device in m_Config.devicesAttributes
				from deviceParameter in device.deviceParameters
				where device.productId == productId && TypeIdMatch(device.productTypeId, productTypeId) && VersionMatch(device.firmwareVersion, firmwareVersion)
				where (deviceParameter.id == parameterId)
				select deviceParameter;

			try
			{
				// Unboxing only works if the default is stored as a boxed int. Other types, like a
				// missing entry, give 0, and callers cannot tell these cases apart.
				if (list.Count() > 0)
					return (int)(list.FirstOrDefault().defaultValue);
			}
			catch
			{
			}

			return 0;
		}

		/// <summary>
		/// Check for USB device present
		/// </summary>
		/// <returns>True when present; else false</returns>
		/// <remarks>
		/// May be called without any error handling before/after opening of DeviceManager
		/// </remarks>
		public Boolean IsUsbDevicePresent(int vendorID, int productID)
		{
			// The casts keep only the low 16 bits, for example 0x10B0E becomes 0x0B0E.
			return m_DeviceInterface.GN_USB_IsUsbDevicePresent((ushort)vendorID, (ushort)productID);
		}

		/// <summary>
		/// Get all devices supported by configuration file
		/// </summary>
		/// <returns>List of DeviceAttributes</returns>
		public DeviceAttributes[] GetKnownDevices()
		{
			var list =
				from device in m_Config.devicesAttributes
				where device.hidden == false
				select device;

			return list.ToArray();
		}

		/// <summary>
		/// Get device handle for a device specified by product ID and firmware version
		/// </summary>
		/// <returns>Device handle or zero if device not found</returns>
		/// <remarks>
		/// Same functionality provided by Device.DeviceHandle
		/// </remarks>
		public int GetDeviceHandle(String productId, String firmwareVersion)
		{
			AttachedDevice attachedDevice = m_AttachedDevices.Find(attDev => attDev.device.ProductId == productId && attDev.device.FirmwareVersion == firmwareVersion);
			if (attachedDevice.device == null)
				throw new DeviceUnknownException(0, "Device handle not found");

			return attachedDevice.device.DeviceHandle;
		}

		/// <summary>
		/// Check if a parameter is valid
		/// </summary>
		/// <returns>True if parameter is valid (valid ID); false if not</returns>
		public Boolean ParameterIsKnown(int parameterId)
		{
			ParameterAttributes parameterAttributes = Array.Find(m_Config.parametersAttributes, parameterAtt => parameterAtt.id == parameterId);
			// Array.Find returns a default struct when nothing matches, so id 0 counts as unknown.
			return (parameterAttributes.id != 0);
		}

		/// <summary>
		/// Check if a parameter name is valid
		/// </summary>
		/// <returns>True if parameter is valid (valid name); false if not</returns>
		public Boolean ParameterIsKnown(String name)
		{
			int index = Array.FindIndex(m_Config.parametersAttributes, parameterAtt => parameterAtt.name == name);
			return (index != -1);
		}

		/// <summary>
		/// Check if a device is present in configuration file
		/// </summary>
		/// <param name="deviceInfo">Device info</param>
		private Boolean DeviceIsKnown(DeviceInfo deviceInfo)
		{
			int index = Array.FindIndex(m_Config.devicesAttributes,
					 device => (device.vendorId == deviceInfo.vendorId) &&
											 (device.productId == deviceInfo.productId) &&
											 (device.productSubId == deviceInfo.productSubId) &&
											 TypeIdMatch(device.productTypeId, deviceInfo.productTypeId) &&
											 VersionMatch(device.firmwareVersion, deviceInfo.firmwareVersion));

			return (index != -1);
		}
		#endregion Accepting or ignoring USB device attachments

		/// <summary>
		/// Check if unknown DRANOZA device is attached
		/// </summary>
		/// <param name="deviceInfo">Device info</param>
		private Boolean DefaultDeviceIsAccepted(DeviceInfo deviceInfo)
		{
			// Only check DRANOZA vendor ID
			if (deviceInfo.vendorId != 0xB0E)
				return false;

			// Any other DRANOZA undefined device must be defined by its (default) part no, GN0000, and it includes both audio and telephony devices
			int found = Array.FindIndex(m_Config.devicesAttributes,
						device => (device.productId == defaultProductId) &&
												(device.productSubId == deviceInfo.productSubId));

			return (found != -1);
		}

		/// <summary>
		/// Check if unknown device is accepted
		/// </summary>
		/// <param name="deviceInfo">Device info</param>
		/// <remarks>
		/// Intented to 1) generic devices or 2) well known devices being developed
		/// An unknown device is accepted if:
		/// 1) Undefined product ID on already known functional device (USB interface), or
		/// 2) Unknown device but a DRANOZA device (vendor ID compliant)
		/// </remarks>
		private Boolean UnknownDeviceIsAccepted(DeviceInfo deviceInfo)
		{
			lock (m_AttachedUnknownDevices)
			{
				// Different devices found ?
				var sameProductIdAndFirmwareButOtherUsage =
					from device in m_Config.devicesAttributes
					where (device.productId == deviceInfo.productId) && (device.productSubId != deviceInfo.productSubId)
					select device;

				// Different devices found ?
				if (sameProductIdAndFirmwareButOtherUsage.Count() == 0)
				{
					// No other device found ...
					// Neither known or unknown device of same product ID AND firmware ID ?
					DeviceInfo notYetDefinedDev = m_AttachedUnknownDevices.Find(devInfo => (devInfo.productId == deviceInfo.productId) && (devInfo.firmwareVersion == deviceInfo.firmwareVersion));
					// A device named "" or with an empty version is never accepted as a default
					// device.
					if ((notYetDefinedDev.productId == null)													&&			// Undefined
						 (deviceInfo.deviceName != "")															&&			// with deviceName
						 (deviceInfo.firmwareVersion != "")														&&          // and firmwareVersion
						 (DefaultDeviceIsAccepted(deviceInfo)))															// and Product ID is '0000'
						 return true;
				}

				return false;
			}
		}

		/// <summary>
		/// Get device attributes
		/// </summary>
		/// <param name="deviceInfo">Device info</param>
		private DeviceAttributes GetDeviceAttributes(DeviceInfo deviceInfo)
		{
			DeviceAttributes deviceAttributes = Array.Find(m_Config.devicesAttributes,
							device => (device.vendorId == deviceInfo.vendorId) &&
													(device.productId == deviceInfo.productId) &&
													(device.productSubId == deviceInfo.productSubId) &&
													TypeIdMatch(device.productTypeId, deviceInfo.productTypeId) &&
													VersionMatch(device.firmwareVersion, deviceInfo.firmwareVersion));

			// productId null marks the default struct that Array.Find returns when nothing
			// matches.
			if (deviceAttributes.productId == null)
				throw new DeviceAttributesException("Device attribute not found");

			// Fill in defaults
			if (deviceAttributes.overrideName == false)
				deviceAttributes.productName = deviceInfo.deviceName;

			return deviceAttributes;
		}

		/// <summary>
		/// Adjust settings in attributes from native stack device info
		/// </summary>
		/// <param name="deviceInfo">Device info</param>
		/// <param name="deviceAttributes">Device attributes</param>
		private void AdjustDeviceAttributes(DeviceInfo deviceInfo, ref DeviceAttributes deviceAttributes)
		{
			// Make "local" list of device parameters, as we might alter some of the HID descriptors
			List<DeviceParameter> convertedDeviceParameters = new List<DeviceParameter>();

			GN_USB_UsageInfo usageInfo = new GN_USB_UsageInfo();

			// Set full device name
			deviceAttributes.productName = deviceInfo.deviceName;

			// Enquiry use of every HID command as specified by config file
			usageInfo.DeviceID = deviceInfo.deviceIndex;

			foreach (DeviceParameter deviceParameter in deviceAttributes.deviceParameters)
			{
				HidCommand hidCommand = null;

				// Handle any HID command part of parameter attribute
				if (deviceParameter.hidCommand != null)
				{
					// Handle any command
					usageInfo.UsagePage = deviceParameter.hidCommand.page;
					usageInfo.Usage = deviceParameter.hidCommand.usage;
					switch (deviceParameter.hidCommand.reportType)
					{
						case ReportType.Input: usageInfo.ReportType = GN_USB_ReportType.GN_USB_INPUT_REPORT; break;
						case ReportType.Output: usageInfo.ReportType = GN_USB_ReportType.GN_USB_OUTPUT_REPORT; break;
						case ReportType.Feature: usageInfo.ReportType = GN_USB_ReportType.GN_USB_FEATURE_REPORT; break;
						default: break;
					}

					// Access device for absolute/relative
					if (m_DeviceInterface.GN_USB_GetUsageInfo(out usageInfo) == GN_USB_RetCode.GN_USB_SUCCESS)
					{
						// Setup new parameter to be added, as it offers either the same or new absolute/relative setting
						hidCommand = new HidCommand();

						hidCommand.absolute = usageInfo.IsAbsolute;
						hidCommand.page = usageInfo.UsagePage;
						hidCommand.usage = usageInfo.Usage;
						hidCommand.usageType = deviceParameter.hidCommand.usageType;
						hidCommand.reportType = deviceParameter.hidCommand.reportType;
					}
					else
					{
						// When no HID causes (eg. BackHook_Status), ignore this new parameter
						continue;
					}
				}
				else
					// Only parameters with HID commands are converted
					continue;

				// Add the converted parameter, into which we insert absolute/relative settings
				DeviceParameter newDeviceParameter = new DeviceParameter();
				newDeviceParameter.defaultValue = deviceParameter.defaultValue;
				// The absolute flag comes from what the device reports, not from the
				// configuration.
				newDeviceParameter.deviceAbsolute = usageInfo.IsAbsolute;
				newDeviceParameter.deviceAccess = deviceParameter.deviceAccess;
				newDeviceParameter.deviceDatatype = deviceParameter.deviceDatatype;
				newDeviceParameter.gnpCommands = null;
				newDeviceParameter.hidCommand = hidCommand;
				newDeviceParameter.id =  deviceParameter.id;
				newDeviceParameter.initByPc = deviceParameter.initByPc;
				newDeviceParameter.name = deviceParameter.name;
				newDeviceParameter.parameterAttributes = deviceParameter.parameterAttributes;
				newDeviceParameter.persistedByPc = deviceParameter.persistedByPc;

				convertedDeviceParameters.Add(newDeviceParameter);
			}

			// XML configuration may not contain any HID commands (in case we inserted all as GNP commands)
			// ... so when absent, original parameters are used
			if (convertedDeviceParameters.Count != 0)
			{
				deviceAttributes.deviceParameters = convertedDeviceParameters.ToArray();
			}
		}

		/// <summary>
		/// Find attached device by device index
		/// </summary>
		private bool DeviceIsAttached(ushort deviceIndex)
		{
			bool found = false;

			// Find 
			lock (m_AttachedDevices)
			{
				// Find gives a default struct with a null device when no entry matches.
				AttachedDevice attachedDevice = m_AttachedDevices.Find(attachedDev => (attachedDev.device.DeviceIndex == deviceIndex));
				found = (attachedDevice.device != null);
			}

			return found;
		}

		/// <summary>
		/// Get attached device by device index
		/// </summary>
		private AttachedDevice GetAttachedDevice(ushort deviceIndex)
		{
			AttachedDevice attachedDevice = m_AttachedDevices.Find(attachedDev => attachedDev.device.DeviceIndex == deviceIndex);

			// The caller must have checked DeviceIsAttached first. Otherwise this throws.
			if (attachedDevice.device == null)
				throw new AttachedDeviceException("Attached device not found");

			return attachedDevice;
		}

		/// <summary>
		/// Shutdown of device handlers
		/// </summary>
		public void ShutDown()
		{
			// Dispose attached devices
			if (m_AttachedDevices != null)
			{
				lock (m_AttachedDevices)
				{
					foreach (AttachedDevice attachedDevice in m_AttachedDevices)
						attachedDevice.device.ShutDown();
				}
			}
			
			// Close any remaining HID devices
			if (m_DeviceInterface != null)
			{
				// The interface is disposed after every device has shut down, and it is set to
				// null so the shutdown is not repeated here.
				m_DeviceInterface.Dispose();
				m_DeviceInterface = null;
			}

			// Remove device configuration
			m_Config = null;
		}

		/// <summary>
		/// Removing an attached device
		/// </summary>
		private void RemoveAttachedDevice(ushort deviceIndex)
		{
			AttachedDevice attachedDevice;
			lock (m_AttachedDevices)
			{
				// Find and remove attached device from list
				attachedDevice = m_AttachedDevices.Find(attachedDev => attachedDev.device.DeviceIndex == deviceIndex);
				if (attachedDevice.device == null)
					throw new AttachedDeviceException("Attached device not found");

				// First notify entities about headsets detached
				attachedDevice.device.DeviceClosing();
				lock (attachedDevice.device.m_AttachedHeadsets)
				{
					foreach (AttachedHeadset attachedHeadset in attachedDevice.device.m_AttachedHeadsets)
					{
						attachedDevice.device.SendHeadsetDetachedEvent(attachedHeadset.headset);
						attachedHeadset.headset.Close();
					}
				}

				// Notify user application about device removed
				// Call by reference ...
				if (m_DeviceDetachedEventHandler != null)
					lock (m_DeviceDetachedEventHandler)
						m_DeviceDetachedEventHandler(attachedDevice.device);

				// Now close the device
				attachedDevice.device.Close();

				// and remove
				m_AttachedDevices.Remove(attachedDevice);
			}
		}

		/// <summary>
		/// Removing an attached unknown device
		/// </summary>
		private void RemoveAttachedUnknownDevice(ushort deviceIndex)
		{
			lock (m_AttachedUnknownDevices)
			{
				// Find and remove attached device from list
				DeviceInfo devInfo = m_AttachedUnknownDevices.Find(attachedDevInfo => attachedDevInfo.deviceIndex == deviceIndex);
				// A default DeviceInfo from Find has deviceHandle 0, which no real entry has,
				// because handle = index + 1.
				if (devInfo.deviceHandle != 0)
					m_AttachedUnknownDevices.Remove(devInfo);
			}
		}

		/// <summary>
		/// Get plug-and-play, PnP ID of connected devices
		/// </summary>
		/// <returns>List of DeviceInfo</returns>
		/// <remarks>
		/// May be called without any error handling before attachment of device. If device not found at all, we simply wait for the device to connect
		/// When already attached, and called first time after DM open, we wait for first scan done
		/// </remarks>
		public DeviceInfo[] GetAttachedDevices()
		{
			if (m_DeviceInterface != null)
				if (m_DeviceInterface.GN_USB_FirstDevScanDone() == false)
				{
					// Want to determine first attached device ...
					checkFirstDevScanDoneTimer.Change(0, DEV_SCAN_DONE_CHECK_INTERVAL_MS);
					// Waits at most 10 s while the timer polls every 50 ms. If the scan is not
					// done by then, polling is stopped and the current list is returned.
					if (!checkFirstDevScanDoneEvent.WaitOne(DEV_SCAN_DONE_CHECK_TOTAL_TIME_MS, false))
						// Release timer after DEV_SCAN_DONE_CHECK_TOTAL_TIME_MS maximum (error might have occurred)
						checkFirstDevScanDoneTimer.Change(Timeout.Infinite, DEV_SCAN_DONE_CHECK_INTERVAL_MS);
				}

			// Get list of present devices
			lock (m_AttachedDevices)
			{
				var attachedDevices =
					from attachedDevice in m_AttachedDevices
					select attachedDevice.device.DeviceInfo;

				DeviceInfo[] attachedPresentDevices = attachedDevices.ToArray();

				return attachedPresentDevices;
			}
		}

		/// <summary>
		/// Get plug-and-play, PnP ID of connected and unknown devices
		/// </summary>
		/// <returns>List of DeviceInfo</returns>
		/// <remarks>
		/// May be called without any error handling before attachment of device. If device not found at all, we simply wait for the device to connect
		/// When already attached, and called first time after DM open, we wait for first scan done
		/// </remarks>
		public DeviceInfo[] GetAttachedUnknownDevices()
		{
			if (m_DeviceInterface != null)
				if (m_DeviceInterface.GN_USB_FirstDevScanDone() == false)
				{
					// Want to determine first attached device ...
					checkFirstDevScanDoneTimer.Change(0, DEV_SCAN_DONE_CHECK_INTERVAL_MS);
					if (!checkFirstDevScanDoneEvent.WaitOne(DEV_SCAN_DONE_CHECK_TOTAL_TIME_MS, false))
						// Release timer after DEV_SCAN_DONE_CHECK_TOTAL_TIME_MS maximum (error might have occurred)
						checkFirstDevScanDoneTimer.Change(Timeout.Infinite, DEV_SCAN_DONE_CHECK_INTERVAL_MS);
				}

			// Get list of present devices
			lock (m_AttachedUnknownDevices)
			{
				return m_AttachedUnknownDevices.ToArray();
			}
		}

		// Check for first device scan done
		private void CheckFirstDevScanDone(System.Object state)
		{
			if (m_DeviceInterface.GN_USB_FirstDevScanDone() == true)
			{
				// Got one ...
				checkFirstDevScanDoneTimer.Change(Timeout.Infinite, DEV_SCAN_DONE_CHECK_INTERVAL_MS);
				checkFirstDevScanDoneEvent.Set();
			}
		}

		/// <summary>
		/// Set parameter value
		/// </summary>
		private void SetParameterValue(ref List<ParameterValue> parameterValues, int parameterId, Object value)
		{
			ParameterValue parVal = parameterValues.Find(parVal1 => parVal1.parameterId == parameterId);
			// Find returns a default struct when nothing matches, so parameterId 0 means "not
			// found". Id 0 can therefore never be stored as a real parameter.
			if (parVal.parameterId == 0)
				throw new UnsupportedParameterException(0, parameterId, "Parameter Id not found");

			// ParameterValue is a struct, so Find returned a copy. The changed copy must be
			// written back at its index, or the list keeps the old value. IndexOf still finds the
			// entry because the copy is equal to it until value is changed on the next line.
			int parIndex = parameterValues.IndexOf(parVal);
			parVal.value = value;
			parameterValues[parIndex] = parVal;
		}

		/// <summary>
		/// Get parameter value
		/// </summary>
		private Object GetParameterValue(List<ParameterValue> parameterValues, int parameterId)
		{
			ParameterValue parVal = parameterValues.Find(parVal1 => parVal1.parameterId == parameterId);
			// Same rule as in SetParameterValue: parameterId 0 means the id is not in the list.
			if (parVal.parameterId == 0)
				throw new UnsupportedParameterException(0, parameterId, "Parameter Id not found");

			return parVal.value;
		}

		/// <summary>
		/// Check if a headset is known
		/// </summary>
		private Boolean HeadsetIsKnown(String productTypeId, String firmwareVersion)
		{
			DeviceAttributes attributes = Array.Find(m_Config.headsetsAttributes,
					headset => (headset.productTypeId == productTypeId) &&
											VersionMatch(headset.firmwareVersion, firmwareVersion));

			return (attributes.productTypeId != null);
		}

		/// <summary>
		/// Get headset
		/// </summary>
		private DeviceAttributes GetHeadsetAttributes(String productTypeId, String firmwareVersion)
		{
			DeviceAttributes attributes = Array.Find(m_Config.headsetsAttributes,
					headset => (headset.productTypeId == productTypeId) &&
											VersionMatch(headset.firmwareVersion, firmwareVersion));

			if (attributes.productTypeId == null)
				throw new DeviceAttributesException("Headset attribute not found");

			return attributes;
		}

		/// <summary>
		/// Check if a headset is attached
		/// </summary>
		private Boolean HeadsetIsAttached(AttachedDevice attachedDevice, Byte headsetAddress)
		{
			// A null headset in the returned struct means no headset at that address.
			AttachedHeadset attachedHeadset = attachedDevice.device.m_AttachedHeadsets.Find(attachedHS => attachedHS.address == headsetAddress);
			return (attachedHeadset.headset != null);
		}

		/// <summary>
		/// Get headset
		/// </summary>
		private AttachedHeadset GetAttachedHeadset(AttachedDevice attachedDevice, Byte headsetAddress)
		{
			AttachedHeadset attachedHeadset = attachedDevice.device.m_AttachedHeadsets.Find(attachedHS => attachedHS.address == headsetAddress);

			if (attachedHeadset.headset == null)
				throw new AttachedDeviceException("Attached headset not found");

			return attachedHeadset;
		}

		/// <summary>
		/// Remove attached headset
		/// </summary>
		private void RemoveAttachedHeadset(AttachedDevice attachedDevice, Byte headsetAddress)
		{
			AttachedHeadset attachedHeadset = attachedDevice.device.m_AttachedHeadsets.Find(attachedHS => attachedHS.address == headsetAddress);

			if (attachedHeadset.headset == null)
				throw new AttachedDeviceException("Attached headset not found");

			// The lock is held only for the removal itself.
			lock (attachedDevice.device.m_AttachedHeadsets)
			{
				// Remove attached headset
				attachedDevice.device.m_AttachedHeadsets.Remove(attachedHeadset);
			}
		}

	}// public class DeviceManager
}// namespace PelleNex
