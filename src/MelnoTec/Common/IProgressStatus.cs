namespace MelnoTec.Common
{
	/// <summary>
	/// Receives progress in per mille (0 to 1000; a negative value means unknown) and a status text.
	/// </summary>
	public interface IProgressStatus
	{
		void SetStatus(double progress, string text);
	}

	/// <summary>
	/// A progress status that maps its 0 to 100 (percent) onto a part of another status.
	/// </summary>
	public interface IProgressStatusRange : IProgressStatus
	{
	}
}
