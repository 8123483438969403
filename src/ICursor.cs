/// <summary>
/// Non-generic cursor: advance with MoveNext, read GetCurrent, rewind with Reset.
/// </summary>
internal interface ICursor
{
	bool MoveNext();

	object GetCurrent();

	void Reset();
}
