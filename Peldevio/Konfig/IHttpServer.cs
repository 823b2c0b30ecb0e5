/*
 * IHttpServer maps a filename to a URI and raises EventUriChanged when those URIs change.
 */
using System;
using System.Net.Sockets;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IHttpServer : IDisposable
        {
            string GetUri(string aFilename);

            event EventHandler<EventArgs> EventUriChanged;
        }
    }
}
