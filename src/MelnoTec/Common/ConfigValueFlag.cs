using System;

namespace MelnoTec.Common
{
	[Flags]
	public enum ConfigValueFlag
	{
		None = 0,
		/// <summary>
		/// Stored protected (ProtectedData, current user) as Base64.
		/// </summary>
		Encrypted = 1
	}
}
