using System;

namespace FenlarioDeviceAPI
{
	/// <summary>Tells a client that the service goes away.</summary>
	public delegate void ShutdownEventHandler(bool serverIsShuttingDown);

	/// <summary>Asks a client whether it is still running.</summary>
	public delegate bool IsAliveHandler();

	public delegate void DeviceAttachedEventHandler(DeviceAttachedEventArgs args);

	public delegate void DeviceDetachedEventHandler(int deviceHandle);

	public delegate void ParameterEventHandler(ParameterEventArgs args);

	/// <summary>Reports how far a binary transfer has come.</summary>
	public delegate void ProgressEventHandler(int percentDone);

	[Serializable]
	public class DeviceAttachedEventArgs
	{
		public int deviceHandle;
		public string productId;
		public string productName;
		public string firmwareVersion;
	}

	/// <summary>A parameter of a device changed: a button was pressed or a state changed.</summary>
	[Serializable]
	public class ParameterEventArgs
	{
		public int deviceHandle;
		public int parameterId;
		public string parameterName;
		public object newValue;
		public bool isAbsolute;
		public bool deviceAvailable;
	}

	[Serializable]
	public struct ParameterAttributes
	{
	}

	[Serializable]
	public class SoftphoneInfo
	{
	}

	[Flags]
	public enum SoftphoneCapabilityFlags
	{
		None = 0
	}
}
