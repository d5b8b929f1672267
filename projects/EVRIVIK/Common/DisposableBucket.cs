using System;
using System.Collections.Generic;

namespace EVRIVIK.Common
{
    /// <summary>
    /// Keeps disposable objects alive together and disposes them all, the last added first.
    /// </summary>
    public class DisposableBucket : IDisposable
    {
        private readonly Stack<IDisposable> m_Items = new Stack<IDisposable>();

        public T Using<T>(T obj) where T : IDisposable
        {
            lock (m_Items)
                m_Items.Push(obj);
            return obj;
        }

        public void Dispose()
        {
            lock (m_Items)
            {
                while (m_Items.Count > 0)
                {
                    IDisposable item = m_Items.Pop();
                    if (item != null) item.Dispose();
                }
            }
        }
    }
}
