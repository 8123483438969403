using System;

namespace MelnoTec.Common
{
	/// <summary>
	/// Base of classes meant to be used through Singleton&lt;TInterface, TImplementation&gt;.
	/// </summary>
	public abstract class Singleton<T>
	{
		protected Singleton()
		{
		}
	}

	/// <summary>
	/// One TImplementation per type pair, created on first use.
	/// </summary>
	public static class Singleton<TInterface, TImplementation>
		where TImplementation : TInterface, new()
	{
		private static readonly Lazy<TInterface> instance = new Lazy<TInterface>(() => new TImplementation());

		public static TInterface Instance
		{
			get { return instance.Value; }
		}
	}
}
