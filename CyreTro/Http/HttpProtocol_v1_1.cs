/*
 * Declares interfaces with no behaviour. A parser delivers each received request to a callback as
 * an IHttpRx. A session handler is given that request together with an IHttpTxHandler that exposes
 * the status line, headers and body stream. The receive and send sides each have a stream contract
 * that can be closed.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;

using CyreTro.Tcp;

namespace CyreTro.Http
{
    interface IHttpRxParser
    {
        void Read(Action<IHttpRx> aCallback);
    }

    interface IHttpRxStream
    {
        void StreamClose();
    }

    interface IHttpSessionHandler
    {
        void Process(IHttpRx aRequest, IHttpTxHandler aResponseHandler, CancellationToken aCancellationToken, Action aCallback);
    }

    public interface IHttpTxStream
    {
        void StreamClose();
        void StreamFlush();
        void StreamWrite(byte[] aBuffer, int aOffset, int aCount);
    }

    public interface IHttpTxHandler
    {
        int StatusCode { get; set; }
        string ReasonPhrase { get; set; }
        string Protocol { get; set; }
        IDictionary<string, string[]> Headers { get; }
        Stream Stream { get; }
        void Join(Action aCallback);
        void Close();
    }
}
