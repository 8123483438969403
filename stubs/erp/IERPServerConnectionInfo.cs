// Stand-in for the ERP client library: the settings of a server connection.
namespace MelnoTec.ERP.Connection.ServerConnection
{
	public interface IERPServerConnectionInfo
	{
		string ConnectionUri { get; }

		string SessionID { get; }

		bool AddCredentials { get; }

		string UserName { get; }

		string Password { get; }
	}
}
