using System;

namespace FenlarioDeviceAPI
{
	/// <summary>
	/// The base of a client's receiver of the service's callbacks. The client passes delegates to the
	/// methods declared here, so the service needs no more of the client than this assembly to call
	/// them back; the client overrides the On... methods. It lives as long as the client.
	/// </summary>
	public abstract class ClientSink : MarshalByRefObject
	{
		public bool IsAlive() { return true; }
		public void Shutdown(bool serverIsShuttingDown) { OnShutdown(serverIsShuttingDown); }
		public void DeviceAttached(DeviceAttachedEventArgs args) { OnDeviceAttached(args); }
		public void DeviceDetached(int deviceHandle) { OnDeviceDetached(deviceHandle); }
		public void ParameterChanged(ParameterEventArgs args) { OnParameterChanged(args); }

		protected abstract void OnShutdown(bool serverIsShuttingDown);
		protected abstract void OnDeviceAttached(DeviceAttachedEventArgs args);
		protected abstract void OnDeviceDetached(int deviceHandle);
		protected abstract void OnParameterChanged(ParameterEventArgs args);

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
