// Stand-in for the ERP client library: the ERP's answer for one transaction of a ResX import file.
using System;

namespace MelnoTec.ERP.Connection
{
	public enum RequestResultType
	{
		Success,
		Error
	}

	public class ResXImportResult
	{
		public ResXImportResult(string transactionId, RequestResultType type, Exception exception)
		{
			TransactionId = transactionId;
			Type = type;
			Exception = exception;
		}

		public string TransactionId { get; }

		public RequestResultType Type { get; }

		public Exception Exception { get; }
	}
}
