/*
 * IInvoker lets code check InvokeRequired and, when it is true, pass a delegate with its arguments
 * to BeginInvoke so it runs on the invoker's thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Peldevio.Konfig
{
    public interface IInvoker
    {
        bool InvokeRequired { get; }
        void BeginInvoke(Delegate aDelegate, params object[] aArgs);
    }
}
