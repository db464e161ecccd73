namespace CallManagerFeatureInterface
{
	/// <summary>
	/// Marks a device that the call manager serves.
	/// </summary>
	public interface ICallManagerFeature
	{
	}
}
