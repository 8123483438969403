/// <summary>
/// Typed provider whose GetEnumerator hides the base one and returns a typed cursor.
/// </summary>
internal interface ICursorSource<T0> : ICursorProvider
{
	new ICursorOf<T0> GetEnumerator();
}
