/*
 * Stack-based object pool whose Push, Pop and Clear lock the stack. Pop hands out a new T when the
 * stack is empty, so callers never wait or fail, and items pushed back are reused.
 */
using System;
using System.Collections.Generic;

namespace App.Utilities
{
    public class xpool<T> where T : new()
    {
        public int Count
        {
            get
            {
                return _pool.Count;
            }
        }

        public xpool(int capacity)
        {
            // The capacity only presizes the stack; it does not limit how many items are created
            // or pushed.
            _pool = new Stack<T>(capacity);
        }

        public void Clear()
        {
            lock (_pool)
            {
                _pool.Clear();
            }
        }

        public void Push(T item)
        {
            // For value types T this check never fires.
            if (item == null) throw new ArgumentNullException("item");
            lock (_pool)
            {
                _pool.Push(item);
            }
        }

        public T Pop()
        {
            lock (_pool)
            {
                try
                {
                    // An empty stack throws InvalidOperationException, which becomes a new
                    // instance.
                    return _pool.Pop();
                }
                catch (InvalidOperationException)
                {
                    return new T();
                }
            }
        }

        private Stack<T> _pool;
    }
}
