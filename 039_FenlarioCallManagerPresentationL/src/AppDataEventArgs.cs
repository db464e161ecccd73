using System;

namespace Fenlario.CallManager.PresentationLayer
{
    /// <summary>
    /// A view model's request: what kind (a name, a view model, a target) and its data.
    /// </summary>
    public class AppDataEventArgs : EventArgs
    {
        public AppDataEventArgs(object fEventType, string fEventData)
        {
            EventType = fEventType;
            EventData = fEventData;
        }

        public object EventType { get; private set; }

        public string EventData { get; private set; }
    }
}
