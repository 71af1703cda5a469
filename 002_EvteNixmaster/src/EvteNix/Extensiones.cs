/*
 * Two extension helpers: one adds many items to an observable collection, and one awaits a task
 * while honoring a cancellation token.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;

namespace EvteNix
{
    public static class Extensiones
    {
        public static void AddRange<T>(this ObservableCollection<T> coleccion, IEnumerable<T> elementos)
        {
            // Adds items one at a time, so each item raises its own CollectionChanged.
            foreach (var elemento in elementos)
            {
                coleccion.Add(elemento);
            }
        }

        public static async Task<T> WithCancellation<T>(this Task<T> tarea, CancellationToken token)
        {
            var cancelada = new TaskCompletionSource<bool>();
            using (token.Register(() => cancelada.TrySetResult(true)))
            {
                if (tarea != await Task.WhenAny(tarea, cancelada.Task))
                {
                    // Only the wait is abandoned. The original task keeps running, and its outcome
                    // is not observed here.
                    throw new System.OperationCanceledException(token);
                }
            }
            return await tarea;
        }
    }
}
