using System;

namespace EVOLVE75_Part.Helpers
{
    /// <summary>
    /// Work is done on a background thread, so Stop blocks until that thread ends.
    /// </summary>
    public interface IWorkQueue
    {
        /// <summary>
        /// Starts the background thread.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the background thread. Blocking call.
        /// </summary>
        void Stop();

        /// <summary>
        /// Adds an action to the work queue.
        /// </summary>
        /// <param name="action">the action to run on the worker thread</param>
        void AddWork(Action action);
    }
}
