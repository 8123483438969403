// Stand-in for a named System.Threading.EventWaitHandle, which Mono doesn't share between processes.
// The named event is the folder "<name>.event" in the temp folder, which exists from its creation on;
// Set writes the file "set" into it, and WaitOne waits for that file and removes it (auto reset).
#pragma warning disable CS0436
using System.IO;

namespace System.Threading
{
	public class EventWaitHandle
	{
		private readonly string signal;

		public EventWaitHandle(bool initialState, EventResetMode mode, string name)
			: this(Folder(name))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(signal));
			if (initialState)
			{
				Set();
			}
		}

		private EventWaitHandle(string folder)
		{
			signal = Path.Combine(folder, "set");
		}

		public static EventWaitHandle OpenExisting(string name)
		{
			if (!Directory.Exists(Folder(name)))
			{
				throw new WaitHandleCannotBeOpenedException();
			}

			return new EventWaitHandle(Folder(name));
		}

		public bool Set()
		{
			File.WriteAllText(signal, string.Empty);
			return true;
		}

		public bool WaitOne()
		{
			while (!File.Exists(signal))
			{
				Thread.Sleep(100);
			}

			File.Delete(signal);
			return true;
		}

		private static string Folder(string name)
		{
			return Path.Combine(Path.GetTempPath(), Uri.EscapeDataString(name) + ".event");
		}
	}
}
