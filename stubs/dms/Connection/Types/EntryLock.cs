// Stand-in for the DMS server's client library: a lock on store entries, held until disposed.

using System;

namespace MelnoTec.DMS.Connection.Types
{
	public class EntryLock : IDisposable
	{
		private Action release;

		internal EntryLock(Action release)
		{
			this.release = release;
		}

		/// <summary>
		/// Releases the locked entries; a second call does nothing.
		/// </summary>
		public void Dispose()
		{
			release?.Invoke();
			release = null;
		}
	}
}
