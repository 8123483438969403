/// <summary>
/// Translation hook: returns the text as it stands, formatted when arguments are given.
/// </summary>
public static class tr
{
	public static string _(string text, params object[] args)
	{
		return args != null && args.Length > 0 ? string.Format(text, args) : text;
	}
}
