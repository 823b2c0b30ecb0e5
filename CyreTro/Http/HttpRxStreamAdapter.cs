/*
 * Presents a fixed number of request body bytes from an ITcpStream as a blocking, read-only
 * Stream. Each Read issues an asynchronous ReadAtMost and waits on an event for its callback or
 * for the stream's cancellation token; on cancellation it closes the TCP stream and still waits
 * for the callback. iBytes counts what is left of the body, and when it reaches zero the request
 * is told through StreamClose. Close drains any unread remainder first, so the rest of the body is
 * consumed from the connection.
 */
using System;
using System.IO;
using System.Threading;
using CyreTro.Tcp;

namespace CyreTro.Http
{
    // Implementation of System.IO.Stream which reads from an CyreTro.Tcp.ITcpStream

    class HttpRxStreamAdapter : Stream
    {
        readonly ITcpStream iStream;
        readonly IHttpRxStream iRequest;
        int iBytes;

        public HttpRxStreamAdapter(ITcpStream aStream, IHttpRxStream aRequest, int aBytes)
        {
            iStream = aStream;
            iRequest = aRequest;
            iBytes = aBytes;
            // A zero-length body is complete at once.
            if (iBytes == 0)
                iRequest.StreamClose();
        }

        #region Methods overridden from Stream
        public override void Close()
        {
            // Close only drains; it does not close the TCP stream.
            this.Flush();
        }

        public override void Flush()
        {
            if (iBytes > 0)
            {
                using (AutoResetEvent wait = new AutoResetEvent(false))
                {
                    byte[] buffer = new byte[4096];

                    // Drains in chunks of up to 4096 bytes and discards them; a callback of 0 is
                    // taken as the end and stops the loop. With 10000 bytes left and every read
                    // filling the buffer, this takes reads of 4096, 4096 and 1808.
                    while (iBytes > 0)
                    {
                        iStream.ReadAtMost(n =>
                        {
                            if (n == 0)
                                iBytes = 0;
                            else
                                iBytes -= n;
                            wait.Set();
                        }, buffer, 0, buffer.Length);

                        try
                        {
                            wait.Wait(iStream.CancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            iStream.Close();
                            // The callback must still run before the using block disposes the
                            // event, or its Set would hit a disposed handle.
                            wait.WaitOne();
                        }
                    }
                }
                // Reached only when bytes were left on entry, so StreamClose is not repeated after
                // Read has already brought iBytes to zero.
                iRequest.StreamClose();
            }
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
            int count = aCount;

            // Never asks for more than the body has left: with 10 bytes left and 4096 requested,
            // only 10 are read. Once iBytes is zero Read returns 0, which Stream callers take as
            // end of data.
            if (count > iBytes)
                count = iBytes;

            if (count > 0)
            {
                int read = 0;

                using (ManualResetEvent done = new ManualResetEvent(false))
                {
                    iStream.ReadAtMost(n =>
                    {
                        read = n;
                        done.Set();
                    }, aBuffer, aOffset, count);

                    try
                    {
                        done.Wait(iStream.CancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        iStream.Close();
                        done.WaitOne();
                    }
                }

                iBytes -= read;
                if (iBytes == 0)
                    iRequest.StreamClose();
                return (read);
            }
            return (0);
        }

        public override void Write(byte[] aBuffer, int aOffset, int aCount)
        {
            throw new NotSupportedException();
        }

        public override bool CanRead
        {
            get 
            {
                return (true);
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
                return (false);
            }
        }

        public override IAsyncResult BeginRead(byte[] aBuffer, int aOffset, int aCount, AsyncCallback aCallback, object aState)
        {
            // Only the blocking Read is supported; the async begin and end forms throw.
            throw new NotSupportedException();
        }

        public override int EndRead(IAsyncResult aAsyncResult)
        {
            throw new NotSupportedException();
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            throw new NotSupportedException();
        }

        public override void EndWrite(IAsyncResult aAsyncResult)
        {
            throw new NotSupportedException();
        }

        public override long Length
        {
            get
            {
                // The remaining body size is kept private, so Length and Position are not
                // available.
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
