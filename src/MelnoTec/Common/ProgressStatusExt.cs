namespace MelnoTec.Common
{
	public static class ProgressStatusExt
	{
		/// <summary>
		/// Reports progress in per mille (negative: unknown) with a text.
		/// </summary>
		public static void Status(this IProgressStatus status, double progress, string text)
		{
			status.SetStatus(progress, text);
		}

		/// <summary>
		/// A status whose 0 to 100 (percent, as its caller PermissionSyncTask counts) covers from to to
		/// percent of the given status. A non-empty
		/// text is reported at the start of the range.
		/// </summary>
		public static IProgressStatusRange GetProgressRange(this IProgressStatus status, int from, int to, string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				status.SetStatus(from * 10d, text);
			}
			return new ProgressRange(status, from, to);
		}

		private sealed class ProgressRange : IProgressStatusRange
		{
			private readonly IProgressStatus parent;
			private readonly int from;
			private readonly int to;

			public ProgressRange(IProgressStatus parent, int from, int to)
			{
				this.parent = parent;
				this.from = from;
				this.to = to;
			}

			public void SetStatus(double progress, string text)
			{
				parent.SetStatus(progress < 0 ? progress : (from + (to - from) * progress / 100) * 10, text);
			}
		}
	}
}
