// Stand-in for WindowsBase's WeakEventManager<TEventSource, TEventArgs>, which Mono's WindowsBase lacks.
// Adds and removes the handler on the named event by reflection; the subscription is a plain strong one, not weak.
#pragma warning disable CS0436

namespace System.Windows
{
	public static class WeakEventManager<TEventSource, TEventArgs>
	{
		public static void AddHandler(TEventSource source, string eventName, EventHandler<TEventArgs> handler)
		{
			typeof(TEventSource).GetEvent(eventName).AddEventHandler(source, handler);
		}

		public static void RemoveHandler(TEventSource source, string eventName, EventHandler<TEventArgs> handler)
		{
			typeof(TEventSource).GetEvent(eventName).RemoveEventHandler(source, handler);
		}
	}
}
