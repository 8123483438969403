// Stand-in for the ERP client library: the base of an ERP connection.
// The only implementation, ERPServerRESTConnection, works on a local folder.
using System;
using System.IO;
using System.Threading.Tasks;
using MelnoTec.Common;
using MelnoTec.DMS.Connection.Types;

namespace MelnoTec.ERP.Connection
{
	public abstract class ERPConnection : IDisposable
	{
		/// <summary>
		/// Raised on server notifications (ERPServerRESTConnection: SystemConfigurationChanged when its
		/// settings file changes).
		/// </summary>
		public event EventHandler<NotificationEventArgs> OnNotificationReceive;

		/// <summary>
		/// The file-backed stand-in needs no API set-up.
		/// </summary>
		public static void InitializeAPI(string name)
		{
		}

		public abstract void InitializeSession();

		public abstract void ConnectionDisconnected();

		public abstract ERPRootProperties GetRootProperties();

		public abstract Task ImportData(string name, int index, string[] fields, string[][] rows, object x);

		public abstract Task<ResXImportResult[]> ImportEntities(Stream stream, IProgressStatus progress);

		public virtual void Dispose()
		{
		}

		protected void Notify(params Notification[] notifications)
		{
			OnNotificationReceive?.Invoke(this, new NotificationEventArgs(notifications));
		}
	}
}
