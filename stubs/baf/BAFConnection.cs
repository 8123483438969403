// Stand-in for the BAF client library: the base of a BAF connection. The only implementation,
// BAFServerRESTConnection, works on a local folder.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MelnoTec.BAF.Connection
{
	public abstract class BAFConnection : IDisposable
	{
		/// <summary>
		/// Runs the task and waits for its result.
		/// </summary>
		public static TResult CallSync<TResult>(Func<Task<TResult>> func)
		{
			return func().GetAwaiter().GetResult();
		}

		public static void CallSync<T1, T2, T3>(Func<T1, T2, T3, Task> func, T1 a, T2 b, T3 c)
		{
			func(a, b, c).GetAwaiter().GetResult();
		}

		public abstract Task InitializeSession();

		public abstract Task<ImportDefinition[]> GetImports();

		public abstract Task PerformImport(string applicationId, string importId, List<ImportBase> data);

		public virtual void Dispose()
		{
		}
	}
}
