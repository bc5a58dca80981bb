using System.Collections.Concurrent;

namespace Prinetor.Windows.Shared.Helpers
{
    /// <summary>
    /// Messages handed from one thread to another, e.g. Pause and Continue to a running audit.
    /// </summary>
    public class ThreadMessageQueue<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

        public void Enqueue(T message)
        {
            _queue.Enqueue(message);
        }

        /// <summary>
        /// Returns false at once when no message is waiting.
        /// </summary>
        public bool TryDequeue(out T message)
        {
            return _queue.TryDequeue(out message);
        }
    }
}
