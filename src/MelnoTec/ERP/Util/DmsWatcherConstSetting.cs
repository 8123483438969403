namespace MelnoTec.ERP.Util
{
	/// <summary>
	/// Setting that names the selected import configuration.
	/// </summary>
	public static class DmsWatcherConstSetting
	{
		public const string SELECTED_CONFIG_NAME = "SelectedConfig";
	}
}
