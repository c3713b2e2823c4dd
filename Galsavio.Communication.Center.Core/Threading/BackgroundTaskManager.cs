using System;
using System.ComponentModel;

namespace Galsavio.Communication.Center.Core.Threading
{
    /// <summary>
    /// Runs a task on a pool thread and hands its result to the completion action on the thread
    /// that started it (the UI thread, through its synchronization context).
    /// </summary>
    public class BackgroundTaskManager<T>
    {
        private readonly Func<T> _task;
        private readonly Action<T> _completed;

        public BackgroundTaskManager(Func<T> task, Action<T> completed)
        {
            _task = task;
            _completed = completed;
        }

        public void RunBackgroundTask()
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (s, e) => e.Result = _task();
            worker.RunWorkerCompleted += (s, e) => _completed((T)e.Result);
            worker.RunWorkerAsync();
        }
    }
}
