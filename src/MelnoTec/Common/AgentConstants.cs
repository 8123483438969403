namespace MelnoTec.Common
{
	/// <summary>
	/// Setting names and values of the file archiver jobs.
	/// </summary>
	public static class AgentConstants
	{
		public static readonly string RSConfigWorkloadDistribution = ResourceText.GetString(1071978149);

		public static readonly string StringJobProcessingFirstFileInBatch = ResourceText.GetString(1071978163);

		public const string RSConfigFixRuntimeParamAfterIOProblem = "FixRuntimeParamAfterIOProblem";
	}
}
