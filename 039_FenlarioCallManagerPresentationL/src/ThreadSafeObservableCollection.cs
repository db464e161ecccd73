using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Threading;

namespace Fenlario.CallManager.PresentationLayer
{
    /// <summary>
    /// An ObservableCollection whose changes run on the dispatcher of the thread that created it,
    /// so a view bound to it is told of changes on its own thread.
    /// </summary>
    public class ThreadSafeObservableCollection<T> : ObservableCollection<T>
    {
        private readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

        protected override void InsertItem(int index, T item)
        {
            OnDispatcher(() => base.InsertItem(index, item));
        }

        protected override void RemoveItem(int index)
        {
            OnDispatcher(() => base.RemoveItem(index));
        }

        protected override void SetItem(int index, T item)
        {
            OnDispatcher(() => base.SetItem(index, item));
        }

        protected override void MoveItem(int oldIndex, int newIndex)
        {
            OnDispatcher(() => base.MoveItem(oldIndex, newIndex));
        }

        protected override void ClearItems()
        {
            OnDispatcher(() => base.ClearItems());
        }

        private void OnDispatcher(Action fAction)
        {
            if (_Dispatcher.CheckAccess())
            {
                fAction();
            }
            else
            {
                // Queued and waited for, as a synchronous Invoke would.
                Exception error = null;
                using (var done = new ManualResetEvent(false))
                {
                    _Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        try { fAction(); }
                        catch (Exception ex) { error = ex; }
                        finally { done.Set(); }
                    }));
                    done.WaitOne();
                }
                if (error != null)
                {
                    throw error;
                }
            }
        }
    }
}
