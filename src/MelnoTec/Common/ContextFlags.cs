using System;

namespace MelnoTec.Common
{
	/// <summary>
	/// Mail protocol of a connection. ReadWrite, Receive and Pop3 are other names for IMAP and POP3.
	/// </summary>
	[Flags]
	public enum ContextFlags
	{
		None = 0,
		IMAP = 1,
		POP3 = 2,
		Smtp = 4,
		Pop3 = POP3,
		ReadWrite = IMAP,
		Receive = POP3
	}
}
