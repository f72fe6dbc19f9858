using System;
using System.Collections.Generic;
using System.Threading;

namespace MelleVex.Share.Common
{
    public class TaskEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Groups the items added to it: every period, when items are waiting and the task is not
    /// paused, Task is raised once on a worker thread for all of them. It starts paused; items added
    /// while paused wait for Resume.
    /// </summary>
    public class GroupTask<T>
    {
        private readonly List<T> _items = new List<T>();
        private readonly Timer _timer;
        private int _running;

        public event EventHandler<TaskEventArgs> Task;

        public bool IsStopped { get; private set; } = true;

        public GroupTask(int periodInMilliseconds)
        {
            _timer = new Timer(_ => Run(), null, periodInMilliseconds, periodInMilliseconds);
        }

        public void Add(T item)
        {
            lock (_items)
                _items.Add(item);
        }

        public void Pause() => IsStopped = true;

        public void Resume() => IsStopped = false;

        private void Run()
        {
            if (IsStopped || Interlocked.Exchange(ref _running, 1) == 1)
                return;
            try
            {
                lock (_items)
                {
                    if (_items.Count == 0)
                        return;
                    _items.Clear();
                }
                Task?.Invoke(this, new TaskEventArgs());
            }
            finally
            {
                _running = 0;
            }
        }
    }
}
