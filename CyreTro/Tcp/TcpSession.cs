/*
 * Serves the TcpServer side of one connection at a time. Run hands a session an accepted socket, a
 * background thread calls the ITcpSessionHandler once per exchange, and the session reports itself
 * back through the completion callback when the connection ends. Three locks split the state:
 * iReadLock guards the receive position, iWriteLock guards the send slice, and iLock guards the
 * socket and closed flags. Close, called from other threads, shuts the socket so that a blocked
 * receive or send fails and the loop stops. Diagnostics copies counters that are kept with
 * Interlocked.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace CyreTro.Tcp
{
    /// <summary>
    /// These are send-buffer counters kept by TcpSession. FlushCount counts Flush calls and
    /// FlushedCount those that sent bytes; FullCount counts sends forced by a full slice and
    /// ClearCount counts discards. QueuedBytes, SentBytes and ClearedBytes total the bytes given to
    /// Write, sent and discarded, and CurrentBytes is what waits unsent.
    /// </summary>
    public interface ISendQueueDiagnostics
    {
        int FlushCount { get; }
        int FlushedCount { get; }
        int FullCount { get; }
        int ClearCount { get; }
        int QueuedBytes { get; }
        int ClearedBytes { get; }
        int SentBytes { get; }
        int CurrentBytes { get; }
    }
    /// <summary>
    /// Adds connection counts and received bytes; a session's counters accumulate over every
    /// connection it serves and are never reset.
    /// </summary>
    public interface ITcpSessionDiagnostics : ISendQueueDiagnostics
    {
        int OpenCount { get; }
        int CloseCount { get; }
        int ReceiveBytes { get; }
    }
    /// <summary>
    /// Process TCP connections
    /// </summary>
    public interface ITcpSessionHandler
    {
        /// <summary>
        /// Process asynchronous reads and writes to the stream
        /// </summary>
        void Process(ITcpStream aStream, Action aCallback); 
    }

    /// <summary>
    /// TCP connection
    /// </summary>
    public interface ITcpStream
    {
        /// <summary>
        /// The server's token for its current start, cancelled when the server suspends or is
        /// disposed.
        /// </summary>
        CancellationToken CancellationToken { get; }
        void Write(byte[] aBuffer);
        void Write(IEnumerable<byte[]> aBuffers);
        void Write(byte[] aBuffer, int aOffset, int aBytes);
        void WriteLineLf(string aValue, Encoding aEncoding);
        void WriteLineCrLf(string aValue, Encoding aEncoding);
        void Flush(); 
        void ReadHeaders(Action<IEnumerable<string>> aCallback);
        void ReadExact(Action<byte[]> aCallback, int aBytes);
        void ReadAtMost(Action<int> aCallback, byte[] aBuffer, int aOffset, int aBytes);
        void ReadUntil(Action<byte[]> aCallback, byte aByte);
        void ReadLine(Action<string> aCallback, Encoding aEncoding);
        void Close();
    }

    /// <summary>
    /// Serves one TCP connection at a time, using its own slices of a buffer shared with the other sessions:
    /// the receive slice buffers reads, the send slice buffers writes until Flush. Reads block on the calling
    /// thread and invoke their callbacks before returning.
    /// </summary>
    class TcpSession : ITcpStream, IDisposable
    {
        /// <summary>
        /// Socket.Receive throws after a minute without data; Fill treats that as end of stream, so
        /// an idle connection ends.
        /// </summary>
        private const int kReceiveTimeoutMilliseconds = 60000;

        private static readonly Encoding kHeaderEncoding = Encoding.GetEncoding(28591); // ISO-8859-1, one char per byte

        private readonly ITcpSessionHandler iTcpSessionHandler;
        private readonly CancellationToken iCancellationToken;
        private readonly byte[] iBuffer;
        /// <summary>
        /// The receive slice runs from iRecvOffset for iRecvBytes bytes, and the send slice from
        /// iSendOffset for iSendBytes.
        /// </summary>
        private readonly int iRecvOffset;
        private readonly int iRecvBytes;
        private readonly int iSendOffset;
        private readonly int iSendBytes;
        /// <summary>
        /// Guards iSocket, iCompleted and iClosed, and the iEndOfStream read in Finished; Fill and
        /// Send release it before they receive or send.
        /// </summary>
        private readonly object iLock;
        /// <summary>
        /// Serialises reads so that concurrent callers consume the received bytes in order.
        /// </summary>
        private readonly object iReadLock;
        /// <summary>
        /// Guards iSendCount and the send slice, and is held for the whole socket send during Flush
        /// or a full-slice send.
        /// </summary>
        private readonly object iWriteLock;

        private Socket iSocket;
        private Action<TcpSession> iCompleted;
        private bool iClosed;
        /// <summary>
        /// Once set, every read returns end of stream and the exchange loop stops, until Run resets
        /// the flag.
        /// </summary>
        private bool iEndOfStream;
        /// <summary>
        /// Unread bytes lie between iRecvStart and iRecvEnd, both counted from iRecvOffset.
        /// </summary>
        private int iRecvStart;
        private int iRecvEnd;
        private int iSendCount;

        private int iOpenCount;
        private int iCloseCount;
        private int iReceiveBytes;
        private int iFlushCount;
        private int iFlushedCount;
        private int iFullCount;
        private int iClearCount;
        private int iQueuedBytes;
        private int iClearedBytes;
        private int iSentBytes;

        public TcpSession(ITcpSessionHandler aTcpSessionHandler, CancellationToken aCancellationToken, byte[] aBuffer, int aRecvOffset, int aRecvBytes, int aSendOffset, int aSendBytes)
        {
            iTcpSessionHandler = aTcpSessionHandler;
            iCancellationToken = aCancellationToken;
            iBuffer = aBuffer;
            iRecvOffset = aRecvOffset;
            iRecvBytes = aRecvBytes;
            iSendOffset = aSendOffset;
            iSendBytes = aSendBytes;
            iLock = new object();
            iReadLock = new object();
            iWriteLock = new object();
        }

        /// <summary>
        /// Serve the connection on a worker thread: hand the stream to the handler once per exchange until the
        /// connection closes, then shut the socket and report completion.
        /// </summary>
        public void Run(Socket aSocket, Action<TcpSession> aCompleted)
        {
            // Clears the state left by the previous connection, each part under the lock its
            // readers use; the counters keep accumulating.
            lock (iReadLock)
            {
                iEndOfStream = false;
                iRecvStart = 0;
                iRecvEnd = 0;
            }
            lock (iWriteLock)
            {
                iSendCount = 0;
            }
            lock (iLock)
            {
                iSocket = aSocket;
                iCompleted = aCompleted;
                iClosed = false;
            }
            Interlocked.Increment(ref iOpenCount);

            // Errors setting options are ignored; a socket that is already unusable then fails its
            // first read and ends the session.
            try
            {
                aSocket.NoDelay = true;
                aSocket.ReceiveTimeout = kReceiveTimeoutMilliseconds;
            }
            catch (Exception)
            {
            }

            // Runs on a dedicated thread because every read and send below blocks; making it a
            // background thread stops it keeping the process alive.
            var thread = new Thread(this.Process);
            thread.IsBackground = true;
            thread.Name = "TcpSession";
            thread.Start();
        }

        private void Process()
        {
            try
            {
                // Each pass is one exchange, in which the handler reads and writes through this
                // stream and then calls back.
                while (!this.Finished)
                {
                    // The handler may call back from any thread; until it does, this thread waits
                    // and the session does not return to the server's pool.
                    var done = new ManualResetEvent(false);
                    iTcpSessionHandler.Process(this, () =>
                    {
                        try
                        {
                            // A callback that arrives after the event is closed, such as a second
                            // call, is ignored.
                            done.Set();
                        }
                        catch (ObjectDisposedException)
                        {
                        }
                    });
                    done.WaitOne();
                    done.Close();
                    // Sends whatever the exchange left buffered, so the handler need not flush at
                    // its end.
                    this.Flush();
                }
            }
            catch (Exception)
            {
            }

            // Shuts the socket before completion is reported, so the pool never hands out a
            // session whose old socket is still open.
            this.Shutdown();

            Action<TcpSession> completed;
            lock (iLock)
            {
                completed = iCompleted;
                iCompleted = null;
            }
            // For TcpServer this is SessionComplete, which pushes the session back onto the free
            // stack.
            completed(this);
        }

        private bool Finished
        {
            get
            {
                lock (iLock)
                {
                    // Checked only between exchanges: the token alone does not interrupt an
                    // exchange, but the server's Close on teardown makes its blocked socket call
                    // fail.
                    return (iClosed || iEndOfStream || iCancellationToken.IsCancellationRequested);
                }
            }
        }

        private void Shutdown()
        {
            // Bytes still buffered here were never flushed, for example when an exception ended
            // the loop, and are discarded and counted as cleared.
            lock (iWriteLock)
            {
                if (iSendCount > 0)
                {
                    this.Clear();
                }
            }

            Socket socket;
            lock (iLock)
            {
                socket = iSocket;
                // Nulled under iLock so that a later Close finds no socket to touch and Fill and
                // Send see the session as closed.
                iSocket = null;
                iClosed = true;
            }
            if (socket != null)
            {
                try
                {
                    // Shutdown can throw when the peer has already reset the connection; Close
                    // still runs either way.
                    socket.Shutdown(SocketShutdown.Both);
                }
                catch (Exception)
                {
                }
                socket.Close();
            }
            Interlocked.Increment(ref iCloseCount);
        }

        public ITcpSessionDiagnostics GetDiagnostics()
        {
            return (new Diagnostics(this));
        }

        /// <summary>
        /// Abort the connection: pending and later reads see end of stream, writes are discarded.
        /// </summary>
        public void Close()
        {
            lock (iLock)
            {
                iClosed = true;
                if (iSocket != null)
                {
                    try
                    {
                        // Shutting the socket makes a Receive or Send blocked on the session
                        // thread return or throw, which ends the exchange; the socket stays in
                        // iSocket for Shutdown to close.
                        iSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                    iSocket.Close();
                }
            }
        }

        public void Dispose()
        {
            // Only closes the socket; the shared buffer belongs to the server.
            this.Close();
        }

        #region ITcpStream reading

        public CancellationToken CancellationToken
        {
            get
            {
                return (iCancellationToken);
            }
        }

        // Make sure the receive slice holds at least one unread byte; false at end of stream.
        // Only called with iReadLock held.
        private bool Fill()
        {
            if (iRecvStart < iRecvEnd)
            {
                return (true);
            }

            // The slice is empty, so it rewinds and the next receive can use all of it.
            iRecvStart = 0;
            iRecvEnd = 0;

            if (iEndOfStream)
            {
                return (false);
            }

            Socket socket;
            lock (iLock)
            {
                // A closed session reads as end of stream without touching the socket.
                socket = iClosed ? null : iSocket;
            }

            int received = 0;
            if (socket != null)
            {
                try
                {
                    // Called outside iLock so that Close can shut the socket while this waits,
                    // after which the receive returns 0 or throws.
                    received = socket.Receive(iBuffer, iRecvOffset, iRecvBytes, SocketFlags.None);
                }
                catch (Exception)
                {
                    received = 0;
                }
            }

            // A result of 0 is an orderly close by the peer; a timeout, a reset or a closed socket
            // also arrives here as 0.
            if (received <= 0)
            {
                lock (iLock)
                {
                    // Set under iLock because Finished reads it there.
                    iEndOfStream = true;
                }
                return (false);
            }

            iRecvEnd = received;
            Interlocked.Add(ref iReceiveBytes, received);
            return (true);
        }

        // Bytes up to aByte (which is consumed but not returned), or the bytes left at end of stream,
        // null if there were none. Only called with iReadLock held.
        private byte[] ReadUntil(byte aByte)
        {
            // Collects across several fills, so an item longer than the 16 KiB slice is still
            // returned whole.
            using (var bytes = new System.IO.MemoryStream())
            {
                while (this.Fill())
                {
                    int start = iRecvOffset + iRecvStart;
                    int count = iRecvEnd - iRecvStart;
                    // IndexOf works in absolute buffer positions. For example, with iRecvOffset
                    // 278,528, iRecvStart 3 and the byte found at 278,538, it copies 7 bytes from
                    // 278,531 and sets iRecvStart to 11.
                    int index = Array.IndexOf<byte>(iBuffer, aByte, start, count);
                    if (index >= 0)
                    {
                        bytes.Write(iBuffer, start, index - start);
                        iRecvStart = index + 1 - iRecvOffset;
                        return (bytes.ToArray());
                    }
                    bytes.Write(iBuffer, start, count);
                    iRecvStart = iRecvEnd;
                }
                // An empty item before the delimiter gives an empty array rather than null, so
                // ReadLine can tell a blank line from end of stream.
                return (bytes.Length > 0 ? bytes.ToArray() : null);
            }
        }

        // Line ending in LF or CRLF, without its ending; null at end of stream. Only called with iReadLock held.
        private string ReadLine(Encoding aEncoding)
        {
            byte[] bytes = this.ReadUntil((byte)'\n');
            if (bytes == null)
            {
                return (null);
            }
            int count = bytes.Length;
            // Only the last CR is removed: the bytes a, CR, CR before the LF give "a\r".
            if (count > 0 && bytes[count - 1] == '\r')
            {
                count--;
            }
            return (aEncoding.GetString(bytes, 0, count));
        }

        /// <summary>
        /// Read the lines up to (not including) the next blank line, skipping blank lines before the first.
        /// Lines are decoded as ISO-8859-1. Gives no lines if the stream ends first.
        /// </summary>
        public void ReadHeaders(Action<IEnumerable<string>> aCallback)
        {
            var lines = new List<string>();
            lock (iReadLock)
            {
                while (true)
                {
                    string line = this.ReadLine(kHeaderEncoding);
                    if (line == null)
                    {
                        // The lines read so far are dropped, so a block cut off by end of stream
                        // is never delivered in part.
                        lines.Clear();
                        break;
                    }
                    if (line.Length == 0)
                    {
                        // Blank lines before the first header, such as a CRLF left after a
                        // previous body, are skipped; the first blank line after a header ends the
                        // block.
                        if (lines.Count > 0)
                        {
                            break;
                        }
                        continue;
                    }
                    lines.Add(line);
                }
            }
            // The callback runs after the read lock is released, on the calling thread.
            aCallback(lines);
        }

        /// <summary>
        /// Read exactly aBytes bytes; fewer only if the stream ends first.
        /// </summary>
        public void ReadExact(Action<byte[]> aCallback, int aBytes)
        {
            // An aBytes of 0 gives an empty array without reading anything.
            byte[] result = new byte[aBytes];
            int offset = 0;
            lock (iReadLock)
            {
                while (offset < aBytes && this.Fill())
                {
                    // Takes what is buffered, up to what is still missing; for example, 100 wanted
                    // with 30 buffered copies 30 and then fills again for the other 70.
                    int count = Math.Min(aBytes - offset, iRecvEnd - iRecvStart);
                    Buffer.BlockCopy(iBuffer, iRecvOffset + iRecvStart, result, offset, count);
                    iRecvStart += count;
                    offset += count;
                }
            }
            if (offset < aBytes)
            {
                Array.Resize(ref result, offset);
            }
            aCallback(result);
        }

        /// <summary>
        /// Read between 1 and aBytes bytes into aBuffer; gives the count, 0 at end of stream.
        /// </summary>
        public void ReadAtMost(Action<int> aCallback, byte[] aBuffer, int aOffset, int aBytes)
        {
            int count = 0;
            lock (iReadLock)
            {
                // Copies only what is already buffered, or receives once if nothing is, and does
                // not wait to fill aBytes; an aBytes of 0 or less gives 0, the same as end of
                // stream.
                if (aBytes > 0 && this.Fill())
                {
                    count = Math.Min(aBytes, iRecvEnd - iRecvStart);
                    Buffer.BlockCopy(iBuffer, iRecvOffset + iRecvStart, aBuffer, aOffset, count);
                    iRecvStart += count;
                }
            }
            aCallback(count);
        }

        /// <summary>
        /// Read up to and including aByte; gives the bytes before it (the bytes left, maybe none, if the stream ends first).
        /// </summary>
        public void ReadUntil(Action<byte[]> aCallback, byte aByte)
        {
            byte[] bytes;
            lock (iReadLock)
            {
                bytes = this.ReadUntil(aByte);
            }
            // End of stream and an empty item both reach the callback as an empty array.
            aCallback(bytes ?? new byte[0]);
        }

        /// <summary>
        /// Read a line ending in LF or CRLF; gives it without its ending, null at end of stream.
        /// </summary>
        public void ReadLine(Action<string> aCallback, Encoding aEncoding)
        {
            string line;
            lock (iReadLock)
            {
                line = this.ReadLine(aEncoding);
            }
            aCallback(line);
        }

        #endregion

        #region ITcpStream writing

        public void Write(byte[] aBuffer)
        {
            this.Write(aBuffer, 0, aBuffer.Length);
        }

        public void Write(IEnumerable<byte[]> aBuffers)
        {
            // Holds the lock across all the buffers so that writes from other threads cannot fall
            // between them; the inner Write takes the same lock again, which Monitor allows.
            lock (iWriteLock)
            {
                foreach (byte[] buffer in aBuffers)
                {
                    this.Write(buffer, 0, buffer.Length);
                }
            }
        }

        public void Write(byte[] aBuffer, int aOffset, int aBytes)
        {
            lock (iWriteLock)
            {
                // Counted on entry, so these bytes are included even if they are later discarded.
                Interlocked.Add(ref iQueuedBytes, aBytes);
                while (aBytes > 0)
                {
                    // The whole slice is sent before more is copied. For example, with 200,000 of
                    // 262,144 bytes queued, writing 100,000 copies 62,144, sends, then copies the
                    // other 37,856.
                    if (iSendCount == iSendBytes)
                    {
                        Interlocked.Increment(ref iFullCount);
                        // If this send fails, the slice is cleared and the remaining bytes are
                        // still copied, to be discarded by a later send.
                        this.Send();
                    }
                    int count = Math.Min(aBytes, iSendBytes - iSendCount);
                    Buffer.BlockCopy(aBuffer, aOffset, iBuffer, iSendOffset + iSendCount, count);
                    iSendCount += count;
                    aOffset += count;
                    aBytes -= count;
                }
            }
        }

        public void WriteLineLf(string aValue, Encoding aEncoding)
        {
            // The value and its line ending are encoded together and queued as one write.
            this.Write(aEncoding.GetBytes(aValue + "\n"));
        }

        public void WriteLineCrLf(string aValue, Encoding aEncoding)
        {
            this.Write(aEncoding.GetBytes(aValue + "\r\n"));
        }

        /// <summary>
        /// Send the buffered bytes.
        /// </summary>
        public void Flush()
        {
            lock (iWriteLock)
            {
                // Counts every call, while FlushedCount counts only the ones that sent bytes.
                Interlocked.Increment(ref iFlushCount);
                if (iSendCount > 0 && this.Send())
                {
                    Interlocked.Increment(ref iFlushedCount);
                }
            }
        }

        // Send the whole send slice, or discard it if the connection is gone. Only called with iWriteLock held.
        private bool Send()
        {
            Socket socket;
            lock (iLock)
            {
                socket = iClosed ? null : iSocket;
            }

            if (socket != null)
            {
                try
                {
                    int offset = 0;
                    // Loops because a blocking send can take fewer bytes than asked; bytes sent
                    // before a failure still count in iSentBytes.
                    while (offset < iSendCount)
                    {
                        int sent = socket.Send(iBuffer, iSendOffset + offset, iSendCount - offset, SocketFlags.None);
                        offset += sent;
                        Interlocked.Add(ref iSentBytes, sent);
                    }
                    iSendCount = 0;
                    return (true);
                }
                catch (Exception)
                {
                    // Any send error closes the session, so reads see end of stream and the
                    // exchange loop stops; the slice is then discarded below.
                    this.Close();
                }
            }

            this.Clear();
            return (false);
        }

        // Discard the buffered bytes. Only called with iWriteLock held.
        private void Clear()
        {
            Interlocked.Increment(ref iClearCount);
            Interlocked.Add(ref iClearedBytes, iSendCount);
            iSendCount = 0;
        }

        #endregion

        /// <summary>
        /// A snapshot taken at construction; each counter is read separately, so the values may
        /// come from slightly different moments.
        /// </summary>
        private class Diagnostics : ITcpSessionDiagnostics
        {
            private readonly int iOpenCount;
            private readonly int iCloseCount;
            private readonly int iReceiveBytes;
            private readonly int iFlushCount;
            private readonly int iFlushedCount;
            private readonly int iFullCount;
            private readonly int iClearCount;
            private readonly int iQueuedBytes;
            private readonly int iClearedBytes;
            private readonly int iSentBytes;
            private readonly int iCurrentBytes;

            public Diagnostics(TcpSession aSession)
            {
                iOpenCount = Volatile.Read(ref aSession.iOpenCount);
                iCloseCount = Volatile.Read(ref aSession.iCloseCount);
                iReceiveBytes = Volatile.Read(ref aSession.iReceiveBytes);
                iFlushCount = Volatile.Read(ref aSession.iFlushCount);
                iFlushedCount = Volatile.Read(ref aSession.iFlushedCount);
                iFullCount = Volatile.Read(ref aSession.iFullCount);
                iClearCount = Volatile.Read(ref aSession.iClearCount);
                iQueuedBytes = Volatile.Read(ref aSession.iQueuedBytes);
                iClearedBytes = Volatile.Read(ref aSession.iClearedBytes);
                iSentBytes = Volatile.Read(ref aSession.iSentBytes);
                iCurrentBytes = Volatile.Read(ref aSession.iSendCount);
            }

            public int OpenCount
            {
                get
                {
                    return (iOpenCount);
                }
            }

            public int CloseCount
            {
                get
                {
                    return (iCloseCount);
                }
            }

            public int ReceiveBytes
            {
                get
                {
                    return (iReceiveBytes);
                }
            }

            public int FlushCount
            {
                get
                {
                    return (iFlushCount);
                }
            }

            public int FlushedCount
            {
                get
                {
                    return (iFlushedCount);
                }
            }

            public int FullCount
            {
                get
                {
                    return (iFullCount);
                }
            }

            public int ClearCount
            {
                get
                {
                    return (iClearCount);
                }
            }

            public int QueuedBytes
            {
                get
                {
                    return (iQueuedBytes);
                }
            }

            public int ClearedBytes
            {
                get
                {
                    return (iClearedBytes);
                }
            }

            public int SentBytes
            {
                get
                {
                    return (iSentBytes);
                }
            }

            public int CurrentBytes
            {
                get
                {
                    return (iCurrentBytes);
                }
            }
        }
    }
}
