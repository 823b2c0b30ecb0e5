using System;
using System.IO;
using System.Net;
using System.Threading;
using CyreTro.Http;
using Peldevio.Konfig;


namespace Konfig.Tests
{
    // The program as the start builds it, headless: Model.Start on a non-main-thread invoker with
    // a temporary data folder.
    public sealed class TestProgram : IDisposable
    {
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
