using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Awoo.IO;
using log4net.Appender;
using log4net.Config;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELROTOR.KD.MeasureDataTransfer.Tests
{
    /// <summary>
    /// Sets up a watcher as the host does, and reads what it logs and queues.
    /// </summary>
    static class Host
    {
        /// <summary>
        /// Static and shared, so Logged counts everything since the last NewWatcher call.
        /// </summary>
        private static readonly MemoryAppender _Log = new MemoryAppender();

        static Host()
        {
            BasicConfigurator.Configure(_Log);
        }

        public static MesuareDataTransfer NewWatcher(string terminalID, int port)
        {
            _Log.Clear();
            // The same path Queue opens; File.Delete does nothing when the file is missing, so the
            // queue starts empty either way.
            File.Delete(Path.Combine(Application.StartupPath, terminalID + ".dat"));
            return new MesuareDataTransfer
            {
                WatchPath = NewFolder(),
                BackupPath = NewFolder(),
                TerminalID = terminalID,
                SystemCode = "S1",
                DBServer = "127.0.0.1," + port
            };
        }

        public static FileQueue Queue(string terminalID)
        {
            return new FileQueue(Path.Combine(Application.StartupPath, terminalID + ".dat"), typeof(QueueItemInfo), 100000);
        }

        public static int Logged(string text)
        {
            // Substring match over all buffered events, so "Database Opened" counts every opening
            // since the buffer was cleared.
            return _Log.GetEvents().Count(e => e.RenderedMessage.Contains(text));
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and fails the test with "timed out" after 30 seconds.
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string NewFolder()
        {
            // A new uniquely named folder under the temp path for each call, so tests never see
            // each other's files.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }

    /// <summary>
    /// Runs stubs/SqlServer on a port and keeps the procedure calls it prints.
    /// </summary>
    sealed class SqlServerStandIn : IDisposable
    {
        private readonly Process _Process;
        private readonly List<string> _Lines = new List<string>();

        public SqlServerStandIn(int port)
        {
            // Runs SqlServer.exe from the test output folder under mono, with the port as its only
            // argument.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), port));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            _Process = Process.Start(start);
            // The handler runs on another thread, hence the lock; it is attached before
            // BeginOutputReadLine, so no line is lost.
            _Process.OutputDataReceived += (s, e) => { lock (_Lines) { _Lines.Add(e.Data); } };
            _Process.BeginOutputReadLine();
            Host.WaitFor(() => { lock (_Lines) { return _Lines.Count > 0; } });
        }

        public string[] Calls()
        {
            lock (_Lines)
            {
                // Call lines start with the procedure name as sent, such as
                // MES.usp_SmartApp_DoMakeMeasureData; null marks the end of output and is skipped.
                return _Lines.Where(l => l != null && l.StartsWith("MES.")).ToArray();
            }
        }

        public void Dispose()
        {
            _Process.Kill();
            _Process.Dispose();
        }
    }
}
