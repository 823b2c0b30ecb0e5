/*
 * Downloads a URI into a stream, reporting bytes received and the total (-1 when the server does
 * not say); a failed request faults the task.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace Peldevio.Konfig
{
    public class Downloader
    {
        public Task DownloadToStreamAsync(Uri aUri, Stream aStream, Action<long, long> aProgress)
        {
            return Task.Factory.StartNew(() =>
            {
                var request = WebRequest.Create(aUri);
                using (var response = request.GetResponse())
                using (var body = response.GetResponseStream())
                {
                    long total = response.ContentLength;
                    long received = 0;
                    byte[] buffer = new byte[64 * 1024];
                    int count;
                    while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        aStream.Write(buffer, 0, count);
                        received += count;
                        if (aProgress != null)
                        {
                            aProgress(received, total);
                        }
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }
    }
}
