/// <summary>
/// Setting names, connection name and configuration file names of the service.
/// </summary>
public static class Constants
{
	public const string CFGPARAM_CONNECTION_NAME = "ImportService";
	public const string CFGPARAM_XMLIMPORT_FILTER = "XmlImportFilter";
	public const string CFGPARAM_LOGPATH = "LogPath";
	public const string CFGPARAM_CLIENTID = "ClientId";
	public const string CFGPARAM_COMPUARSFOLDER = "InstallFolder";
	public const string DMSIMPORTER_CONFIG = "Import.config.xml";
	public const string DMSIMPORTER_SERVICE_CONFIG = "ImportService.config.xml";
}
