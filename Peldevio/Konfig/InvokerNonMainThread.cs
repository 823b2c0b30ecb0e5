/*
 * Runs queued delegates one at a time, in queue order, on a single dedicated background thread,
 * plus a helper that queues a call only when the caller is not already on the invoker's thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Peldevio.Konfig
{
    public static class InvokerExtensions
    {
        /// <summary>
        /// Returns true when the call was queued; false means the caller is already on the
        /// invoker's thread and should run the work itself.
        /// </summary>
        public static bool TryBeginInvoke(this IInvoker aInvoker, Delegate aDelegate, params object[] aArgs)
        {
            if (aInvoker.InvokeRequired)
            {
                aInvoker.BeginInvoke(aDelegate, aArgs);
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    public class InvokerNonMainThread : IInvoker
    {
        private object iLock;
        private ManualResetEvent iHasItems;
        private Queue<Action> iQueue;
        private Thread iThread;

        public InvokerNonMainThread()
        {
            iLock = new object();
            iHasItems = new ManualResetEvent(false);
            iQueue = new Queue<Action>();

            iThread = new Thread(Run);
            // As a background thread it does not keep the process alive at exit.
            iThread.IsBackground = true;
            iThread.Name = "NonMainThread";
            iThread.Start();
        }

        public bool InvokeRequired
        {
            get
            {
                return !(Thread.CurrentThread.ManagedThreadId == iThread.ManagedThreadId);
            }
        }

        public void BeginInvoke(Delegate aDelegate, params object[] aArgs)
        {
            lock (iLock)
            {
                iQueue.Enqueue(() =>
                {
                    aDelegate.DynamicInvoke(aArgs);
                });
                iHasItems.Set();
            }
        }

        private void Run()
        {
            while (true)
            {
                iHasItems.WaitOne();

                Action action;
                lock (iLock)
                {
                    action = iQueue.Dequeue();
                    // Resetting only once the queue is empty, under the same lock as Enqueue,
                    // means a newly queued item always leaves the event set.
                    if (iQueue.Count == 0)
                    {
                        iHasItems.Reset();
                    }
                }

                // Work runs outside the lock, so it may queue further items without blocking.
                action.Invoke();
            }
        }
    }
}
