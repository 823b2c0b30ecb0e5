using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Peldevio.Konfig
{
    public class ExaktTaskQueue : IDisposable
    {
        private object iLock;
        private bool iDisposing;

        private List<Task> iTasks;
        private System.Threading.CancellationTokenSource iCancel;

        public ExaktTaskQueue()
        {
            iLock = new object();
            iDisposing = false;
            iTasks = new List<Task>();

            iCancel = new System.Threading.CancellationTokenSource();
        }

        public void Dispose()
        {
            List<Task> tasks = null;

            lock (iLock)
            {
                iDisposing = true;

                iCancel.Cancel();

                // take a internal copy of the list of tasks
                tasks = new List<Task>(iTasks);
            }

            try
            {
                // wait on the copy of the list as it cannot then change on us
                Task.WaitAll(tasks.ToArray());
            }
            catch (AggregateException e)
            {
                e = e.Flatten();

                // check for any exception we cannot ignore
                if (e.InnerExceptions.Where(x => x is OperationCanceledException).Count() < e.InnerExceptions.Count)
                    throw;
            }
        }

        public Task ScheduleTask(Action aAction)
        {
            lock (iLock)
            {
                // return a dummy task if a dispose has started to stop any more tasks being scheduled
                // code is still expecting a task so must return one
                if (iDisposing)
                    return Task.Factory.StartNew(() => { });

                Task task = iTasks.Count > 0 ? iTasks.Last().ContinueWith(t => aAction(), iCancel.Token) : Task.Factory.StartNew(() => aAction(), iCancel.Token);

                // add to a queue of task in case we need to cancel them at shutdown
                iTasks.Add(task);

                // ensure that any copmleted task is removed from the queue
                task.ContinueWith(t => { lock (iLock) { iTasks.Remove(t); } });

                return task;
            }
        }
    }
}
