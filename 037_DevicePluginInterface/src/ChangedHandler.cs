namespace DevicePluginInterface
{
	/// <summary>
	/// A void callback helper of 2 types.
	/// </summary>
	/// <typeparam name="T">The first type to be referenced in the callback.</typeparam>
	/// <typeparam name="U">The second type to be referenced in the callback.</typeparam>
	/// <param name="sender">The object to which the callback belongs to.</param>
	/// <param name="t">The first argument to be referenced in the callback.</param>
	/// <param name="u">The second argument to be referenced in the callback.</param>
	public delegate void ChangedHandler<T, U>(IDevicePlugin sender, T t, U u);
}
