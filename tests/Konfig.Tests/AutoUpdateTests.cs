/*
 * Drives the program's update check end to end against a local HTTP server that serves an
 * application feed, a history page and a shell installer. ServeFeed answers every request from one
 * handler, choosing the body by the end of the path and counting feed requests. Each test points
 * the preferences' AppFeed at that server, starts a check through the program's updater, and then
 * follows the update view model's text, buttons and events until the expected state appears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Http;
using Peldevio.Konfig;
using Xunit;

namespace Konfig.Tests
{
    public class AutoUpdateTests
    {
        /// <summary>
        /// Counts the feed requests seen by this test; xUnit builds a new instance for each test,
        /// so the count starts at zero every time. It is incremented with Interlocked because the
        /// handler may run on a server thread.
        /// </summary>
        int iFeedRequests;

        // Serves an application feed listing aVersion, and an installer script that leaves a mark.
        HttpFramework ServeFeed(string aVersion, string aMark)
        {
            var server = new HttpFramework(e =>
            {
                string path = (string)e["owin.RequestPath"];
                if (path.EndsWith("feed.xml"))
                    Interlocked.Increment(ref iFeedRequests);
                // The installer is a shell script whose first command writes the mark file. The
                // long trailing line is a shell comment that pads the script to about 200 KB
                // without changing what it runs, while the first test expects progress above zero
                // during the download. Any other path, such as history.html, gets a short text
                // body.
                string body = path.EndsWith("feed.xml")
                    ? "<releases><release name=\"Konfig\" version=\"" + aVersion + "\" quality=\"stable\" history=\"history.html\" uri=\"install.sh\"/></releases>"
                    : path.EndsWith("install.sh") ? "#!/bin/sh\necho installed > " + aMark + "\n" + new string('#', 200000) + "\n" : "history";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ((IDictionary<string, string[]>)e["owin.ResponseHeaders"])["Content-Length"] = new[] { bytes.Length.ToString() };
                ((Stream)e["owin.ResponseBody"]).Write(bytes, 0, bytes.Length);
                return Task.FromResult(0);
            }, 4, 0, "127.0.0.1");
            return TestProgram.Serve(server);
        }

        [Fact]
        public void NewerVersionIsOfferedDownloadedAndStarted()
        {
            string mark = Path.Combine(TestProgram.TempFolder("konfig-mark"), "mark");
            using (var feed = ServeFeed("9.1.0", mark))
            using (var program = new TestProgram())
            {
                var vm = program.Model.AutoUpdaterViewModel;
                program.Model.Preferences.AppFeed = feed.GetUri(new[] { "feed.xml" });
                bool started = false;
                uint progress = 0;
                vm.EventUpdateStarted += (s, e) => started = true;
                // Progress may be reported any number of times, so the largest value seen is kept
                // and the later assertion needs only one report above zero.
                vm.EventChanged += (s, e) => progress = Math.Max(progress, vm.ProgressValue);
                AppKonfig.Instance.AutoUpdater.CheckForUpdates();
                TestProgram.WaitFor(() => vm.ButtonUpdateEnabled);
                Assert.Equal("There is a new version of Konfig (eReleaseQualityStable 9.1.0) available.", vm.Text1);
                Assert.Equal("Not Now", vm.ButtonCloseText);
                Assert.EndsWith("history.html", vm.WebViewUri);
                // The click runs through the program's invoker, and the lambda returns 0 only to
                // give it a result.
                program.OnInvoker(() => { vm.ButtonUpdateClicked((a, b, c, d) => true); return 0; });
                TestProgram.WaitFor(() => started);
                Assert.True(progress > 0);
                // The mark file appears only once the downloaded script has been started and has
                // run; off Windows, Install first makes it executable.
                TestProgram.WaitFor(() => File.Exists(mark));
            }
        }

        [Fact]
        public void SameVersionIsUpToDateAndCheckBoxFollowsPreference()
        {
            // No installer is fetched in this test, so the mark path is never written.
            using (var feed = ServeFeed("1.0.0", "/dev/null"))
            using (var program = new TestProgram())
            {
                var vm = program.Model.AutoUpdaterViewModel;
                // Before any feed is set, the view model already settles on the up-to-date text;
                // waiting for it keeps that first change out of the list gathered below.
                TestProgram.WaitFor(() => vm.Text1 == "Konfig is up to date.");
                var texts = new List<string>();
                vm.EventChanged += (s, e) => texts.Add(vm.Text1);
                program.Model.Preferences.AppFeed = feed.GetUri(new[] { "feed.xml" });
                AppKonfig.Instance.AutoUpdater.CheckForUpdates();
                // The feed offers 1.0.0, which this test expects not to be newer than the running
                // version, because CheckForUpdate keeps only versions that compare above it. Such
                // a check raises exactly two changes: the checking text and then the result.
                TestProgram.WaitFor(() => texts.Count == 2);
                Assert.Equal(new[] { "Checking for updates...", "Konfig is up to date." }, texts);
                // A single check reads the feed exactly once.
                Assert.Equal(1, iFeedRequests);
                Assert.False(vm.ButtonUpdateEnabled);
                Assert.True(vm.ButtonCheckForUpdatesChecked);
                // The preference changes before the click returns, but the check box follows it
                // only later, hence the wait.
                vm.ButtonCheckForUpdatesClicked();
                Assert.False(program.Model.Preferences.AppCheckForUpdates);
                TestProgram.WaitFor(() => !vm.ButtonCheckForUpdatesChecked);
            }
        }
    }
}
