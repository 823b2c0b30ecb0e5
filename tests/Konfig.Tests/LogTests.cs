/*
 * Writes three records through a single-file log appender, one with a format argument and one with
 * an exception, and checks its entry count and returned text. It then writes once more after
 * reading that text and checks that the file on disk holds both the first and the last record,
 * with the storage root pointed at a fresh temporary folder.
 */
using System;
using System.IO;
using CyreTro.Os.App;
using ohLog;
using Xunit;

namespace Konfig.Tests
{
    public class LogTests
    {
        [Fact]
        public void SingleFileAppenderWritesRecordsAndReopensItsFile()
        {
            AppFolder.LocalApplicationStorage = Path.Combine(Path.GetTempPath(), "konfig-log-" + Guid.NewGuid().ToString("N"));
            string file = Path.Combine(AppFolder.LocalApplicationStorage, "Logs", "app.log");
            using (var appender = new LogSingleFileAppender("Logs", "app.log"))
            {
                appender.Write("first");
                appender.Write("value {0}", 42);
                appender.Write("failed", new InvalidOperationException("boom"));
                Assert.Equal(3u, appender.LogEntryCount);
                string text = appender.LogText;
                Assert.Contains("first", text);
                Assert.Contains("value 42", text);
                Assert.Contains("boom", text);
                appender.Write("after reopen");
                // The using block disposes it a second time.
                appender.Dispose();
            }
            string written = File.ReadAllText(file);
            Assert.Contains("first", written);
            Assert.Contains("after reopen", written);
        }
    }
}
