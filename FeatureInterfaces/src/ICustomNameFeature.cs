namespace CustomNameFeatureInterface
{
	/// <summary>
	/// A device that carries a name its user gave it.
	/// </summary>
	public interface ICustomNameFeature
	{
		string CustomName { get; }
	}
}
