using System;
using System.Threading;
using System.Net.Sockets;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace CyreTro.Tcp
{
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
}
