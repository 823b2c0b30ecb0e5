using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Http;
using ICSharpCode.SharpZipLib.Zip;
using Peldevio.Konfig;


namespace Konfig.Tests
{
    // The program as the start builds it, headless: Model.Start on a non-main-thread invoker with
    // a temporary data folder.
    public sealed class TestProgram : IDisposable
    {
        // Mono, which runs these tests, makes a synchronous web request (the feeds' fetches, the
        // browser sessions) a task that a pool thread blocks on while the task needs another pool
        // thread; from the processor count up the pool grows by a thread at a time, the slower the
        // busier the processors, so a start could wait seconds for its feeds. The program's target
        // runtime blocks no second thread.
        static TestProgram()
        {
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(ports, 32));
        }

        public TestProgram(string aDataPath = null)
        {
            DataPath = aDataPath ?? TempFolder("konfig-data");
            Invoker = new InvokerNonMainThread();
            Model = Model.Start(DataPath, Invoker);
        }

        public string DataPath { get; private set; }
        public InvokerNonMainThread Invoker { get; private set; }
        public Model Model { get; private set; }

        public static string TempFolder(string aPrefix)
        {
            string path = Path.Combine(Path.GetTempPath(), aPrefix + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static void WaitFor(Func<bool> aCondition)
        {
            bool done = aCondition();
            for (int i = 0; i < 200 && !done; i++)
            {
                Thread.Sleep(50);
                done = aCondition();
            }
            Xunit.Assert.True(done);
        }

        // HttpFramework.Start listens on another thread: starts it and waits until it answers.
        public static HttpFramework Serve(HttpFramework aFramework)
        {
            aFramework.Start();
            WaitFor(() =>
            {
                try { new WebClient().DownloadData(aFramework.GetUri(new string[0])); return true; }
                catch (WebException e) { return e.Response != null; }
            });
            return aFramework;
        }

        // Answers a test server's request with the file of that name, or 404.
        public static Task Answer(IDictionary<string, object> e, IDictionary<string, byte[]> aFiles)
        {
            byte[] body;
            if (!aFiles.TryGetValue(((string)e["owin.RequestPath"]).TrimStart('/'), out body))
            {
                e["owin.ResponseStatusCode"] = 404;
                body = new byte[0];
            }
            ((Stream)e["owin.ResponseBody"]).Write(body, 0, body.Length);
            return Task.FromResult(0);
        }

        public static byte[] Utf8(string aText) { return Encoding.UTF8.GetBytes(aText); }

        public static string Md5(byte[] aData)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(aData).Select(b => b.ToString("x2")));
        }

        // A zip of the names and their UTF-8 contents, in pairs.
        public static byte[] Zip(params string[] aNamesAndContents)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipOutputStream(ms))
            {
                for (int i = 0; i < aNamesAndContents.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(aNamesAndContents[i]));
                    byte[] data = Utf8(aNamesAndContents[i + 1]);
                    zip.Write(data, 0, data.Length);
                }
            }
            return ms.ToArray();
        }

        // Runs an action on the program's invoker and waits for it.
        public T OnInvoker<T>(Func<T> aFunc)
        {
            T result = default(T);
            using (var done = new ManualResetEvent(false))
            {
                Invoker.BeginInvoke(new Action(() => { result = aFunc(); done.Set(); }));
                Xunit.Assert.True(done.WaitOne(10000));
            }
            return result;
        }

        public void Dispose()
        {
            Model.Dispose();
        }
    }
}
