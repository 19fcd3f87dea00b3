// Stand-in for the host library Awoo.FileWatcher.Core: the base class of a watcher, which scans
// the watched folder while the watcher runs.
using System.ComponentModel;
using System.Drawing.Design;
using System.IO;
using System.Threading;

namespace Awoo.FileWatcher.Core
{
    public abstract class FileWatcherBase
    {
        private readonly object _ScanLock = new object();
        private Timer _ScanTimer;

        [Category("General")]
        [Description("Folder to watch")]
        [Editor(typeof(UIFolderSelectEditor), typeof(UITypeEditor))]
        public string WatchPath { get; set; }

        [Browsable(false)]
        public bool IsRunning { get; private set; }

        public void Start()
        {
            this.OnStart();
            this.IsRunning = true;
        }

        public void Stop()
        {
            this.OnStop();
            this.IsRunning = false;
        }

        /// <summary>
        /// Scans WatchPath about once a second, one scan at a time.
        /// </summary>
        protected virtual void OnStart()
        {
            _ScanTimer = new Timer(this.Scan, null, 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Waits for a running scan, then ends the scanning.
        /// </summary>
        protected virtual void OnStop()
        {
            lock (_ScanLock)
            {
                _ScanTimer.Dispose();
                _ScanTimer = null;
            }
        }

        protected abstract void OnFileScanned(string[] files);

        private void Scan(object state)
        {
            lock (_ScanLock)
            {
                if (_ScanTimer == null)
                {
                    return;
                }

                string[] files = Directory.Exists(this.WatchPath) ? Directory.GetFiles(this.WatchPath) : new string[0];
                if (files.Length > 0)
                {
                    this.OnFileScanned(files);
                }

                _ScanTimer.Change(1000, Timeout.Infinite);
            }
        }
    }
}
