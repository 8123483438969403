namespace MelnoTec.Common
{
	/// <summary>
	/// Ignores all progress.
	/// </summary>
	public class DummyProgressStatus : IProgressStatus
	{
		public void SetStatus(double progress, string text)
		{
		}
	}
}
