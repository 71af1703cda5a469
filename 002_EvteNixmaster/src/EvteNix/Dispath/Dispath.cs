/*
 * Runs an action through the caller's synchronization context when there is one, and otherwise
 * runs it directly.
 */
using System;
using System.Threading;

namespace EvteNix.Dispath
{
    public static class Dispath
    {
        public static void BeginInvokeOnMainThread(Action accion)
        {
            var contexto = SynchronizationContext.Current;
            if (contexto != null)
            {
                // Post returns without waiting, so the action runs later, when that context
                // schedules it.
                contexto.Post(_ => accion(), null);
            }
            else
            {
                // With no context, the action runs synchronously before this method returns.
                accion();
            }
        }
    }
}
