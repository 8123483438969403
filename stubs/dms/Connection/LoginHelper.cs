// Stand-in for the DMS server's client library: logs a connection in with the user and password of the
// Cloud section (settings "User" and "Password"), checked against the store's settings file.

using MelnoTec.Common;

namespace MelnoTec.DMS.Connection
{
	public class ConsoleLoginHandler
	{
		/// <summary>
		/// Reads the credentials from the Cloud section. isService and name only matter for a login
		/// prompt, which the stand-in never shows.
		/// </summary>
		public ConsoleLoginHandler(IConfig config, bool isService, string name)
		{
			User = config.GetStringSetting("User");
			Password = config.GetStringSetting("Password");
		}

		internal string User { get; }

		internal string Password { get; }
	}

	public class LoginHelper
	{
		private readonly DMSConnection connection;
		private readonly ConsoleLoginHandler handler;

		public LoginHelper(DMSConnection conn, ConsoleLoginHandler handler)
		{
			connection = conn;
			this.handler = handler;
		}

		/// <summary>
		/// Opens the store and checks the user. retry: unused, every call logs in anew.
		/// credentialsRequired: a store whose settings list no users is open only when this is false.
		/// </summary>
		public bool? PerformLogin(bool retry, bool credentialsRequired)
		{
			return connection.Login(handler.User, handler.Password, credentialsRequired);
		}
	}
}
