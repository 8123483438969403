using System.Globalization;

/// <summary>
/// Hidden strings: each id stands for itself, as its decimal text.
/// </summary>
public static class ResourceText
{
	public static string GetString(int id)
	{
		return id.ToString(CultureInfo.InvariantCulture);
	}
}
