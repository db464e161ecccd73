using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace AvayaOneXV3Integration_Part.AvayaSDK
{
    public class ReceivedMessageEventArgs : EventArgs
    {
        public ReceivedMessageEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// Client end of the softphone's named pipe. Start connects and reads on a thread of its own;
    /// each message is UTF-8 text ending in a NUL byte, and each is raised on its own in
    /// OnReceivedMessage. A failed connect raises OnPipeConnectionTimeout, the server closing the
    /// pipe raises OnPipeConnectionBroken (not after Stop).
    /// </summary>
    public class NamedPipe
    {
        private const int CONNECT_TIMEOUT_MS = 5000;
        private readonly string pipeName;
        private readonly object writeLock = new object();
        private NamedPipeClientStream stream;
        private volatile bool stopped;

        public event EventHandler<ReceivedMessageEventArgs> OnReceivedMessage;
        public event EventHandler OnPipeConnectionSuccess;
        public event EventHandler OnPipeConnectionTimeout;
        public event EventHandler OnPipeConnectionBroken;

        public NamedPipe(string pipeName)
        {
            this.pipeName = pipeName;
        }

        public void Start()
        {
            stopped = false;
            new Thread(Run) { IsBackground = true, Name = "NamedPipe " + pipeName }.Start();
        }

        public void Stop()
        {
            stopped = true;
            var s = stream;
            if (s != null)
            {
                s.Dispose();
            }
        }

        /// <summary>
        /// Sends one message followed by its NUL terminator. Throws when the pipe is not connected.
        /// </summary>
        public void Write(string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(message + "\0");
            lock (writeLock)
            {
                if (stream == null || !stream.IsConnected)
                {
                    throw new InvalidOperationException("Pipe " + pipeName + " is not connected");
                }
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private void Run()
        {
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.None);
            try
            {
                client.Connect(CONNECT_TIMEOUT_MS);
            }
            catch (Exception)
            {
                client.Dispose();
                Raise(OnPipeConnectionTimeout);
                return;
            }
            stream = client;
            Raise(OnPipeConnectionSuccess);

            var pending = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                int read;
                while (!stopped && (read = client.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        if (buffer[i] != 0)
                        {
                            pending.Add(buffer[i]);
                            continue;
                        }
                        string message = Encoding.UTF8.GetString(pending.ToArray());
                        pending.Clear();
                        var handler = OnReceivedMessage;
                        if (handler != null && message.Trim().Length > 0)
                        {
                            // A message the receiver cannot handle is dropped; the pipe reads on.
                            try { handler(this, new ReceivedMessageEventArgs(message)); }
                            catch (Exception) { }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            client.Dispose();
            if (!stopped)
            {
                Raise(OnPipeConnectionBroken);
            }
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
