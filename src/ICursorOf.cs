/// <summary>
/// Typed, refreshable cursor whose GetCurrent hides the object-returning base member.
/// </summary>
internal interface ICursorOf<T0> : ICursor, IRefreshable
{
	new T0 GetCurrent();
}
