/*
 * Wraps an enumerator so that creating, advancing and resetting it each run inside a lock on a
 * caller-supplied object, so enumeration can share one lock with other code guarding the same
 * collection.
 */
using System.Collections;

namespace Lib.Framework.Conllection
{
    internal sealed class ConcurrentEnumerator<T> : IEnumerator<T>
    {
        public T Current
        {
            get
            {
                return this._enumerator.Current;
            }
        }

        object? IEnumerator.Current
        {
            get
            {
                return this.Current;
            }
        }

        internal ConcurrentEnumerator(IEnumerable<T> target, object obj)
        {
            this._obj = obj;
            // Taking the lock while calling GetEnumerator keeps other holders of the same lock
            // from changing the target during the call.
            lock (this._obj)
            {
                this._enumerator = target.GetEnumerator();
            }
        }

        public bool MoveNext()
        {
            lock (this._obj)
            {
                return this._enumerator.MoveNext();
            }
        }

        public void Reset()
        {
            lock (this._obj)
            {
                this._enumerator?.Reset();
            }
        }

        public void Dispose()
        {
            this._enumerator.Dispose();
        }

        /// <summary>
        /// Supplied by the caller and shared with other code.
        /// </summary>
        private readonly object _obj;

        private readonly IEnumerator<T> _enumerator;
    }
}
