/*
 * Wraps a WPF Dispatcher so callers can check whether they are off its thread and queue a delegate
 * to run asynchronously on it.
 */
using System;
using System.Windows.Threading;

namespace Peldevio.Konfig
{
    public class Invoker : IInvoker
    {
        private Dispatcher iDispatcher;

        public Invoker(Dispatcher aDispatcher)
            : base()
        {
            iDispatcher = aDispatcher;
        }

        public bool InvokeRequired
        {
            get { return !iDispatcher.CheckAccess(); }
        }

        public void BeginInvoke(Delegate aDelegate, params object[] aArgs)
        {
            iDispatcher.BeginInvoke(aDelegate, aArgs);
        }

    }
}
