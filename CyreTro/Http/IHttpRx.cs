/*
 * Describes a received HTTP request: its method, path, query and protocol, its headers with
 * several values each, and a body stream.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace CyreTro.Http
{
    interface IHttpRx
    {
        string Method { get; }
        string Path { get; }
        string Query { get; }
        string Protocol { get; }
        IDictionary<string, string[]> Headers { get; }
        System.IO.Stream Stream { get; }
        void Join(Action aCallback);
        void Close();
    }
}
