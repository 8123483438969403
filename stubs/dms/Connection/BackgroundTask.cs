// Stand-in for the DMS server's client library: a server job run in the background (scan import) that
// reports output lines and progress through events.

using System;
using System.Collections.Generic;

namespace MelnoTec.DMS.Connection
{
	public class BackgroundOutputEventArgs : EventArgs
	{
		internal BackgroundOutputEventArgs(bool error, string message)
		{
			Error = error;
			Message = message;
		}

		public bool Error { get; }

		public string Message { get; }
	}

	public class BackgroundProgressEventArgs : EventArgs
	{
		internal BackgroundProgressEventArgs(string status, IDictionary<string, string> parameters)
		{
			Status = status;
			Parameters = parameters;
		}

		public string Status { get; }

		public IDictionary<string, string> Parameters { get; }
	}

	public class BackgroundTask<T>
	{
		private readonly Func<BackgroundTask<T>, T> work;
		private System.Threading.Tasks.Task<T> task;

		internal BackgroundTask(Func<BackgroundTask<T>, T> work)
		{
			this.work = work;
		}

		public event EventHandler<BackgroundOutputEventArgs> Output;

		public event EventHandler<BackgroundProgressEventArgs> Progress;

		/// <summary>
		/// The work starts when Task is first read, so handlers added before that see every event.
		/// </summary>
		public System.Threading.Tasks.Task<T> Task
		{
			get
			{
				lock (work)
				{
					return task ?? (task = System.Threading.Tasks.Task.Run(() => work(this)));
				}
			}
		}

		internal void Report(bool error, string message)
		{
			Output?.Invoke(this, new BackgroundOutputEventArgs(error, message));
		}

		internal void Report(string status, IDictionary<string, string> parameters)
		{
			Progress?.Invoke(this, new BackgroundProgressEventArgs(status, parameters));
		}
	}
}
