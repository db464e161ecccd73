using System;
using System.ComponentModel;

namespace Fenlario.CallManager.PresentationLayer
{
    /// <summary>
    /// Base of the display controller and every view model: property change notice, the event
    /// that carries a view model's request up to its parent, and the request to close it.
    /// </summary>
    public abstract class WorkspaceViewModel : INotifyPropertyChanged, IDisposable
    {
        private bool _IsVisible;

        protected WorkspaceViewModel()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised with the request of this view model (event type and data) for its parent.
        /// </summary>
        public event EventHandler<AppDataEventArgs> ParentViewModelNotifyEvent;

        public event EventHandler RequestClose;

        public bool IsVisible
        {
            get { return _IsVisible; }
            set
            {
                _IsVisible = value;
                OnPropertyChanged("IsVisible");
            }
        }

        protected void OnPropertyChanged(string fPropertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(fPropertyName));
            }
        }

        protected void ParentViewModelRaiseEvent(object fEventType, string fEventData)
        {
            ParentViewModelRaiseEvent(this, new AppDataEventArgs(fEventType, fEventData));
        }

        /// <summary>
        /// Passes a child's event up unchanged.
        /// </summary>
        protected void ParentViewModelRaiseEvent(object fSender, AppDataEventArgs fAppDataEventArgs)
        {
            EventHandler<AppDataEventArgs> handler = ParentViewModelNotifyEvent;
            if (handler != null)
            {
                handler(this, fAppDataEventArgs);
            }
        }

        /// <summary>
        /// A view model holds no unmanaged resources; its parent drops it after this call.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
