using System;
using System.Collections.Generic;
using System.Threading;

namespace Evritra.VantageService.Utilities.CollectionUtil
{
    /// <summary>
    /// A queue whose reader blocks until an item comes, running an idle action at each interval
    /// it spends waiting.
    /// </summary>
    public sealed class EventDrivenQueue<T> : IDisposable
    {
        private readonly Queue<T> _items = new Queue<T>();
        private bool _disposed;

        public void Enqueue(T item)
        {
            lock (_items)
            {
                _items.Enqueue(item);
                Monitor.PulseAll(_items);
            }
        }

        /// <summary>
        /// False only once the queue is disposed with nothing left in it.
        /// </summary>
        public bool TryDequeue(out T item, Action onIdle, int idleMs)
        {
            lock (_items)
            {
                while (_items.Count == 0)
                {
                    if (_disposed)
                    {
                        item = default(T);
                        return false;
                    }

                    if (!Monitor.Wait(_items, idleMs))
                    {
                        Monitor.Exit(_items);
                        try
                        {
                            onIdle?.Invoke();
                        }
                        finally
                        {
                            Monitor.Enter(_items);
                        }
                    }
                }

                item = _items.Dequeue();
                return true;
            }
        }

        public void Dispose()
        {
            lock (_items)
            {
                _disposed = true;
                Monitor.PulseAll(_items);
            }
        }
    }
}
