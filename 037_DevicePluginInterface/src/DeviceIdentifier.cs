namespace DevicePluginInterface
{
	/// <summary>
	/// Base class for the device identifier.
	/// </summary>
	public abstract class DeviceIdentifier
	{
		/// <summary> 
		/// Initializes a new instance of the <see cref="DeviceIdentifier"/> class.
		/// </summary>
		protected DeviceIdentifier()
		{
		}
	}
}
