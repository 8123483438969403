namespace MelnoTec.Common
{
	/// <summary>
	/// What happens to processed mails. Export and Import are other names for Default and Delete.
	/// </summary>
	public enum ProcessMode
	{
		Default = 0,
		Delete = 1,
		Export = Default,
		Import = Delete
	}
}
