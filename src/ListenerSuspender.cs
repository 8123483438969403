/*
 * Runs an action with all Logging trace listeners detached and reattaches them afterwards in their
 * original order. An exception from the action is not rethrown; only its message is logged, after
 * the listeners are back. A null action does nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;

using MelnoTec.Common;

internal static class ListenerSuspender
{
    internal static void RunWithoutListeners(Action action)
    {
        if (action == null)
        {
            return;
        }
        Exception error = null;
        TraceListener[] listeners = Logging.Listeners.ToArray();
        Logging.Listeners.Clear();
        try
        {
            action();
        }
        catch (Exception exc)
        {
            error = exc;
        }
        foreach (TraceListener listener in listeners)
        {
            Logging.Listeners.Add(listener);
        }
        if (error != null)
        {
            Logging.WriteError(error.Message);
        }
    }
}
