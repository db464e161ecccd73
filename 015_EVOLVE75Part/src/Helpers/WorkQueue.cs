using System;
using System.Collections.Concurrent;
using System.Threading;

namespace EVOLVE75_Part.Helpers
{
    /// <summary>
    /// Runs queued actions one at a time, in order, on one background thread.
    /// </summary>
    public class WorkQueue : IWorkQueue
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private Thread thread;

        public void Start()
        {
            thread = new Thread(() =>
            {
                foreach (var action in queue.GetConsumingEnumerable())
                {
                    action();
                }
            }) { IsBackground = true, Name = "EVOLVE 75 work queue" };
            thread.Start();
        }

        /// <summary>
        /// Work not yet started is dropped. The plug-in stops the queue while holding the lock its
        /// queued work takes, so a running action may wait for the caller: after two seconds the
        /// thread is left to end by itself once that action has run.
        /// </summary>
        public void Stop()
        {
            queue.CompleteAdding();
            while (queue.TryTake(out _))
            {
            }

            if (thread != null && thread != Thread.CurrentThread)
            {
                thread.Join(2000);
            }
        }

        public void AddWork(Action action)
        {
            if (!queue.IsAddingCompleted)
            {
                queue.Add(action);
            }
        }
    }
}
