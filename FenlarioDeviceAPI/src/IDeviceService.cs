/*
 * Declares the contract a client of the device service works through. AttachClient registers the
 * client's callbacks and returns an int handle, and every call that takes a clientHandle expects
 * that value. OpenDevice pairs the handle with a device handle, such as the one
 * DeviceAttachedEventArgs carries, and returns an IDevice whose parameters are addressed by
 * integer id. Lock is taken on that device before any parameter is set.
 */
using System;

namespace FenlarioDeviceAPI
{
	/// <summary>
	/// The device service as its clients see it, at ipc://HectorIPC/FenlarioAPI_V1.rem.
	/// </summary>
	public interface IDeviceService
	{
		/// <summary>
		/// Every later clientHandle argument is the value returned here; the four delegates are how
		/// the service calls back into the client.
		/// </summary>
		int AttachClient(Guid id, string name, Version version, bool isSoftphone, IsAliveHandler isAliveHandler, ShutdownEventHandler shutdownEventHandler, DeviceAttachedEventHandler deviceAttachedEventHandler, DeviceDetachedEventHandler deviceDetachedEventHandler);

		void DetachClient(int clientHandle);

		Version GetVersion();

		void SetSoftphoneAvailable(int clientHandle, bool available);

		Guid GetSoftphoneInFocus();

		SoftphoneInfo[] GetSdkIntegratedSoftphones();

		void OpenDeviceServiceWindow();

		IDevice OpenDevice(int clientHandle, int deviceHandle);
	}

	/// <summary>
	/// An opened device. Setting a parameter needs the device locked.
	/// </summary>
	public interface IDevice
	{
		int DeviceHandle { get; }
		int DeviceAddress { get; }
		int VendorId { get; }
		string ProductId { get; }
		string ProductName { get; }
		string FirmwareVersion { get; }
		bool IsLocked { get; }
		string UsbDevicePath { get; }

		/// <summary>
		/// Takes the client handle so the lock is held per client; SendCommand, SetParameter and
		/// SetParameters pass the same handle.
		/// </summary>
		bool Lock(int clientHandle);
		void Unlock(int clientHandle);
		bool IsParameterSupported(int parameterId);
		int GetParameterIdFromName(string name);
		string GetParameterNameFromId(int parameterId);
		ParameterAttributes[] GetSupportedParameters();
		ParameterAttributes GetParameterAttributes(int parameterId);
		void SetSoftphoneCapabilities(SoftphoneCapabilityFlags flags);
		void SendCommand(int clientHandle, int parameterId);
		void SetParameter(int clientHandle, int parameterId, bool value);
		void SetParameter(int clientHandle, int parameterId, int value);
		void SetParameter(int clientHandle, int parameterId, string value);
		/// <summary>
		/// progressEvent receives a percentage as the byte array is transferred.
		/// </summary>
		void SetParameter(int clientHandle, int parameterId, byte[] data, ProgressEventHandler progressEvent);
		void SetParameters(int clientHandle, int[] parameterIds, object[] values);
		bool GetBooleanParameter(int parameterId);
		int GetIntegerParameter(int parameterId);
		string GetStringParameter(int parameterId);
		byte[] GetBinaryParameter(int parameterId, ProgressEventHandler progressEvent);
		byte[] GetThumbnailImageData();
		object GetParameterDefaultValue(int parameterId);
		void GetIntegerParameterRange(int parameterId, out int minValue, out int maxValue);
		int GetStringParameterMaxLength(int parameterId);
		int GetBinaryMaxSize(int parameterId);
		/// <summary>
		/// Listeners are set and cleared per client handle, so clearing needs no delegate.
		/// </summary>
		void SetParameterEventListener(int clientHandle, ParameterEventHandler parameterEventHandler);
		void ClearParameterEventListener(int clientHandle);
		void SetDeviceAttachedDetachedEventListeners(int clientHandle, DeviceAttachedEventHandler deviceAttachedEventHandler, DeviceDetachedEventHandler deviceDetachedEventHandler);
		void ClearDeviceAttachedDetachedEventListeners(int clientHandle);
		void Close(int clientHandle);
		IDevice OpenChildDevice(int deviceHandle);
	}
}
