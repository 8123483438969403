using System;
using System.Threading;

namespace MelnoTec.Common
{
	/// <summary>
	/// Runs delegates asynchronously on a worker thread.
	/// </summary>
	public class ThreadDispatcher
	{
		/// <summary>
		/// The owner is not needed to run delegates.
		/// </summary>
		public ThreadDispatcher(object owner)
		{
		}

		/// <summary>
		/// Starts the parameterless delegate on its own background thread and returns at once.
		/// </summary>
		public void BeginInvoke(Delegate method)
		{
			new Thread(() => method.DynamicInvoke()) { IsBackground = true }.Start();
		}
	}
}
