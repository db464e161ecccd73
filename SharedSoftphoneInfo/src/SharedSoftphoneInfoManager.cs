using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace SharedSoftphoneInfo
{
    /// <summary>
    /// One record shared by the processes that register with it: the softphone integration part
    /// and the softphone's own side. It counts the registered clients and carries the
    /// connected/ready flags the softphone side writes and the focus flag the part writes. The
    /// record is a file (named mutexes and events are process-local under Mono): the one
    /// FENLARIO_SHARED_SOFTPHONE_INFO names, else SharedSoftphoneInfo-USER in the temp folder.
    /// Every reader and writer takes a lock on the file; each manager looks at it every 200 ms
    /// and raises SharedInfoUpdated when another client changed it. A client whose process has
    /// ended no longer counts, and with no client left the record is empty again, as a shared
    /// memory block is once its last holder is gone.
    /// </summary>
    public class SharedSoftphoneInfoManager : IDisposable
    {
        public const string EnvironmentVariable = "FENLARIO_SHARED_SOFTPHONE_INFO";
        private const int PollInterval = 200;
        private static readonly object processLock = new object();
        private static readonly int processId = Process.GetCurrentProcess().Id;
        private readonly string registration = Guid.NewGuid().ToString("N");
        private readonly Timer poll;
        private string seen;
        private bool disposed;

        public event EventHandler SharedInfoUpdated;

        public SharedSoftphoneInfoManager()
        {
            seen = Update(null);
            poll = new Timer(Poll, null, PollInterval, Timeout.Infinite);
        }

        public static string FileName
        {
            get
            {
                return Environment.GetEnvironmentVariable(EnvironmentVariable)
                    ?? Path.Combine(Path.GetTempPath(), "SharedSoftphoneInfo-" + Environment.UserName);
            }
        }

        public int ReferenceCount
        {
            get { return Read().Clients.Count; }
        }

        public bool IsSoftphoneConnected
        {
            get { return Read().Connected; }
            set { Update(r => r.Connected = value); }
        }

        public bool IsSoftphoneReady
        {
            get { return Read().Ready; }
            set { Update(r => r.Ready = value); }
        }

        public bool IsInFocus
        {
            get { return Read().InFocus; }
            set { Update(r => r.InFocus = value); }
        }

        public void RegisterClient(Guid clientId)
        {
            Update(r => r.Clients.Add(string.Format("{0} {1} {2}", registration, clientId, processId)));
        }

        public void UnregisterClient()
        {
            Update(r => r.Clients.RemoveAll(c => c.StartsWith(registration)));
        }

        /// <summary>Stops looking at the record; a SharedInfoUpdated handler that is running is not waited for.</summary>
        public void Dispose()
        {
            disposed = true;
            poll.Dispose();
        }

        private void Poll(object state)
        {
            if (disposed)
                return;
            string now = Locked(file => Record.Parse(ReadText(file)).ToString());
            if (now != seen)
            {
                seen = now;
                SharedInfoUpdated?.Invoke(this, EventArgs.Empty);
            }
            try
            {
                if (!disposed)
                    poll.Change(PollInterval, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // Disposed while this look was under way.
            }
        }

        private Record Read()
        {
            return Locked(file => Record.Parse(ReadText(file)));
        }

        /// <summary>Changes the record (or only tidies it, with no change) and returns it as written.</summary>
        private string Update(Action<Record> change)
        {
            return Locked(file =>
            {
                var record = Record.Parse(ReadText(file));
                change?.Invoke(record);
                string text = record.ToString();
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                file.SetLength(0);
                file.Write(bytes, 0, bytes.Length);
                file.Flush();
                // This client's own change is not reported back to it.
                seen = text;
                return text;
            });
        }

        private static string ReadText(FileStream file)
        {
            file.Position = 0;
            var bytes = new byte[file.Length];
            int read = 0;
            while (read < bytes.Length)
                read += file.Read(bytes, read, bytes.Length - read);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Runs the action with the record file open and locked: against other threads by a
        /// monitor, against other processes by a lock on the file's first byte.
        /// </summary>
        private static T Locked<T>(Func<FileStream, T> action)
        {
            lock (processLock)
            {
                string name = FileName;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(name)));
                using (var file = new FileStream(name, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete))
                {
                    while (true)
                    {
                        try
                        {
                            file.Lock(0, 1);
                            break;
                        }
                        catch (IOException)
                        {
                            Thread.Sleep(10);
                        }
                    }
                    try
                    {
                        return action(file);
                    }
                    finally
                    {
                        file.Unlock(0, 1);
                    }
                }
            }
        }

        /// <summary>The shared record: one "name value" line per flag, one "client registration id process" line per client.</summary>
        private class Record
        {
            public bool Connected;
            public bool Ready;
            public bool InFocus;
            public List<string> Clients = new List<string>();

            public static Record Parse(string text)
            {
                var record = new Record();
                foreach (string line in text.Split('\n'))
                {
                    string[] w = line.Trim().Split(new[] { ' ' }, 2);
                    if (w.Length < 2)
                        continue;
                    if (w[0] == "connected")
                        record.Connected = w[1] == "True";
                    else if (w[0] == "ready")
                        record.Ready = w[1] == "True";
                    else if (w[0] == "focus")
                        record.InFocus = w[1] == "True";
                    else if (w[0] == "client" && IsRunning(w[1].Split(' ').Last()))
                        record.Clients.Add(w[1]);
                }
                return record.Clients.Count == 0 ? new Record() : record;
            }

            private static bool IsRunning(string pid)
            {
                int id;
                if (!int.TryParse(pid, out id))
                    return false;
                if (id == processId)
                    return true;
                try
                {
                    return !Process.GetProcessById(id).HasExited;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            public override string ToString()
            {
                var text = new StringBuilder();
                text.AppendFormat("connected {0}\nready {1}\nfocus {2}\n", Connected, Ready, InFocus);
                Clients.ForEach(c => text.AppendFormat("client {0}\n", c));
                return text.ToString();
            }
        }
    }
}
