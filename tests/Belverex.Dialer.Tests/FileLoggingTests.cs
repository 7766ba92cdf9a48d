/*
 * Checks that FileLogging writes a traced line into a file named after today's date. It also
 * checks that a Start/Stop run deletes a log file dated 15 days back and keeps one dated 13 days
 * back.
 */
using System;
using System.Diagnostics;
using System.IO;
using MUC.Common;
using Xunit;

namespace Belverex.Dialer.Tests
{
    public class FileLoggingTests
    {
        [Fact]
        public void A_traced_line_lands_in_the_days_file_and_old_files_are_rolled_away()
        {
            var dataHome = Path.Combine(Path.GetTempPath(), "belverex-logging-" + Guid.NewGuid().ToString("N"));
            // On Unix, .NET takes LocalApplicationData from XDG_DATA_HOME, so there the log folder
            // lands under a fresh temp folder that is deleted at the end.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            var loggingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), @"Belverex\MUC\Logging");
            Directory.CreateDirectory(loggingPath);
            // The two seeded files sit on either side of the age limit the test expects: 15 days
            // old is removed and 13 days old stays.
            var old = Path.Combine(loggingPath, DateTime.Now.AddDays(-15).ToString("yyyy-MM-dd") + ".Belverex.Dialer.txt");
            var recent = Path.Combine(loggingPath, DateTime.Now.AddDays(-13).ToString("yyyy-MM-dd") + ".Belverex.Dialer.txt");
            File.WriteAllText(old, "old");
            File.WriteAllText(recent, "recent");

            FileLogging.Log.Start();
            FileLogging.Log.ProgramTraceLog(TraceLevel.Warning, "Test", "Hello log");
            FileLogging.Log.Stop();

            var today = File.ReadAllText(Path.Combine(loggingPath, DateTime.Now.ToString("yyyy-MM-dd") + ".Belverex.Dialer.txt"));
            // Tab-separated fields: ten digits, an ISO-style timestamp, a bracketed number, the
            // level, the category and the message.
            Assert.Matches(@"^\d{10}\t\d{4}-\d{2}-\d{2}T[\d:.]+\t\[\d+\]\tWarning\tTest\tHello log", today);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(recent));
            Directory.Delete(dataHome, true);
        }
    }
}
