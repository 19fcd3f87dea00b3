using System;
using System.IO;
using System.Threading;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace ELROTOR.KD.MeasureDataTransfer.Tests
{
    /// <summary>
    /// No database listens on the port here, so scanned lines stay in the queue file.
    /// </summary>
    public class FileJobsTests
    {
        [Fact]
        public void ScannedLinesWaitInQueueFileAfterStopAndFilesAreBackedUp()
        {
            var watcher = Host.NewWatcher("FileT1", Host.FreePort());
            watcher.LogLevel = LogLevels.Info;
            watcher.Start();
            // Setting LogLevel to Info is expected to set the log4net root level once the watcher
            // starts.
            Assert.Equal(Level.Info, ((Hierarchy)LogManager.GetRepository()).Root.Level);
            var backup = Path.Combine(watcher.BackupPath, DateTime.Today.ToString("yyyy-MM"),
                DateTime.Today.ToString("yyyy-MM-dd"), "m1.txt");
            // Four files in turn under one name, each written once the last is backed up.
            var lines = new[] { "first", "second", "third", "fourth", "fifth", "sixth", "seventh", "eighth" };
            for (int i = 0; i < lines.Length; i += 2)
            {
                // The file is written outside the watch folder and then moved in, so a scan can
                // only see it complete.
                var file = Path.Combine(watcher.BackupPath, "m1.txt");
                File.WriteAllLines(file, new[] { lines[i], lines[i + 1] });
                File.Move(file, Path.Combine(watcher.WatchPath, "m1.txt"));
                // Waiting until the backup holds this pair's first line shows this copy was
                // handled before the next one reuses the name.
                Host.WaitFor(() => File.Exists(backup) && File.ReadAllLines(backup)[0] == lines[i]);
            }
            watcher.Stop();

            var queue = Host.Queue("FileT1");
            // Four files of two lines give eight entries, and Dequeue must return them in the
            // order written.
            Assert.Equal(8, queue.Count);
            foreach (var line in lines)
            {
                var item = (QueueItemInfo)queue.Dequeue();
                Assert.Equal(new[] { "FileT1", line, "m1.txt" }, new[] { item.TerminalID, item.Packet, item.FileName });
            }
        }

        [Fact]
        public void FileThatCannotBeBackedUpIsReadOnThreeScansOnly()
        {
            var watcher = Host.NewWatcher("FileT2", Host.FreePort());
            // GetTempFileName creates a file, so BackupPath names a file rather than a folder and
            // no backup can succeed.
            watcher.BackupPath = Path.GetTempFileName();
            File.WriteAllText(Path.Combine(watcher.WatchPath, "m2.txt"), "only");
            watcher.Start();
            Host.WaitFor(() => Host.Logged("Try 3 Count m2.txt Error") > 0);
            // Sleeping past about one more scan interval gives a fourth read the chance to show up
            // if it were going to.
            Thread.Sleep(1500);
            watcher.Stop();

            Assert.Equal(3, Host.Logged("File scanned : m2.txt"));
            // Each of the three reads queued the one line again, so three entries are expected.
            Assert.Equal(3, Host.Queue("FileT2").Count);
        }
    }
}
