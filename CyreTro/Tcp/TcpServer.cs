/*
 * Accepts TCP connections on one address and port and serves each one with a TcpSession taken from
 * a fixed pool of iMaxConnections sessions. Each session owns a receive slice and a send slice of
 * one shared buffer. A semaphore-guarded pool of SocketAsyncEventArgs carries the asynchronous
 * accepts, and each completed accept starts the next before handing its socket to a free session.
 * SessionComplete returns that session to the pool. StartSocket builds the pools and the listener,
 * and DisposeSocket cancels, closes and waits for every accept argument and session to come back.
 * Suspend, Resume and Dispose pair these two under one lock.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;

namespace CyreTro.Tcp
{
    public class TcpServer : IDisposable
    {
        private const int kMaxAcceptBacklog = 100;
        /// <summary>
        /// Caps how many accept operations are in flight at once; iAcceptSemaphore counts the free
        /// arguments on iAcceptEventArgs.
        /// </summary>
        private const int kMaxAcceptEventArgs = 20;
        private const int kMaxReceiveBufferBytes = 16 * 1024;
        /// <summary>
        /// Each connection takes 16,384 receive bytes plus 262,144 send bytes of iBuffer, 278,528
        /// bytes in all.
        /// </summary>
        private const int kMaxSendBufferBytes = 256 * 1024;

        private readonly IPAddress iAddress;
        private readonly int iPort;
        private readonly int iMaxConnections;
        private readonly ITcpSessionHandler iTcpSessionHandler;
        /// <summary>
        /// Recreated by each StartSocket, and its token goes to the sessions made then; cancelling
        /// it stops further accepts and ends their exchange loops.
        /// </summary>
        private CancellationTokenSource iCancellationTokenSource;
        private Semaphore iAcceptSemaphore;
        /// <summary>
        /// Counts the sessions on iFreeSessions, so acquiring it before a Pop guarantees the stack
        /// is not empty.
        /// </summary>
        private Semaphore iTcpSessionSemaphore;
        private readonly Stack<SocketAsyncEventArgs> iAcceptEventArgs;
        private readonly Stack<TcpSession> iFreeSessions;
        /// <summary>
        /// Every session of the current pool, busy or free, used for diagnostics and for closing
        /// them all in DisposeSocket.
        /// </summary>
        private readonly List<TcpSession> iSessions;
        private readonly byte[] iBuffer;
        private Socket iListenSocket;
        private bool iSuspended;
        private readonly object iSuspendResumeLock;

        public TcpServer(string aAddress, uint aPort, uint aMaxConnections, ITcpSessionHandler aTcpSessionHandler)
        {
            // Throws FormatException for text that is not an IP address; host names are not
            // resolved.
            iAddress = IPAddress.Parse(aAddress);
            iPort = (int)aPort;
            iMaxConnections = (int)aMaxConnections;
            iTcpSessionHandler = aTcpSessionHandler;

            // With 100 connections this is 100 × 278,528 = 27,852,800 bytes, allocated once and
            // reused after Resume.
            iBuffer = new byte[iMaxConnections * kMaxReceiveBufferBytes + iMaxConnections * kMaxSendBufferBytes];
            iFreeSessions = new Stack<TcpSession>(iMaxConnections);
            iAcceptEventArgs = new Stack<SocketAsyncEventArgs>(kMaxAcceptEventArgs);
            iSessions = new List<TcpSession>();

            iSuspendResumeLock = new Object();

            this.StartSocket();
        }

        /// <summary>
        /// Gives one snapshot per pooled session, idle ones included; the sessions rebuilt by
        /// Resume start their counters at zero. This waits while DisposeSocket holds the lock.
        /// </summary>
        public ITcpSessionDiagnostics[] GetDiagnostics()
        {
            lock (iSessions)
            {
                var list = new List<ITcpSessionDiagnostics>();
                foreach (var session in iSessions)
                {
                    list.Add(session.GetDiagnostics());
                }
                return list.ToArray();
            }
        }

        private void DisposeSocket()
        {
            // Cancelled first, so the accept that the close ends starts no other.
            iCancellationTokenSource.Cancel();

            iListenSocket.Close();
            iListenSocket.Dispose();

            // Taking all 20 counts waits until every accept argument, including one whose accept
            // the close just failed, is back on the stack.
            for (int i = 0; i < kMaxAcceptEventArgs; i++)
            {
                iAcceptSemaphore.WaitOne();
                lock (iAcceptEventArgs)
                {
                    var acceptEventArg = iAcceptEventArgs.Pop();
                    acceptEventArg.Dispose();
                }
            }

            // Closing each socket makes a Receive or Send blocked on a session thread fail, so
            // that session ends its loop and comes back through SessionComplete.
            lock(iSessions)
            {
                foreach (var session in iSessions)
                {
                    session.Close();
                }

                // Taking every count means each session has returned to the free stack before it
                // is disposed.
                for (int i = 0; i < iMaxConnections; i++)
                {
                    iTcpSessionSemaphore.WaitOne();
                    TcpSession session;
                    lock (iFreeSessions)
                    {
                        session = iFreeSessions.Pop();
                    }
                    session.Dispose();
                    iSessions.Remove(session);
                }
            }

            // Disposed only once all their counts are held, so no thread is still waiting on them.
            iAcceptSemaphore.Dispose();
            iTcpSessionSemaphore.Dispose();
        }

        private void StartSocket()
        {
            iCancellationTokenSource = new CancellationTokenSource();

            iAcceptSemaphore = new Semaphore(kMaxAcceptEventArgs, kMaxAcceptEventArgs);
            for (int i = 0; i < kMaxAcceptEventArgs; i++)
            {
                var acceptEventArg = new SocketAsyncEventArgs();
                acceptEventArg.Completed += new EventHandler<SocketAsyncEventArgs>(this.AcceptCompleted);
                iAcceptEventArgs.Push(acceptEventArg);
            }

            int bufferOffset = 0;
            iTcpSessionSemaphore = new Semaphore(iMaxConnections, iMaxConnections);
            // Session i receives at i × 278,528 and sends from 16,384 bytes further on; for
            // example, session 2 receives into 557,056 and sends from 573,440.
            for (uint i = 0; i < iMaxConnections; i++)
            {
                var session = new TcpSession(iTcpSessionHandler, iCancellationTokenSource.Token, iBuffer, bufferOffset, kMaxReceiveBufferBytes, bufferOffset + kMaxReceiveBufferBytes, kMaxSendBufferBytes);
                iFreeSessions.Push(session);
                iSessions.Add(session);
                bufferOffset += kMaxReceiveBufferBytes + kMaxSendBufferBytes;
            }

            IPEndPoint endPoint = new IPEndPoint(iAddress, iPort);

            iListenSocket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            iListenSocket.NoDelay = true;
            iListenSocket.LingerState = new LingerOption(false, 0);
            // A fixed port that the last server on it left in TIME_WAIT binds again at once (on
            // Unix only with this option; on Windows it would let a port in use be taken).
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                iListenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            iListenSocket.Bind(endPoint);
            iListenSocket.Listen(kMaxAcceptBacklog);
            // Only this first accept is started here; after it, each completed accept starts the
            // next.
            this.BeginAccept();
        }

        private void AcceptCompleted(object aSender, SocketAsyncEventArgs aArgs)
        {
            this.ProcessAccept(aArgs);
        }

        private void BeginAccept()
        {
            iAcceptSemaphore.WaitOne();
            SocketAsyncEventArgs eventArgs;
            lock (iAcceptEventArgs)
            {
                eventArgs = iAcceptEventArgs.Pop();
            }
            try
            {
                // False means the accept finished synchronously and Completed will not fire, so
                // the result is processed on this thread.
                bool pending = iListenSocket.AcceptAsync(eventArgs);
                if (!pending)
                {
                    this.ProcessAccept(eventArgs);
                }
            }
            catch
            {
                // AcceptAsync throws once the listener is closed; the argument goes back to the
                // pool so that DisposeSocket's count of 20 still comes back.
                lock (iAcceptEventArgs)
                {
                    iAcceptEventArgs.Push(eventArgs);
                }
                iAcceptSemaphore.Release();
            }
        }

        private void ProcessAccept(SocketAsyncEventArgs aArgs)
        {
            if (aArgs.SocketError == SocketError.Success)
            {
                // Started before waiting for a free session, so new connections keep being
                // accepted while this thread may block below.
                this.BeginAccept();
                var socket = aArgs.AcceptSocket;
                // Cleared so the argument can be reused, because AcceptAsync creates a new socket
                // only when AcceptSocket is null.
                aArgs.AcceptSocket = null;
                // Blocks this thread while all iMaxConnections sessions are busy, until
                // SessionComplete releases one.
                iTcpSessionSemaphore.WaitOne();
                TcpSession session;
                lock (iFreeSessions)
                {
                    session = iFreeSessions.Pop();
                }
                session.Run(socket, this.SessionComplete);
            }
            else if (!iCancellationTokenSource.IsCancellationRequested)
            {
                // A reset connection, or no resources for this one: accept the next.
                this.BeginAccept();
                aArgs.AcceptSocket = null;
            }
            // On success, on failure and after cancellation alike, the argument is returned, which
            // DisposeSocket waits for.
            lock (iAcceptEventArgs)
            {
                iAcceptEventArgs.Push(aArgs);
            }
            iAcceptSemaphore.Release();
        }

        /// <summary>
        /// Runs on the session's own thread after its socket has been shut.
        /// </summary>
        private void SessionComplete(TcpSession aSession)
        {
            lock (iFreeSessions)
            {
                iFreeSessions.Push(aSession);
            }
            iTcpSessionSemaphore.Release();
        }

        public uint Port
        {
            get
            {
                // Read from the bound socket, so a configured port of 0 reports the port the OS
                // chose.
                return (uint)(iListenSocket.LocalEndPoint as IPEndPoint).Port;
            }
        }

        public string Address
        {
            get
            {
                return ((iListenSocket.LocalEndPoint as IPEndPoint).Address).ToString();
            }
        }

        public void Suspend()
        {
            lock (iSuspendResumeLock)
            {
                if (iSuspended)
                {
                    throw new InvalidOperationException("Attempt to suspend when already suspended");
                }
                this.DisposeSocket();
                iSuspended = true;
            }
        }

        public void Resume()
        {
            lock (iSuspendResumeLock)
            {
                if (!iSuspended)
                {
                    throw new InvalidOperationException("Attempt to resume when not suspended");
                }
                // Builds new sessions and a new token on the same buffer and binds iPort again;
                // with a port of 0 the OS may choose a different port.
                this.StartSocket();
                iSuspended = false;
            }
        }

        public void Dispose()
        {
            lock (iSuspendResumeLock)
            {
                if (!iSuspended)
                {
                    this.DisposeSocket();
                    // A second Dispose finds nothing left to close.
                    iSuspended = true;
                }
            }
        }
    }
}
