/// <summary>
/// Single-method contract for objects that can refresh themselves.
/// </summary>
internal interface IRefreshable
{
	void Refresh();
}
