using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ELROTOR.KD.MeasureDataTransfer.Tests
{
    /// <summary>
    /// Through stubs/SqlServer; the clock is set through the SetLocalTime stand-in (LD_PRELOAD).
    /// </summary>
    public class DatabaseJobsTests
    {
        [Fact]
        public void OpenSetsClockFromDatabase()
        {
            int port = Host.FreePort();
            using (new SqlServerStandIn(port))
            {
                var watcher = Host.NewWatcher("DbT1", port);
                watcher.Start();
                // Only the log line is checked here, not the clock value that was set.
                Host.WaitFor(() => Host.Logged("Set DateTime") > 0);
                watcher.Stop();
            }
        }

        [Fact]
        public void LinesAreSentInOrderAndLeaveQueueWhileEmptyLineIsDropped()
        {
            int port = Host.FreePort();
            using (var server = new SqlServerStandIn(port))
            {
                var watcher = Host.NewWatcher("DbT2", port);
                // The blank middle line must not become a call: the wait below wants exactly two
                // calls and an empty queue file.
                File.WriteAllLines(Path.Combine(watcher.WatchPath, "m3.txt"), new[] { "first", "", "second" });
                watcher.Start();
                Host.WaitFor(() => server.Calls().Length == 2 && Host.Queue("DbT2").Count == 0);
                watcher.Stop();

                // Minutes east of UTC, the same way the watcher is expected to send @pUtcOffset; a
                // zone at UTC+9 gives 540.
                var offset = (int)TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
                var calls = server.Calls();
                for (int i = 0; i < 2; i++)
                {
                    var fields = calls[i].Split('\t');
                    Assert.Equal(new[] { "MES.usp_SmartApp_DoMakeMeasureData", "@pSystemCode=S1", "@pTerminalID=DbT2",
                        "@pFileName=m3.txt", "@pUtcOffset=" + offset, "@pData=" + (i == 0 ? "first" : "second") }, fields.Take(6));
                    Assert.InRange(DateTime.Parse(fields[6].Substring("@pProcessDateTime=".Length)),
                        DateTime.Now.AddMinutes(-1), DateTime.Now);
                }
            }
        }

        [Fact]
        public void FailedEntryStaysAndThreeFailuresRebuildConnection()
        {
            int port = Host.FreePort();
            using (var server = new SqlServerStandIn(port))
            {
                var watcher = Host.NewWatcher("DbT3", port);
                watcher.SystemCode = null;
                File.WriteAllLines(Path.Combine(watcher.WatchPath, "m4.txt"), new[] { "kept" });
                watcher.Start();
                // The first rebuild has logged ReStart and opened the connection again before the
                // wait moves on.
                Host.WaitFor(() => Host.Logged("Database ReStart") > 0 && Host.Logged("Database Opened") > 1);
                // Stopped while the next rebuild waits between closing and opening.
                Host.WaitFor(() => Host.Logged("Database Closed") > 1);
                watcher.Stop();
                // Exactly two ReStart lines means stopping during the second rebuild let no third
                // one begin.
                Assert.Equal(2, Host.Logged("Database ReStart"));

                Assert.Empty(server.Calls());
                // The failed entry must still be at the head of the queue file, with its text
                // unchanged.
                Assert.Equal("kept", ((QueueItemInfo)Host.Queue("DbT3").Peek()).Packet);
            }
        }

        [Fact]
        public void WatcherStartedBeforeDatabaseListensTransfersOnceItDoes()
        {
            int port = Host.FreePort();
            var watcher = Host.NewWatcher("DbT4", port);
            File.WriteAllLines(Path.Combine(watcher.WatchPath, "m5.txt"), new[] { "late" });
            watcher.Start();
            Host.WaitFor(() => Host.Logged("Database Exception") > 0);
            using (var server = new SqlServerStandIn(port))
            {
                Host.WaitFor(() => server.Calls().Length == 1);
                watcher.Stop();
            }
        }
    }
}
