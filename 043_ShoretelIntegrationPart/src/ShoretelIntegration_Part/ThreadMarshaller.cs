using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using FenlarioTelephonyApi;
using Microsoft.Practices.EnterpriseLibrary.Logging;

namespace ShoretelIntegration_Part
{
    /// <summary>
    /// The ShoreTel part's own thread: work handed to Invoke runs there, one item at a time, and
    /// the headsets are opened and closed there through FenlarioTelephonyApi. Shutdown releases
    /// the headsets, ends the thread and signals.
    /// </summary>
    internal class ThreadMarshaller
    {
        private readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        private readonly List<ITelephonyDevice> headsets = new List<ITelephonyDevice>();
        private readonly Thread thread;
        private bool alwaysOnTop;

        /// <summary>Starts the thread; setupComplete is signalled once it runs.</summary>
        public ThreadMarshaller(AutoResetEvent setupComplete)
        {
            thread = new Thread(() =>
            {
                setupComplete.Set();
                foreach (Action item in work.GetConsumingEnumerable())
                {
                    item();
                }
            }) { IsBackground = true, Name = "ShoreTel" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        /// <summary>Runs the method on this marshaller's thread and returns its result; its exception is thrown here.</summary>
        public object Invoke(Delegate method, params object[] args)
        {
            if (Thread.CurrentThread == thread)
            {
                return method.DynamicInvoke(args);
            }
            object result = null;
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                work.Add(() =>
                {
                    try
                    {
                        result = method.DynamicInvoke(args);
                    }
                    catch (TargetInvocationException e)
                    {
                        error = e.InnerException;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.WaitOne();
            }
            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
            return result;
        }

        /// <summary>Whether the softphone is to be kept on top of other windows: set while the part is in focus.</summary>
        public void SetAlwaysOnTop(bool value)
        {
            alwaysOnTop = value;
            Logger.Write($"ShoreTel: always on top {alwaysOnTop}");
        }

        /// <summary>Opens the headset (its first path the main collection) and keeps it.</summary>
        public void DeviceAdded(List<string> usbDevicePaths)
        {
            ITelephonyDevice device = new TelephonyDeviceFactory().CreateInstance(usbDevicePaths[0], usbDevicePaths.Skip(1).ToArray(), null);
            if (device == null)
            {
                Logger.Write($"ShoreTel: no telephony headset at {usbDevicePaths[0]}");
                return;
            }
            headsets.Add(device);
            Logger.Write($"ShoreTel: headset {device.Name} opened at {device.UsbDevicePath}");
        }

        /// <summary>Closes the headsets opened at these paths.</summary>
        public void DeviceRemoved(List<string> usbDevicePaths)
        {
            foreach (ITelephonyDevice device in headsets.Where(h => usbDevicePaths.Contains(h.UsbDevicePath)).ToList())
            {
                headsets.Remove(device);
                Logger.Write($"ShoreTel: headset {device.Name} closed");
                device.Dispose();
            }
        }

        /// <summary>Closes every headset, ends the thread once the current work is done and signals teardownComplete.</summary>
        public void Shutdown(AutoResetEvent teardownComplete)
        {
            DeviceRemoved(headsets.Select(h => h.UsbDevicePath).ToList());
            work.CompleteAdding();
            Logger.Write("ShoreTel: thread ends");
            teardownComplete.Set();
        }
    }
}
