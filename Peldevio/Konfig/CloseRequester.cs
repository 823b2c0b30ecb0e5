/*
 * Gathers a response from every registered listener before an application close proceeds. Each
 * Request builds a CloseRequest that calls all current listeners at once; each listener answers
 * through SetResponse, which is marshalled onto the main invoker, and when the last answer arrives
 * aComplete runs there. Any Cancel answer makes the overall response Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldevio.Konfig
{
    public class CloseRequester : ICloseRequester
    {
        private object iLock;
        private List<Action<ICloseRequest>> iListeners;
        
        public CloseRequester()
        {
            iLock = new object();
            iListeners = new List<Action<ICloseRequest>>();
        }

        public ICloseRequest Request(Action aComplete, IInvoker aInvoker)
        {
            lock (iLock)
            {
                // AddListener waits until the new request has called every listener, so the count
                // and the calls see the same list.
                return new CloseRequest(iListeners, aComplete, aInvoker);
            }
        }

        public void AddListener(Action<ICloseRequest> aListener)
        {
            lock (iLock)
            {
                iListeners.Add(aListener);
            }
        }
    }

    public class CloseRequest : ICloseRequest
    {
        private readonly IInvoker iInvokerMain;
        private readonly Action iComplete;
        private readonly int iExpectedResponseCount;
        private readonly List<CloseResponse> iResponses;

        public CloseRequest(IEnumerable<Action<ICloseRequest>> aListeners, Action aComplete, IInvoker aInvokerMain)
        {
            // Must be created on the main thread; each listener is expected to call SetResponse
            // exactly once, as the expected count is fixed here.
            Assert.Check(!aInvokerMain.InvokeRequired);
            iInvokerMain = aInvokerMain;
            iComplete = aComplete;

            iExpectedResponseCount = aListeners.Count();
            iResponses = new List<CloseResponse>();
            foreach (var listener in aListeners)
            {
                listener.Invoke(this);
            }
        }

        public bool IsComplete
        {
            get
            {
                Assert.Check(!iInvokerMain.InvokeRequired);
                // With no listeners this is true at once.
                return iResponses.Count() == iExpectedResponseCount;
            }
        }

        public CloseResponse Response
        {
            get
            {
                Assert.Check(!iInvokerMain.InvokeRequired && IsComplete);
                // Example: answers Allow, Cancel, Allow give Cancel; only all Allow gives Allow.
                if (iResponses.Any(r => r == CloseResponse.Cancel))
                {
                    return CloseResponse.Cancel;
                }
                return CloseResponse.Allow;
            }
        }

        public void SetResponse(CloseResponse aResponse)
        {
            // Responses are added only on the main thread, so iResponses needs no lock; a further
            // answer after completion trips the assert.
            iInvokerMain.BeginInvoke(
                new Action(() =>
                {
                    Assert.Check(!IsComplete);
                    iResponses.Add(aResponse);
                    if (IsComplete)
                    {
                        iComplete();
                    }
                })
            );
        }
    }
}
