/*
 * Serves file-backed, byte-array and string resources over HTTP, each at a URI the server
 * generates. Server runs a background thread that takes requests from an IRequestListener and
 * starts a thread per request. Each request thread looks the request URI up in a lock-guarded
 * table filled by AddResource, then copies the resource stream into the response, or answers 404
 * when the URI is unknown. Two listeners plug in: one wraps HttpListener, the other accepts raw
 * TCP connections. The TCP listener parses a GET request line itself and writes an HTTP/1.0 reply
 * only when the response is closed. A null from Listen means no request, which lets the listening
 * loop notice disposal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Peldevio.ossExaktReprog
{
	/// <summary>
	/// Opens the file anew for each request, so every request gets its own stream starting at byte
	/// 0. The file's contents are read when served, not when the resource is added.
	/// </summary>
	public class ServerResourceFile : IServerResource
    {
		public ServerResourceFile(string aPath)
        {
            iPath = aPath;
		}

        public Stream CreateStream()
        {
            return File.OpenRead(iPath);
        }

        private string iPath;
	}

    public class ServerResourceBinary : IServerResource
    {
        public ServerResourceBinary(byte[] aData)
        {
            iData = aData;
        }

        public Stream CreateStream()
        {
            // Each request gets its own stream over the same array, with no copy made.
            return new MemoryStream(iData);
        }

        private byte[] iData;
    }

    public class ServerResourceString : IServerResource
    {
        public ServerResourceString(string aString)
        {
            iString = aString;
        }

        public Stream CreateStream()
        {
            // The string is encoded to UTF-8 again on every request.
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(iString));
        }

        private string iString;
    }

	public class Server : IDisposable
    {
		public Server(IRequestListener aListener)
        {
            iLock = new object();
            iDisposed = false;
            iListener = aListener;
            iUriCount = 0;
            iResources = new Dictionary<Uri, IServerResource>();
            // The listening thread starts inside the constructor, so requests can arrive before
            // any resource is added. Those requests find no entry and get 404.
            iThread = new Thread(ListenerThread);
            iThread.Name = "ossExaktReprog.Server.ListenerThread";
            // Background threads do not keep the process alive.
            iThread.IsBackground = true;
            iThread.Start();
		}

        /// <summary>
        /// The flag is set first, so once disposing the listener makes the pending Listen return
        /// null, the loop sees the flag and ends. Join waits for that. Request threads already
        /// running are not waited for.
        /// </summary>
        public void Dispose()
        {
            iDisposed = true;
            iListener.Dispose();
            iThread.Join();
        }

        /// <summary>
        /// Each resource gets the next counter value as its path under the listener's base URI: the
        /// base URI plus "0" for the first, plus "1" for the next. The lock keeps the counter and
        /// the table consistent with request threads reading concurrently. Nothing ever removes an
        /// entry.
        /// </summary>
        public Uri AddResource(IServerResource aResource)
        {
            lock (iLock)
            {
                var uri = new Uri(iListener.BaseUri, iUriCount.ToString());
                iUriCount++;
                iResources.Add(uri, aResource);
                return uri;
            }
        }

        private void ListenerThread()
        {
            // A null from Listen carries no request. The loop only checks the disposed flag again.
            while (!iDisposed)
            {
                var request = iListener.Listen();
                if (request != null)
                {
                    // One thread per request, so a slow client does not hold up accepting others.
                    // The request object travels as the thread's start argument.
                    new Thread(RequestThread) { Name = "ossExaktReprog.Server.RequestThread", IsBackground = true }.Start(request);
                }
            }
        }

        private void RequestThread(object aContext)
        {
            var request = aContext as IRequest;
            // On a TCP request, reading Response is what reads and parses the request from the
            // socket. Null means it was not a usable GET or the client reset the connection; in
            // the bad-request case, the TCP request has already sent its own 500 and closed. The
            // Uri read below then returns the stored value.
            var response = request.Response;
            if (response == null)
            {
                return;
            }
            try
            {
                IServerResource resource;
                lock (iLock)
                {
                    // The whole URI must match a key. With the TCP listener the URI is rebuilt
                    // from the base URI, so only the path matters. An unknown key throws
                    // KeyNotFoundException, which the 404 branch catches.
                    resource = iResources[request.Uri];
                }
                using (var stream = resource.CreateStream())
                {
                    // Status and length are set before any body byte is written. HttpListener
                    // fixes its headers once writing starts, and the TCP response builds its
                    // header from these values on Close.
                    response.StatusCode = 200;
                    response.ContentLength = stream.Length;
                    int blockSize = 16 * 1024;
                    byte[] block = new byte[blockSize];
                    // The copy is planned from the stream length: n full 16 KiB blocks, then a
                    // remainder of m bytes. For a 40,000-byte stream, n = 2 and m = 40000 - 32768
                    // = 7232.
                    int n = (int)(stream.Length / blockSize);
                    int m = (int)(stream.Length % blockSize);
                    for (int i = 0; i < n; i++)
                    {
                        stream.Read(block, 0, blockSize);
                        response.Stream.Write(block, 0, blockSize);
                    }
                    // Runs even when m is 0, in which case it writes nothing.
                    stream.Read(block, 0, m);
                    response.Stream.Write(block, 0, m);
                    response.Close();
                }
            }
            catch (KeyNotFoundException)
            {
                // invalid URI , return 404
                var bytes = System.Text.Encoding.UTF8.GetBytes("<html><body><h1>Not Found</h1></body></html>");
                // The 44-byte page body matches the length set on the next line.
                response.StatusCode = 404;
                response.ContentLength = bytes.Length;
                response.Stream.Write(bytes, 0, bytes.Length);
                response.Close();
            }
            catch (Exception)
            {
                // The client dropped the connection or the resource could not be read: the
                // connection is closed with nothing more sent.
                try { response.Close(); } catch (Exception) { }
            }
		}

        /// <summary>
        /// Guards iUriCount and iResources, which are shared between AddResource callers and
        /// request threads.
        /// </summary>
        private object iLock;
        /// <summary>
        /// Set by Dispose and read by the listening thread between Listen calls.
        /// </summary>
        private bool iDisposed;
        private IRequestListener iListener;
        private UInt32 iUriCount;
        private Dictionary<Uri, IServerResource> iResources;
        private Thread iThread;
    }

    /// <summary>
    /// Adapts an HttpListener context. Uri is the full URL HttpListener reports for the request, so
    /// its host must match the text used in the base URI for the lookup to succeed.
    /// </summary>
    class RequestHttpListener : IRequest
    {
        public RequestHttpListener(System.Net.HttpListenerContext aContext)
        {
            iContext = aContext;
        }

        public Uri Uri { get { return iContext.Request.Url; } }
        /// <summary>
        /// A new wrapper is built on each read, but every wrapper shares the one underlying
        /// HttpListenerResponse. The result is never null.
        /// </summary>
        public IResponse Response { get { return new ResponseHttpListener(iContext.Response); } }

        System.Net.HttpListenerContext iContext;
    }

    class ResponseHttpListener : IResponse
    {
        public ResponseHttpListener(System.Net.HttpListenerResponse aResponse)
        {
            iResponse = aResponse;
        }

        public int StatusCode { set { iResponse.StatusCode = value; } }
        public long ContentLength { set { iResponse.ContentLength64 = value; } }
        public Stream Stream { get { return iResponse.OutputStream; } }
        public void Close() { iResponse.Close(); }

        private System.Net.HttpListenerResponse iResponse;
    }

	public class RequestListenerHttpListener : IRequestListener, IDisposable
    {
        public RequestListenerHttpListener(string aIpAddress, int aPort)
        {
            // The base URI doubles as the HttpListener prefix, which ends in the slash a prefix
            // needs. Only requests under this host and port are delivered.
            iBaseUri = new Uri(String.Format("http://{0}:{1}/", aIpAddress, aPort));
            iListener = new System.Net.HttpListener();
            iListener.Prefixes.Add(iBaseUri.AbsoluteUri);
            iListener.Start();
        }
		
        public void Dispose()
        {
            // Stop ends listening and Abort closes the listener. A GetContext blocked on the
            // listening thread then throws, and Listen turns that into null.
            iListener.Stop();
            iListener.Abort();
        }
        public Uri BaseUri { get { return iBaseUri; } }
        public IRequest Listen()
        {
            try
            {
                var context = iListener.GetContext();
                return new RequestHttpListener(context);
            }
            catch (Exception e)
            {
                // These exception types signal a stopped or closed listener. They are treated as
                // no request, so the loop re-checks the disposed flag. Any other exception
                // propagates out of the listening thread.
                if (e is ObjectDisposedException || e is InvalidOperationException || e is System.Net.HttpListenerException)
                {
                    return null;
                }
                throw;
            }
        }

        private Uri iBaseUri;
        private System.Net.HttpListener iListener;
    }

    /// <summary>
    /// Parses lazily: the first read of Uri or Response consumes the socket. After that, iClient is
    /// null and both properties return the stored values.
    /// </summary>
    class RequestTcpListener : IRequest
    {
        public RequestTcpListener(System.Net.Sockets.TcpClient aClient, Uri aBaseUri)
        {
            iClient = aClient;
            iBaseUri = aBaseUri;
        }

        public Uri Uri { get { GetData(); return iUri; } }
        public IResponse Response { get { GetData(); return iResponse; } }

        /// <summary>
        /// Reads the socket in 1 KiB chunks until one of three things happens: the blank line
        /// ending the headers appears, the client stops sending, or more than 8192 bytes have
        /// arrived. A GET request line yields a URI and a response that takes over the socket.
        /// Anything else gets a bare 500 reply, the socket is closed, and Response stays null.
        /// </summary>
        private void GetData()
        {
            if (iClient == null)
            {
                return;
            }

            var stream = iClient.GetStream();
            var memory = new MemoryStream();
            byte[] request = null;

            do
            {
                var buffer = new byte[1024];
                int readLength;
                try
                {
                    readLength = stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    // The client reset the connection: there is no request to answer.
                    iClient.Close();
                    iClient = null;
                    return;
                }
                if (readLength == 0)
                {
                    break;
                }
                memory.Write(buffer, 0, readLength);
                // The whole buffer so far is copied and rescanned on every pass, so a terminator
                // split across two reads is still found.
                var bytes = memory.ToArray();

                // don't let a request get too large
                if (bytes.Length > 8192)
                {
                    // Past the size limit, the loop stops with request still null, which leads to
                    // the 500 reply below.
                    break;
                }

                // if we find the end of this request, we have a request
                var requestLength = RequestLength(bytes);
                if (requestLength != -1)
                {
                    request = new byte[requestLength];
                    // Bytes after the blank line are dropped.
                    Array.Copy(bytes, request, requestLength);
                    break;
                }
            }
            while (true);

            if (request != null)
            {
                // this should be a GET request followed by an empty line
                var requestString = System.Text.Encoding.UTF8.GetString(request);
                var lines = requestString.Split(new string[] { "\r\n" }, StringSplitOptions.None);
                // The request line must split into exactly three space-separated words, such as
                // GET, the path and the protocol version. The method is compared
                // case-insensitively via ToUpper.
                var words = lines[0].Split(new char[] { ' ' });

                if (words.Length == 3 && words[0].ToUpper() == "GET")
                {
                    // The path is resolved against the base URI, so the host and port always come
                    // from the listener, not the client. A path of /3 becomes the base URI plus 3,
                    // the same form AddResource generates.
                    iUri = new Uri(iBaseUri, words[1]);
                    // The socket now belongs to the response, which closes it on Close. Clearing
                    // iClient also makes later GetData calls return at once.
                    iResponse = new ResponseTcpListener(iClient);
                    iClient = null;
                    return;
                }
            }

            // bad request
            iUri = new Uri(iBaseUri, "");
            iResponse = null;
            var response = String.Format("HTTP/1.0 500 Internal Server Error\r\n\r\n");
            var bytes2 = System.Text.Encoding.UTF8.GetBytes(response);
            stream.Write(bytes2, 0, bytes2.Length);
            iClient.Close();
            iClient = null;
        }

        int RequestLength(byte[] aRequest)
        {
            // Looks for the first CR LF CR LF (13, 10, 13, 10) and returns the length up to and
            // including it. For "GET / HTTP/1.0" followed by that sequence (18 bytes), the match
            // starts at index 14 and 18 is returned. It returns -1 until the sequence arrives, and
            // also for arrays shorter than 4.
            for (int i = 0; i < aRequest.Length - 3; i++)
            {
                if ((aRequest[i] == 13) && (aRequest[i+1] == 10) && (aRequest[i+2] == 13) && (aRequest[i+3] == 10))
                {
                    return i + 4;
                }
            }
            return -1;
        }
        
        private System.Net.Sockets.TcpClient iClient;
        private Uri iBaseUri;
        private Uri iUri;
        private IResponse iResponse;
    }

    /// <summary>
    /// Buffers the whole body in memory. The status line, Content-Length header and body reach the
    /// client only when Close runs.
    /// </summary>
    class ResponseTcpListener : IResponse
    {
        public ResponseTcpListener(System.Net.Sockets.TcpClient aClient)
        {
            iClient = aClient;
            iStream = new MemoryStream();
        }

        public int StatusCode { set { iStatusCode = value; } }
        public long ContentLength { set { iContentLength = value; } }
        public Stream Stream { get { return iStream; } }
        public void Close()
        {
            string reason;
            if (iStatusCode == 200)
            {
                reason = "OK";
            }
            else if (iStatusCode == 404)
            {
                reason = "Not Found";
            }
            else
            {
                // Only 200 and 404 have reason texts. Any other status throws here, before
                // anything is written.
                throw new InvalidOperationException();
            }

            // The header uses the ContentLength the caller set, not the buffered length, so the
            // two must agree. For example, status 404 with length 44 gives a "404 Not Found"
            // status line, a Content-Length: 44 line, then a blank line.
            var header = String.Format("HTTP/1.0 {0} {1}\r\nContent-Length: {2}\r\n\r\n", iStatusCode, reason, iContentLength);
            var bytes = System.Text.Encoding.UTF8.GetBytes(header);
            var bytes2 = iStream.ToArray();

            try
            {
                var stream = iClient.GetStream();
                stream.Write(bytes, 0, bytes.Length);
                stream.Write(bytes2, 0, bytes2.Length);
            }
            catch (IOException)
            {
                // The client went away: there is no one left to answer.
            }
            finally
            {
                // The socket is closed whether or not the write succeeded, so each connection
                // carries exactly one request.
                iClient.Close();
            }
        }

        private System.Net.Sockets.TcpClient iClient;
        private int iStatusCode;
        private long iContentLength;
        private MemoryStream iStream;
    }

    public class RequestListenerTcpListener : IRequestListener, IDisposable
    {
        public RequestListenerTcpListener(string aIpAddress, UInt32 aPort)
        {
            iBaseUri = new Uri(String.Format("http://{0}:{1}/", aIpAddress, aPort));
            // Binding uses IPAddress.Parse, so the address must be a literal IP address rather
            // than a host name.
            iListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(aIpAddress), (int)aPort);
            // The argument sets the backlog: how many pending connections may wait to be accepted.
            iListener.Start(100);
        }

        public void Dispose()
        {
            // Closing the listening socket makes a blocked AcceptTcpClient throw, which Listen
            // turns into null.
            iListener.Stop();
        }

        public Uri BaseUri { get { return iBaseUri; } }
        public IRequest Listen()
        {
            try
            {
                var client = iListener.AcceptTcpClient();
                return new RequestTcpListener(client, iBaseUri);
            }
            catch
            {
                return null;
            }
        }

        private Uri iBaseUri;
        private System.Net.Sockets.TcpListener iListener;
    }
}
