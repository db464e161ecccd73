/*
 * Defines the errors the device service reports to clients, as a serializable tree under
 * FenlarioAPIException so they can cross a remoting boundary. HandleException adds a handle and
 * ParameterException adds a parameter id. Each of these two writes its field in GetObjectData and
 * reads it back in its protected constructor under the same key, after the base class has done its
 * part. The other classes add no field, so each needs only a pass-through serialization
 * constructor. Several names repeat types in DeviceApi, but the two sets are unrelated, so a catch
 * of one never takes the other.
 */
using System;
using System.Runtime.Serialization;

namespace FenlarioDeviceAPI
{
	/// <summary>The base of every error the device service reports to a client.</summary>
	[Serializable]
	public class FenlarioAPIException : Exception
	{
		public FenlarioAPIException(string message) : base(message) { }

		public FenlarioAPIException(string message, Exception innerException) : base(message, innerException) { }

		/// <summary>
		/// Deserialization of an exception calls this constructor; without one in a [Serializable]
		/// subclass, the object cannot be rebuilt.
		/// </summary>
		protected FenlarioAPIException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>An error about one handle (a client's or a device's).</summary>
	[Serializable]
	public class HandleException : FenlarioAPIException
	{
		public int Handle { get; private set; }

		/// <summary>
		/// innerException defaults to null, which lets the handle-only subclasses pass just a
		/// handle and a message.
		/// </summary>
		public HandleException(int handle, string message, Exception innerException = null) : base(message, innerException)
		{
			Handle = handle;
		}

		protected HandleException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// The key must match the one written in GetObjectData; GetInt32 throws a
			// SerializationException when it is absent.
			Handle = info.GetInt32("Handle");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Handle", Handle);
		}
	}

	/// <summary>An error about one parameter of a device.</summary>
	[Serializable]
	public class ParameterException : HandleException
	{
		public int ParameterId { get; private set; }

		public ParameterException(int handle, int parameterId, string message, Exception innerException) : base(handle, message, innerException)
		{
			ParameterId = parameterId;
		}

		protected ParameterException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			// Runs after HandleException's constructor has read Handle, so a
			// TransferErrorException(7, 3500, ...) comes back with Handle 7 and ParameterId 3500.
			ParameterId = info.GetInt32("ParameterId");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ParameterId", ParameterId);
		}
	}

	/// <summary>
	/// [Serializable] is not inherited, so every subclass repeats it.
	/// </summary>
	[Serializable]
	public class ClientHandleAlreadyInUseException : HandleException
	{
		public ClientHandleAlreadyInUseException(int handle, string message) : base(handle, message) { }
		protected ClientHandleAlreadyInUseException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class DeviceAlreadyOpenException : HandleException
	{
		public DeviceAlreadyOpenException(int handle, string message) : base(handle, message) { }
		protected DeviceAlreadyOpenException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class DeviceNotLockedException : HandleException
	{
		public DeviceNotLockedException(int handle, string message) : base(handle, message) { }
		protected DeviceNotLockedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class InvalidDeviceHandleException : HandleException
	{
		public InvalidDeviceHandleException(int handle, string message, Exception innerException = null) : base(handle, message, innerException) { }
		protected InvalidDeviceHandleException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class DeviceBusyException : HandleException
	{
		public DeviceBusyException(int handle, string message, Exception innerException) : base(handle, message, innerException) { }
		protected DeviceBusyException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// Distinct from System.TimeoutException and from DeviceApi.TimeoutException, and derived from
	/// neither.
	/// </summary>
	[Serializable]
	public class TimeoutException : HandleException
	{
		public TimeoutException(int handle, string message, Exception innerException) : base(handle, message, innerException) { }
		protected TimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class DeviceDetachedException : HandleException
	{
		public DeviceDetachedException(int handle, string message, Exception innerException) : base(handle, message, innerException) { }
		protected DeviceDetachedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	/// <summary>
	/// These are the only two types here that carry both a handle and a parameter id.
	/// </summary>
	[Serializable]
	public class TransferErrorException : ParameterException
	{
		public TransferErrorException(int handle, int parameterId, string message, Exception innerException) : base(handle, parameterId, message, innerException) { }
		protected TransferErrorException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}

	[Serializable]
	public class DeviceAccessDeniedException : ParameterException
	{
		public DeviceAccessDeniedException(int handle, int parameterId, string message, Exception innerException) : base(handle, parameterId, message, innerException) { }
		protected DeviceAccessDeniedException(SerializationInfo info, StreamingContext context) : base(info, context) { }
	}
}
