// Stand-in for the DMS server's client library: notifications of background jobs (e.g. DMSXImport).

using System;
using System.Collections.Generic;
using MelnoTec.DMS.Connection.REST;

namespace MelnoTec.DMS.Connection.Types
{
	public enum NotificationType
	{
		Progress,
		Info,
		Suspended,
		Completed,
		Error,
		SystemConfigurationChanged
	}

	public class Notification
	{
		public NotificationType Type { get; set; }

		public Dictionary<string, string> Values { get; set; }

		public ServerRESTException Error { get; set; }
	}

	public class NotificationEventArgs : EventArgs
	{
		internal NotificationEventArgs(Notification[] notifications)
		{
			Notifications = notifications;
		}

		public Notification[] Notifications { get; }
	}
}
