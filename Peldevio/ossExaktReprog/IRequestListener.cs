/*
 * Abstracts a request/response exchange. A disposable listener with a base Uri returns requests
 * from Listen, and each response takes a status code and length, exposes a body stream, and is
 * closed.
 */
using System;
using System.IO;

namespace Peldevio.ossExaktReprog
{
    public interface IRequest
    {
        Uri Uri { get; }
        IResponse Response { get; }
    }

    public interface IResponse
    {
        int StatusCode { set; }
        long ContentLength { set; }
        Stream Stream { get; }

        void Close();
    }

    public interface IRequestListener : IDisposable
    {
        Uri BaseUri { get; }
        IRequest Listen();
    }

    public interface IServerResource
    {
        Stream CreateStream();
    }
}
