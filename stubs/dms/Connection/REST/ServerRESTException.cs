// Stand-in for the DMS server's client library: an error the server reports, with its detail text.

using System;

namespace MelnoTec.DMS.Connection.REST
{
	public class ServerRESTException : Exception
	{
		internal ServerRESTException(string message, string subMessage = null)
			: base(message)
		{
			SubMessage = subMessage;
		}

		public string SubMessage { get; }
	}
}
