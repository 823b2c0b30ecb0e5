/*
 * Runs one device operation and waits for it to finish by following the device's status changes.
 * Run subscribes to the status event and starts the operation through a delegate. It then reads
 * queued statuses, first until busy and then until not busy. The handler and Run share a
 * lock-guarded queue, and a semaphore counts its entries. Subclasses fix the delegate and message.
 */
using System;
using System.Threading;
using System.Collections.Generic;


namespace Peldevio.ossExaktReprog
{
    public class Task : ITask, IDisposable
    {
        private IDevice iDevice;
        private Action<IDevice> iFunc;
        private String iConsoleText;

        private Object iLock;
        /// <summary>
        /// Counts the queued statuses. It starts at zero so that Run blocks until the handler
        /// releases it, and a release past 100 unconsumed entries throws.
        /// </summary>
        private Semaphore iSema;
        private Queue<EDeviceStatus> iStatusChanges;

        public Task(IDevice aDevice,
                    Action<IDevice> aFunc,
                    String aConsoleText)
        {
            iDevice = aDevice;
            iFunc = aFunc;
            iConsoleText = aConsoleText;

            iLock = new Object();
            iSema = new Semaphore(0, 100);
            iStatusChanges = new Queue<EDeviceStatus>();
        }

        /// <summary>
        /// Only the semaphore is closed here, because Run removes the event subscription itself.
        /// </summary>
        public void Dispose()
        {
            iSema.Close();
        }

        public void Run(IConsole aConsole)
        {
            // Subscribing before the operation starts means that status changes raised during or
            // right after the call are queued rather than lost.
            iDevice.EventStatusChanged += StatusChanged;

            aConsole.WriteLine(iConsoleText);

            try
            {
                iFunc(iDevice);

                aConsole.WriteLine(iConsoleText + "...in progress");
            }
            catch (Exception)
            {
                // If the start call throws, the handler is removed and the original exception is
                // rethrown with its stack trace.
                iDevice.EventStatusChanged -= StatusChanged;
                aConsole.WriteLine(iConsoleText + "...failed");

                throw;
            }

            EDeviceStatus status;
            // Phase one logs and skips every status until the first busy, which confirms that the
            // operation has begun.
            while (true)
            {
                iSema.WaitOne();

                lock (iLock)
                {
                    status = iStatusChanges.Dequeue();
                    aConsole.WriteLine("Connection status: " + status);
                    if (status == EDeviceStatus.eBusy)
                    {
                        break;
                    }
                }
            }

            // Now we're in progress
            EDeviceStatus endStatus = EDeviceStatus.eBusy;
            // Phase two waits for the first status other than busy, which marks the end of the
            // operation.
            while (true)
            {
                iSema.WaitOne();

                lock (iLock)
                {
                    endStatus = iStatusChanges.Dequeue();
                    aConsole.WriteLine("Connection status: " + endStatus);
                    if (endStatus != EDeviceStatus.eBusy)
                    {
                        break;
                    }
                }
            }

            // Only ready-with-error raises an exception, and plain ready leads to the ok message.
            iDevice.EventStatusChanged -= StatusChanged;

            if (endStatus == EDeviceStatus.eReadyError)
            {
                throw new TaskFailedException();
            }

            aConsole.WriteLine(iConsoleText + "...ok");
        }

        /// <summary>
        /// The handler records the device's current Status when the event fires and ignores the
        /// event arguments. Holding the lock keeps each enqueue paired with its release against
        /// Run's dequeue.
        /// </summary>
        private void StatusChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                iStatusChanges.Enqueue(iDevice.Status);
                iSema.Release();
            }
        }
    }

    public class TaskReprogMainIntoMain : Task
    {
        public TaskReprogMainIntoMain(IDevice aDevice,
                                     Uri aUri) :
            base(aDevice, d => d.ReprogramMain(aUri),
                 "Reprogramming main into main...")
        {
        }
    }

    public class TaskReprogFallbackIntoFallback : Task
    {
        public TaskReprogFallbackIntoFallback(IDevice aDevice,
                                             Uri aUri) :
            base(aDevice, d => d.ReprogramFallback(aUri),
                 "Reprogramming fallback into fallback...")
        {
        }
    }

    /// <summary>
    /// Uses ReprogramMain, the same device call as the main-into-main task, and differs only in its
    /// message.
    /// </summary>
    public class TaskReprogFallbackIntoMain : Task
    {
        public TaskReprogFallbackIntoMain(IDevice aDevice,
                                         Uri aUri) :
            base(aDevice, d => d.ReprogramMain(aUri),
                 "Patching fallback into main...")
        {
        }
    }

    public class TaskReprogCoefficients : Task
    {
        public TaskReprogCoefficients(IDevice aDevice,
                                     Uri aUri) :
            base(aDevice, d => d.ReprogramCoefficients(aUri),
                "Reprogramming coefficients...")
        {
        }
    }

    public class TaskReprogEq : Task
    {
        public TaskReprogEq(IDevice aDevice,
                           Uri aUri) :
            base(aDevice, d => d.ReprogramEq(aUri), "Reprogramming eq...")
        {
        }
    }
}
