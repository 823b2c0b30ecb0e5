/*
 * Serves HTTP/1.x on connections handed in by a TcpServer. Process reads a block of header lines,
 * HttpRx.Parse turns them into a request or an error status, and the IHttpSessionHandler fills an
 * HttpTx response and then signals through a callback. That callback runs Complete at most once:
 * it drains any unread request body, finishes the response, closes the connection unless both
 * sides allow reuse, and then hands control back through the TCP layer's callback. HttpTx keeps
 * all response state under one lock and writes the status line and headers lazily, choosing
 * Content-Length, chunked or close-delimited framing at that moment. HttpTxStreamAdapter exposes
 * the response body as a write-only Stream that forwards to HttpTx.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using CyreTro.Tcp;

namespace CyreTro.Http
{
    // HTTP/1.1 server: runs a TcpServer and, on each connection, parses requests and writes responses
    // for an IHttpSessionHandler, one request after another while the connection is kept alive.

    class HttpServer : ITcpSessionHandler, IDisposable
    {
        /// <summary>
        /// Shared by every connection of this server; it is handed each parsed request together
        /// with its response.
        /// </summary>
        readonly IHttpSessionHandler iHttpSessionHandler;
        /// <summary>
        /// Given this object as its session handler, so connections it accepts come back through
        /// Process.
        /// </summary>
        readonly TcpServer iTcpServer;

        public HttpServer(IPAddress aAddress, uint aPort, uint aMaxConnections, IHttpSessionHandler aHttpSessionHandler)
        {
            iHttpSessionHandler = aHttpSessionHandler;
            iTcpServer = new TcpServer(aAddress.ToString(), aPort, aMaxConnections, this);
        }

        /// <summary>
        /// Read from the TcpServer rather than from the constructor argument, so callers see the
        /// port the TCP server reports.
        /// </summary>
        public uint Port
        {
            get
            {
                return (iTcpServer.Port);
            }
        }

        /// <summary>
        /// Suspend and Resume only forward to the TcpServer; no HTTP state is kept here.
        /// </summary>
        public void Suspend()
        {
            iTcpServer.Suspend();
        }

        public void Resume()
        {
            iTcpServer.Resume();
        }

        public ITcpSessionDiagnostics[] GetTcpDiagnostics()
        {
            return (iTcpServer.GetDiagnostics());
        }

        #region ITcpSessionHandler Members

        /// <summary>
        /// Each path below ends by calling aCallback once: at end of stream, after an error reply,
        /// or from Complete when the handler signals that it is done.
        /// </summary>
        public void Process(ITcpStream aStream, Action aCallback)
        {
            aStream.ReadHeaders(aLines =>
            {
                // Copied into a list so Parse can index the request line and the header lines and
                // check the count.
                List<string> lines = new List<string>(aLines);

                if (lines.Count == 0)
                {
                    // End of stream
                    aCallback();
                    return;
                }

                HttpRx request;
                // Parse returns 200 with a request, or an error status with the request null; in
                // that case a minimal reply is written and the connection is closed.
                int status = HttpRx.Parse(aStream, lines, out request);

                if (request == null)
                {
                    WriteError(aStream, status);
                    aCallback();
                    return;
                }

                // HTTP/1.0 rules out chunked framing and HEAD suppresses the body;
                // request.KeepAlive is only the starting value, which the response may later turn
                // off.
                HttpTx response = new HttpTx(aStream, request.Protocol == "HTTP/1.0", request.KeepAlive, request.Method == "HEAD");

                // Guards against both the handler and the catch block below signalling:
                // Interlocked.Exchange lets only the first call run Complete, even from different
                // threads.
                int completed = 0;
                Action callback = () =>
                {
                    if (Interlocked.Exchange(ref completed, 1) == 0)
                    {
                        Complete(aStream, request, response, aCallback);
                    }
                };

                // If the handler throws synchronously, the response is marked failed and completed
                // through the same guarded callback, so a handler that already signalled before
                // throwing is not completed twice.
                try
                {
                    iHttpSessionHandler.Process(request, response, aStream.CancellationToken, callback);
                }
                catch (Exception)
                {
                    response.Fail();
                    callback();
                }
            });
        }

        #endregion

        /// <summary>
        /// The request body is drained before the response is closed. The connection stays open
        /// only if the response still allows keep-alive and the request reports its body complete.
        /// </summary>
        static void Complete(ITcpStream aStream, HttpRx aRequest, HttpTx aResponse, Action aCallback)
        {
            try
            {
                aRequest.Close(); // skip any of the body the app did not read
                aResponse.Close();
                if (!aResponse.KeepAlive || !aRequest.Complete)
                {
                    aStream.Close();
                }
            }
            catch (Exception)
            {
                // A failure while draining or finishing leaves the stream in an unknown state, so
                // it is closed; aCallback still runs afterwards.
                aStream.Close();
            }
            aCallback();
        }

        /// <summary>
        /// Writes a bodiless reply and then closes the stream, so no further request on this
        /// connection is parsed. For 411 the status line is 'HTTP/1.1 411 Length Required'.
        /// </summary>
        static void WriteError(ITcpStream aStream, int aStatusCode)
        {
            aStream.WriteLineCrLf(String.Format("HTTP/1.1 {0} {1}", aStatusCode, HttpTx.DefaultReasonPhrase(aStatusCode)), HttpTx.kHeaderEncoding);
            aStream.WriteLineCrLf("Content-Length: 0", HttpTx.kHeaderEncoding);
            aStream.WriteLineCrLf("Connection: close", HttpTx.kHeaderEncoding);
            aStream.WriteLineCrLf(String.Empty, HttpTx.kHeaderEncoding);
            aStream.Flush();
            aStream.Close();
        }

        #region IDisposable Members

        public void Dispose()
        {
            iTcpServer.Dispose();
        }

        #endregion
    }

    // A request: request line and headers as read, body read through an HttpRxStreamAdapter

    class HttpRx : IHttpRx, IHttpRxStream
    {
        readonly string iMethod;
        readonly string iPath;
        readonly string iQuery;
        readonly string iProtocol;
        readonly IDictionary<string, string[]> iHeaders;
        readonly bool iKeepAlive;
        /// <summary>
        /// Callbacks waiting for the body to end; the list also serves as the lock for
        /// iStreamClosed.
        /// </summary>
        readonly List<Action> iJoins;
        readonly HttpRxStreamAdapter iStream;
        /// <summary>
        /// Set only by the first StreamClose, and read and written only under the iJoins lock.
        /// </summary>
        bool iStreamClosed;

        /// <summary>
        /// Private: requests are created only by Parse once all checks pass. aLength is the body
        /// size from Content-Length, or 0 without it.
        /// </summary>
        HttpRx(ITcpStream aStream, string aMethod, string aPath, string aQuery, string aProtocol, IDictionary<string, string[]> aHeaders, int aLength, bool aKeepAlive)
        {
            iMethod = aMethod;
            iPath = aPath;
            iQuery = aQuery;
            iProtocol = aProtocol;
            iHeaders = aHeaders;
            iKeepAlive = aKeepAlive;
            iJoins = new List<Action>();
            iStream = new HttpRxStreamAdapter(aStream, this, aLength);
        }

        // Parse the request line and headers; gives the status code of the error if they are not acceptable.

        public static int Parse(ITcpStream aStream, IList<string> aLines, out HttpRx aRequest)
        {
            // Stays null unless every check passes, so any early return leaves the caller with no
            // request.
            aRequest = null;

            // Splits on single spaces: 'GET /a?b=1 HTTP/1.1' gives three parts, while a doubled
            // space produces an extra empty part and is rejected.
            string[] parts = aLines[0].Split(' ');
            if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0)
                return (400);

            string method = parts[0];
            string target = parts[1];
            string protocol = parts[2];

            // Any HTTP/1.x version string is accepted; anything else gets 505.
            if (!protocol.StartsWith("HTTP/1.", StringComparison.Ordinal))
                return (505);

            // Absolute form, as sent to proxies: keep the path

            int scheme = target.IndexOf("://", StringComparison.Ordinal);
            if (!target.StartsWith("/", StringComparison.Ordinal) && scheme > 0)
            {
                int slash = target.IndexOf('/', scheme + 3);
                target = (slash < 0) ? "/" : target.Substring(slash);
            }

            // '*' is kept for asterisk-form targets such as OPTIONS *; any other target that does
            // not start with '/' is rejected.
            if (!target.StartsWith("/", StringComparison.Ordinal) && target != "*")
                return (400);

            string path = target;
            string query = String.Empty;
            // Only the first '?' splits: '/a?b?c' gives path '/a' and query 'b?c'. Without one the
            // query is empty.
            int question = target.IndexOf('?');
            if (question >= 0)
            {
                path = target.Substring(0, question);
                query = target.Substring(question + 1);
            }

            // Headers, joining continuation lines and repeated names

            Dictionary<string, List<string>> values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Points at the value list of the latest header, so a folded line can be appended to
            // its final value.
            List<string> last = null;

            for (int i = 1; i < aLines.Count; i++)
            {
                string line = aLines[i];

                // A line starting with a space or tab continues the previous header, so 'X: a'
                // followed by ' b' gives 'a b'. Such a line before any header is a 400.
                if (line[0] == ' ' || line[0] == '\t')
                {
                    if (last == null)
                        return (400);
                    last[last.Count - 1] = last[last.Count - 1] + " " + line.Trim();
                    continue;
                }

                int colon = line.IndexOf(':');
                // colon <= 0 rejects both a line with no colon and one with an empty name.
                if (colon <= 0)
                    return (400);

                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();

                // Names compare case-insensitively, so 'Accept' and 'accept' collect into one list
                // in arrival order. last also moves to this list for a following continuation
                // line.
                if (!values.TryGetValue(name, out last))
                {
                    last = new List<string>();
                    values.Add(name, last);
                }
                last.Add(value);
            }

            // Converted to the string[] shape that Headers exposes, keeping the case-insensitive
            // lookup.
            Dictionary<string, string[]> headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<string>> entry in values)
            {
                headers.Add(entry.Key, entry.Value.ToArray());
            }

            // Body

            if (headers.ContainsKey("Transfer-Encoding"))
                return (411);

            // Any Transfer-Encoding header has already been answered with 411, so the body is
            // framed only by Content-Length and is empty without it.
            int length = 0;
            string[] lengths;
            if (headers.TryGetValue("Content-Length", out lengths))
            {
                foreach (string value in lengths)
                {
                    int l;
                    // NumberStyles.None admits digits only: '+5', '1e3' and '-1' fail, and so does
                    // a value too large for int.
                    if (!int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out l))
                        return (400);
                    // Repeated Content-Length headers must have identical text: '10','10' gives
                    // 10, while '10','11' or '10','010' give 400.
                    if (value != lengths[0])
                        return (400);
                    length = l;
                }
            }

            // Connection

            bool http10 = (protocol == "HTTP/1.0");
            // HTTP/1.0 defaults to closing and other versions to keep-alive. A Connection header
            // can override this, and close wins when both tokens appear.
            bool keepAlive = !http10;
            string[] connection;
            if (headers.TryGetValue("Connection", out connection))
            {
                if (HasToken(connection, "close"))
                    keepAlive = false;
                else if (HasToken(connection, "keep-alive"))
                    keepAlive = true;
            }

            string[] expect;
            // The interim 100 Continue is sent before the handler runs, and only for non-1.0
            // requests that announce a body. The final response follows later on the same stream.
            if (!http10 && length > 0 && headers.TryGetValue("Expect", out expect) && HasToken(expect, "100-continue"))
            {
                aStream.WriteLineCrLf("HTTP/1.1 100 Continue", HttpTx.kHeaderEncoding);
                aStream.WriteLineCrLf(String.Empty, HttpTx.kHeaderEncoding);
                aStream.Flush();
            }

            // The 200 here only means that parsing succeeded; it is not written to the client.
            aRequest = new HttpRx(aStream, method, path, query, protocol, headers, length, keepAlive);
            return (200);
        }

        /// <summary>
        /// Matches comma-separated tokens case-insensitively across all values: 'keep-alive,
        /// Upgrade' contains 'upgrade', but 'closed' does not match 'close'.
        /// </summary>
        internal static bool HasToken(IEnumerable<string> aValues, string aToken)
        {
            foreach (string value in aValues)
            {
                foreach (string token in value.Split(','))
                {
                    if (String.Equals(token.Trim(), aToken, StringComparison.OrdinalIgnoreCase))
                        return (true);
                }
            }
            return (false);
        }

        public bool KeepAlive
        {
            get
            {
                return (iKeepAlive);
            }
        }

        // True if the whole body has been read

        public bool Complete
        {
            get
            {
                // Locked because StreamClose may set the flag from another thread.
                lock (iJoins)
                {
                    return (iStreamClosed);
                }
            }
        }

        #region IHttpRx Members

        public string Method
        {
            get
            {
                return (iMethod);
            }
        }

        public string Path
        {
            get
            {
                return (iPath);
            }
        }

        public string Query
        {
            get
            {
                return (iQuery);
            }
        }

        public string Protocol
        {
            get
            {
                return (iProtocol);
            }
        }

        public IDictionary<string, string[]> Headers
        {
            get
            {
                return (iHeaders);
            }
        }

        public Stream Stream
        {
            get
            {
                return (iStream);
            }
        }

        // Run aCallback once the body has been read

        public void Join(Action aCallback)
        {
            // The check and the add share StreamClose's lock. A callback is therefore either
            // queued and later run by StreamClose, or run here at once; it is never dropped.
            lock (iJoins)
            {
                if (!iStreamClosed)
                {
                    iJoins.Add(aCallback);
                    return;
                }
            }
            // Runs outside the lock, so the callback does not execute while the lock is held.
            aCallback();
        }

        // Read and drop whatever is left of the body, reading no further than its end

        public void Close()
        {
            // The buffer is only scratch space and its contents are discarded; a 10000-byte
            // remainder needs at least three reads.
            byte[] buffer = new byte[4096];
            while (iStream.Read(buffer, 0, buffer.Length) > 0)
            {
            }
            iStream.Close();
        }

        #endregion

        #region IHttpRxStream Members

        /// <summary>
        /// Only the first call sets the flag and takes the queued joins. The list is copied and
        /// cleared under the lock, and the callbacks run after the lock is released, in the order
        /// they joined.
        /// </summary>
        public void StreamClose()
        {
            List<Action> joins;
            lock (iJoins)
            {
                if (iStreamClosed)
                    return;
                iStreamClosed = true;
                joins = new List<Action>(iJoins);
                iJoins.Clear();
            }
            foreach (Action join in joins)
            {
                join();
            }
        }

        #endregion
    }

    // A response: status line and headers go out with the first write (or flush, or at completion);
    // the body is framed by the app's Content-Length, else chunked, else by closing the connection.

    class HttpTx : IHttpTxHandler, IHttpTxStream
    {
        /// <summary>
        /// Used for every status, header and chunk-size line, one byte per character.
        /// </summary>
        internal static readonly Encoding kHeaderEncoding = Encoding.GetEncoding(28591); // ISO-8859-1

        readonly ITcpStream iStream;
        readonly bool iHttp10;
        readonly bool iHead;
        readonly IDictionary<string, string[]> iHeaders;
        readonly HttpTxStreamAdapter iTxStream;
        readonly List<Action> iJoins;
        /// <summary>
        /// Guards the mutable fields below and serialises writes to iStream between handler threads
        /// and Close.
        /// </summary>
        readonly object iLock;

        int iStatusCode;
        string iReasonPhrase;
        string iProtocol;
        bool iKeepAlive;
        /// <summary>
        /// Once true, status, headers and framing are fixed; later changes to them do not reach the
        /// wire.
        /// </summary>
        bool iHeadersSent;
        bool iNoBody;
        bool iChunked;
        /// <summary>
        /// -1 means no usable Content-Length; otherwise it caps the body that StreamWrite lets
        /// through.
        /// </summary>
        long iContentLength;
        /// <summary>
        /// Body bytes actually sent after truncation; Close compares this with iContentLength.
        /// </summary>
        long iWritten;
        bool iClosed;

        /// <summary>
        /// Starts as a 200 over HTTP/1.1 with no declared length and no headers.
        /// </summary>
        public HttpTx(ITcpStream aStream, bool aHttp10, bool aKeepAlive, bool aHead)
        {
            iStream = aStream;
            iHttp10 = aHttp10;
            iKeepAlive = aKeepAlive;
            iHead = aHead;
            iHeaders = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            iTxStream = new HttpTxStreamAdapter(this);
            iJoins = new List<Action>();
            iLock = new object();
            iStatusCode = 200;
            iProtocol = "HTTP/1.1";
            iContentLength = -1;
        }

        /// <summary>
        /// Can still change until Close, since Fail, SendHeaders, an over-long write or a short
        /// body may all clear it. Complete therefore reads it only after Close.
        /// </summary>
        public bool KeepAlive
        {
            get
            {
                lock (iLock)
                {
                    return (iKeepAlive);
                }
            }
        }

        // The app failed: answer 500 if nothing has gone out yet, and close the connection afterwards

        public void Fail()
        {
            // Headers already sent cannot be replaced, so in that case only keep-alive is turned
            // off. Otherwise the app's headers are discarded and an empty 500 is prepared.
            lock (iLock)
            {
                if (!iHeadersSent)
                {
                    iStatusCode = 500;
                    iReasonPhrase = null;
                    iHeaders.Clear();
                    iHeaders["Content-Length"] = new string[] { "0" };
                }
                iKeepAlive = false;
            }
        }

        /// <summary>
        /// Codes not in the table get an empty phrase, giving a status line such as 'HTTP/1.1 299 '
        /// with a trailing space.
        /// </summary>
        internal static string DefaultReasonPhrase(int aStatusCode)
        {
            switch (aStatusCode)
            {
                case 100: return ("Continue");
                case 101: return ("Switching Protocols");
                case 200: return ("OK");
                case 201: return ("Created");
                case 202: return ("Accepted");
                case 203: return ("Non-Authoritative Information");
                case 204: return ("No Content");
                case 205: return ("Reset Content");
                case 206: return ("Partial Content");
                case 300: return ("Multiple Choices");
                case 301: return ("Moved Permanently");
                case 302: return ("Found");
                case 303: return ("See Other");
                case 304: return ("Not Modified");
                case 307: return ("Temporary Redirect");
                case 308: return ("Permanent Redirect");
                case 400: return ("Bad Request");
                case 401: return ("Unauthorized");
                case 403: return ("Forbidden");
                case 404: return ("Not Found");
                case 405: return ("Method Not Allowed");
                case 406: return ("Not Acceptable");
                case 408: return ("Request Timeout");
                case 409: return ("Conflict");
                case 410: return ("Gone");
                case 411: return ("Length Required");
                case 412: return ("Precondition Failed");
                case 413: return ("Payload Too Large");
                case 414: return ("URI Too Long");
                case 415: return ("Unsupported Media Type");
                case 416: return ("Range Not Satisfiable");
                case 417: return ("Expectation Failed");
                case 500: return ("Internal Server Error");
                case 501: return ("Not Implemented");
                case 502: return ("Bad Gateway");
                case 503: return ("Service Unavailable");
                case 504: return ("Gateway Timeout");
                case 505: return ("HTTP Version Not Supported");
                default: return (String.Empty);
            }
        }

        // Decide how the body is framed and write the status line and headers. Called with iLock held.

        void SendHeaders(bool aComplete)
        {
            // Runs at most once per response, triggered by the first write, flush or Close.
            if (iHeadersSent)
                return;
            iHeadersSent = true;

            long length = -1;
            string[] lengths;
            if (iHeaders.TryGetValue("Content-Length", out lengths))
            {
                // An app-set Content-Length is used only if it is a single value of plain digits:
                // '12' is kept, while '-1' or two entries are removed and the body is framed
                // another way.
                if (lengths == null || lengths.Length != 1 || !long.TryParse(lengths[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out length))
                {
                    iHeaders.Remove("Content-Length");
                    length = -1;
                }
            }

            // 1xx, 204 and 304 never carry a body, whatever the app set.
            bool bodyForbidden = (iStatusCode >= 100 && iStatusCode < 200) || iStatusCode == 204 || iStatusCode == 304;

            // The branches are tried in order. A 200 whose handler only calls Close gets
            // Content-Length: 0. One that writes 5 bytes without a length is chunked for HTTP/1.1
            // and ended by closing the connection for HTTP/1.0. HEAD adds no framing header.
            if (bodyForbidden)
            {
                iNoBody = true;
            }
            else if (length >= 0)
            {
                iHeaders.Remove("Transfer-Encoding");
                iContentLength = length;
            }
            else if (aComplete && iWritten == 0)
            {
                iHeaders.Remove("Transfer-Encoding");
                iHeaders["Content-Length"] = new string[] { "0" };
                iContentLength = 0;
            }
            else if (iHead)
            {
                // No body follows, whatever its length would have been
            }
            else if (!iHttp10)
            {
                iHeaders["Transfer-Encoding"] = new string[] { "chunked" };
                iChunked = true;
            }
            else
            {
                iHeaders.Remove("Transfer-Encoding");
                iKeepAlive = false; // The end of the body is the end of the connection
            }

            // HEAD still sends the headers chosen above, but StreamWrite drops every body byte.
            if (iHead)
                iNoBody = true;

            string[] connection;
            // A Connection: close set by the app also ends keep-alive.
            if (iHeaders.TryGetValue("Connection", out connection) && connection != null && HttpRx.HasToken(connection, "close"))
                iKeepAlive = false;

            // With keep-alive off, 'close' replaces any app value. HTTP/1.0 clients get an
            // explicit keep-alive because it is not their default.
            if (!iKeepAlive)
                iHeaders["Connection"] = new string[] { "close" };
            else if (iHttp10)
                iHeaders["Connection"] = new string[] { "keep-alive" };

            // An empty protocol or reason set by the app falls back to HTTP/1.1 or to the table
            // phrase.
            string protocol = String.IsNullOrEmpty(iProtocol) ? "HTTP/1.1" : iProtocol;
            string reason = String.IsNullOrEmpty(iReasonPhrase) ? DefaultReasonPhrase(iStatusCode) : iReasonPhrase;

            iStream.WriteLineCrLf(String.Format("{0} {1} {2}", protocol, iStatusCode, reason), kHeaderEncoding);
            // Each array element becomes its own header line and null arrays are skipped; the
            // order follows the dictionary.
            foreach (KeyValuePair<string, string[]> header in iHeaders)
            {
                if (header.Value == null)
                    continue;
                foreach (string value in header.Value)
                {
                    iStream.WriteLineCrLf(header.Key + ": " + value, kHeaderEncoding);
                }
            }
            // The blank line ends the header block; flushing is left to the callers.
            iStream.WriteLineCrLf(String.Empty, kHeaderEncoding);
        }

        #region IHttpTxHandler Members

        /// <summary>
        /// Setting StatusCode, ReasonPhrase, Protocol or Headers after the headers have gone out
        /// does not change what was sent.
        /// </summary>
        public int StatusCode
        {
            get
            {
                lock (iLock)
                {
                    return (iStatusCode);
                }
            }
            set
            {
                lock (iLock)
                {
                    iStatusCode = value;
                }
            }
        }

        public string ReasonPhrase
        {
            get
            {
                lock (iLock)
                {
                    return (iReasonPhrase);
                }
            }
            set
            {
                lock (iLock)
                {
                    iReasonPhrase = value;
                }
            }
        }

        public string Protocol
        {
            get
            {
                lock (iLock)
                {
                    return (iProtocol);
                }
            }
            set
            {
                lock (iLock)
                {
                    iProtocol = value;
                }
            }
        }

        /// <summary>
        /// Returned without the lock: the app edits this dictionary directly, and SendHeaders reads
        /// and rewrites it under iLock.
        /// </summary>
        public IDictionary<string, string[]> Headers
        {
            get
            {
                return (iHeaders);
            }
        }

        public Stream Stream
        {
            get
            {
                return (iTxStream);
            }
        }

        // Run aCallback once the response is complete

        public void Join(Action aCallback)
        {
            // Shares Close's lock, so a callback is either queued for Close to run or run here at
            // once.
            lock (iLock)
            {
                if (!iClosed)
                {
                    iJoins.Add(aCallback);
                    return;
                }
            }
            aCallback();
        }

        // Complete the response: headers if not yet sent, end of the chunked body, and flush

        public void Close()
        {
            // Only the first call does anything. Only this call ends the response and releases
            // joins; closing the body stream merely flushes.
            List<Action> joins;
            lock (iLock)
            {
                if (iClosed)
                    return;

                // true lets a response with nothing written go out with Content-Length: 0 instead
                // of chunked.
                this.SendHeaders(true);

                if (iChunked)
                {
                    // The zero-size chunk followed by an empty trailer line ends a chunked body.
                    iStream.WriteLineCrLf("0", kHeaderEncoding);
                    iStream.WriteLineCrLf(String.Empty, kHeaderEncoding);
                }
                else if (!iNoBody && iContentLength >= 0 && iWritten < iContentLength)
                {
                    iKeepAlive = false; // The body is short of its Content-Length
                }

                // Flushed under the lock, so no StreamWrite can interleave with the final bytes;
                // every later write throws.
                iStream.Flush();
                iClosed = true;

                // Copied and cleared under the lock, then run after it is released.
                joins = new List<Action>(iJoins);
                iJoins.Clear();
            }
            foreach (Action join in joins)
            {
                join();
            }
        }

        #endregion

        #region IHttpTxStream Members

        /// <summary>
        /// Closing or disposing the body stream only flushes; the response stays open until Close.
        /// </summary>
        public void StreamClose()
        {
            this.StreamFlush();
        }

        public void StreamFlush()
        {
            lock (iLock)
            {
                if (iClosed)
                    return;
                // Forces the headers out with aComplete false, so a flushed empty HTTP/1.1
                // response is framed as chunked rather than with Content-Length: 0.
                this.SendHeaders(false);
                iStream.Flush();
            }
        }

        public void StreamWrite(byte[] aBuffer, int aOffset, int aCount)
        {
            lock (iLock)
            {
                if (iClosed)
                    throw new ObjectDisposedException("Response", "Response already complete");

                // The headers go out on the first call, even when aCount is 0.
                this.SendHeaders(false);

                if (iNoBody || aCount <= 0)
                    return;

                // With Content-Length 10 and 8 bytes already written, a 5-byte write sends 2 bytes
                // and marks the connection to close; any further write sends nothing.
                if (iContentLength >= 0 && iWritten + aCount > iContentLength)
                {
                    // More than the Content-Length: drop the excess, and close afterwards
                    aCount = (int)(iContentLength - iWritten);
                    iKeepAlive = false;
                    if (aCount <= 0)
                        return;
                }

                if (iChunked)
                {
                    // The chunk size is in lowercase hex without padding: 300 bytes go out as
                    // '12c'.
                    iStream.WriteLineCrLf(aCount.ToString("x"), kHeaderEncoding);
                    iStream.Write(aBuffer, aOffset, aCount);
                    iStream.WriteLineCrLf(String.Empty, kHeaderEncoding);
                }
                else
                {
                    iStream.Write(aBuffer, aOffset, aCount);
                }

                iWritten += aCount;
            }
        }

        #endregion
    }

    // Implementation of System.IO.Stream which writes to an IHttpTxStream

    class HttpTxStreamAdapter : Stream
    {
        /// <summary>
        /// Only Write, Flush and Close are forwarded; every other Stream operation throws
        /// NotSupportedException.
        /// </summary>
        readonly IHttpTxStream iResponse;

        public HttpTxStreamAdapter(IHttpTxStream aResponse)
        {
            iResponse = aResponse;
        }

        #region Methods overridden from Stream

        /// <summary>
        /// Stream.Dispose also ends up here, and StreamClose only flushes.
        /// </summary>
        public override void Close()
        {
            iResponse.StreamClose();
        }

        public override void Flush()
        {
            iResponse.StreamFlush();
        }

        public override long Seek(long aOffset, SeekOrigin aOrigin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long aValue)
        {
            throw new NotSupportedException();
        }

        public override int Read(byte[] aBuffer, int aOffset, int aCount)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] aBuffer, int aOffset, int aCount)
        {
            iResponse.StreamWrite(aBuffer, aOffset, aCount);
        }

        public override bool CanRead
        {
            get
            {
                return (false);
            }
        }

        public override bool CanSeek
        {
            get
            {
                return (false);
            }
        }

        public override bool CanWrite
        {
            get
            {
                return (true);
            }
        }

        public override long Length
        {
            get
            {
                throw new NotSupportedException();
            }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        #endregion
    }
}
