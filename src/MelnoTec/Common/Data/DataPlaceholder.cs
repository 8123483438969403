namespace MelnoTec.Common.Data
{
	/// <summary>
	/// Empty type; it keeps the namespace MelnoTec.Common.Data that callers import.
	/// </summary>
	public class DataPlaceholder
	{
	}
}
