/// <summary>
/// Supplies a non-generic cursor through its GetEnumerator method.
/// </summary>
internal interface ICursorProvider
{
	ICursor GetEnumerator();
}
