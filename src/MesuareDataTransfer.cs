/*
 * Plugs into a file-watcher host to move measurement files into the database. Each scanned file is
 * read line by line, and every line is wrapped in a QueueItemInfo and enqueued in a FileQueue
 * named after TerminalID. The file is then moved to a dated backup folder. A one-shot timer drains
 * the queue one entry per tick through DataManager.DoProcessTerminalData, dequeuing an entry only
 * after it succeeds or fails with a severity 15 SQL error. _lockObject is shared by the scan,
 * timer and stop paths, and OnStart creates the queue, timer and DataManager they use.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Awoo.FileWatcher.Core;
using Awoo.IO;
using log4net;
using System.ComponentModel;
using System.Drawing.Design;
using System.Data.SqlClient;
using log4net.Repository.Hierarchy;

namespace ELROTOR.KD.MeasureDataTransfer
{
    [FileWatcherAttribute("MeasureData", "Transfer MeasureData")]
    public class MesuareDataTransfer : FileWatcherBase
    {
        private ILog _Log;

        /// <summary>
        /// Created in the first OnStart and kept across stop and start, so entries left unsent stay
        /// queued for the next run.
        /// </summary>
        private FileQueue _FileQueue;

        private System.Threading.Timer _QueueTimer;
        /// <summary>
        /// Nulled by OnStop and recreated by the next OnStart; QueueCall treats null as stopped.
        /// </summary>
        private DataManager _DataManager;
        [Category("General")]
        [Browsable(false)]
        public string LineCode { get; set; }
        [Category("General")]
        [Browsable(false)]
        public string RouteCode { get; set; }
        [Category("General")]
        [Browsable(false)]
        public string DefectRouteCode { get; set; }
        [Category("General")]
        [Browsable(false)]
        public string RouteTestTypeCode { get; set; }

        [Category("General")]
        [Description("Set to SystemCode")]
        public string SystemCode { get; set; }
        [Category("General")]
        [Description("Set to TerminalID")]
        public string TerminalID { get; set; }
        [Category("General")]
        [Description("Set to Log Level")]
        public LogLevels LogLevel { get; set; }
        [Category("General")]
        [Description("처리실행 타임아웃")]
        public int CommandTimeout { get; set; } = 3;
        

        [Category("Database")]
        [DisplayName("1.Server")]
        [Description("Database Server IP")]
        public string DBServer { get; set; }
        [Category("Database")]
        [DisplayName("2.Name")]
        [Description("Database Name")]
        public string DBName { get; set; }
        [Category("Database")]
        [DisplayName("3.User")]
        [Description("Database User Name")]
        public string DBUser { get; set; }
        [Category("Database")]
        [DisplayName("4.Password")]
        [Description("Database Password")]
        [PasswordPropertyText(true)]
        public string DBPasssword { get; set; }

        [Category("Monitoring")]
        [Description("Monitoring Port")]
        [Browsable(false)]
        public int MonitoringPort { get; set; }
        [Category("Monitoring")]
        [Description("Local IP Address")]
        [Browsable(false)]
        public string LocalIPAddress { get; set; }
        [Category("Monitoring")]
        [Description("Interval")]
        public int QueueInterval { get; set; } = 10;

        /// <summary>
        /// Defaults to a Backup folder under the host's startup path; BackupFile adds month and day
        /// subfolders beneath it.
        /// </summary>
        private string _BackupPath = Path.Combine(FileWatcherManager.StartupPath, "Backup");

        [Description("Set to Backup Directory")]
        [Editor(typeof(UIFolderSelectEditor), typeof(UITypeEditor))]
        public string BackupPath
        {
            get
            {
                return _BackupPath;
            }
            set
            {
                _BackupPath = value;
            }
        }
        public MesuareDataTransfer()
            : base()
        {
            // Each database setting still empty after the base constructor gets a default here;
            // values assigned later replace it.
            if (string.IsNullOrEmpty(this.DBServer))
            {
                this.DBServer = "database.windows.net";
            }

            if (string.IsNullOrEmpty(this.DBName))
            {
                this.DBName = "SmartFrameworkV2";
            }

            if (string.IsNullOrEmpty(this.DBUser))
            {
                this.DBUser = "transfer_user";
            }

            if (string.IsNullOrEmpty(this.DBPasssword))
            {
                this.DBPasssword = "<password>";
            }

            _Log = LogManager.GetLogger("Measure Data Transfer");
        }

        protected int GetUtcOffset()
        {
            // Local offset from UTC in whole minutes at the current moment, so daylight saving in
            // effect now counts; for UTC+09:00 it is 540, and for UTC-03:30 it is -210.
            return (int) System.TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).TotalMinutes;
        }

        #region "Override methods"
        private object _lockObject = new object();


        protected override void OnStart()
        {
            base.OnStart();
            ((Hierarchy)_Log.Logger.Repository).Root.Level = LogLevelInfo.GetLogLevel(this.LogLevel);

            if (_FileQueue == null)
            {
                // The queue file sits in the application folder as <TerminalID>.dat, so each
                // terminal keeps its own backlog.
                _FileQueue = new FileQueue(Path.Combine(Application.StartupPath, string.Format(@"{0}.dat", TerminalID)),
                    typeof(QueueItemInfo), 100000);
            }

            // First tick comes after one second; QueueCall then switches the timer to one-shot and
            // rearms it itself.
            _QueueTimer = new System.Threading.Timer(this.QueueCall, null, 1000, this.QueueInterval);

            if (_DataManager == null)
            {
                _DataManager = new DataManager();
            }

            try
            {
                var offset = this.GetUtcOffset();
                _DataManager.Start(string.Format("Data Source={0};initial Catalog={1};User ID={2};Password={3}",
                    DBServer, DBName, DBUser, DBPasssword), offset);
            }
            catch (Exception ex)
            {
                // Start failures are only logged; the timer is already running, so later ticks see
                // IsConnected false and log that instead.
                _Log.Error("Except on OnStart", ex);
            }
        }

        /// <summary>
        /// Counts consecutive packet calls that failed with a SqlException other than severity 15;
        /// a success or a restart resets it.
        /// </summary>
        private int _DatabaseTryCount = 0;
        private void QueueCall(object state)
        {
            // Holding the lock for the whole call lets OnStop wait for a running call; a call
            // that fires after OnStop finds _DataManager cleared and leaves the timer stopped.
            lock (_lockObject)
            {
                if (_DataManager == null)
                {
                    return;
                }

                // Disarming the timer while the call runs keeps ticks from piling up on the lock;
                // the restart branch and the normal end rearm it.
                _QueueTimer.Change(Timeout.Infinite, Timeout.Infinite);

                if (_DataManager.IsConnected)
                {
                    // Example: three ticks in a row fail with severity 16 errors, leaving the
                    // count at 3. The next connected tick sends nothing, restarts the DataManager
                    // after a three-second pause, and a later tick retries the same head entry.
                    if (_DatabaseTryCount >= 3)
                    {
                        _DatabaseTryCount = 0;
                        _DataManager.Stop();
                        System.Threading.Thread.Sleep(3000);
                        _Log.Info("Database ReStart");

                        var offset = this.GetUtcOffset();

                        _DataManager.Start(string.Format("Data Source={0};initial Catalog={1};User ID={2};Password={3}",
                            DBServer, DBName, DBUser, DBPasssword), offset);

                        _QueueTimer.Change(this.QueueInterval, Timeout.Infinite);
                        return;
                    }

                    try
                    {
                        if (_FileQueue.Count > 0)
                        {
                            // Peek leaves the entry at the head, so a failed call retries that
                            // same entry on the next tick and the order is kept.
                            var fi = (QueueItemInfo)_FileQueue.Peek();
                            _Log.Debug(string.Format("Call DoProcessTerminalData :\t{0}", fi.Packet));
                            _DataManager.DoProcessTerminalData(this.SystemCode, this.TerminalID, fi.Packet,
                                fi.FileName, fi.ScanDateTime, this.CommandTimeout);
                            _FileQueue.Dequeue();

                            _DatabaseTryCount = 0;
                        }
                    }
                    catch (SqlException sqlex)
                    {
                        _Log.Error("Except on DoProcessTerminalData", sqlex);

                        // Severity 15 drops the entry so it is not retried; other SQL errors keep
                        // it and count toward the restart above.
                        if (sqlex.Class == 15)
                        {
                            _FileQueue.Dequeue();
                        }
                        else
                        {
                            _DatabaseTryCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any other error keeps the entry and leaves the timer to be rearmed below.
                        _Log.Error("Except on DoProcessTerminalData", ex);
                    }
                }
                else
                {
                    // While the connection is not open, nothing is sent and the failure count
                    // stays as it was; DataManager's own reconnect loop runs meanwhile.
                    _Log.Debug("DataManager was not connected");
                }

                _QueueTimer.Change(this.QueueInterval, Timeout.Infinite);
            }
        }

        protected override void OnStop()
        {
            // Taking _lockObject waits for a running QueueCall or an enqueue in progress before
            // tearing down.
            lock (_lockObject)
            {
                _QueueTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _QueueTimer.Dispose();
                _DataManager.Stop();
                _DataManager = null;
            }

            base.OnStop();
        }

        /// <summary>
        /// Name of the most recently read file, cleared by a successful backup; only one name is
        /// tracked, so files that alternate within a scan reset each other's count.
        /// </summary>
        private string _LastFileName = "";
        /// <summary>
        /// Counts repeat scans of _LastFileName: 0 on its first scan and 3 on the fourth, which
        /// switches to backup only.
        /// </summary>
        private int _TryCount = 0;

        /// <summary>
        /// A file is backed up after its lines are queued; if the same name comes up three scans in
        /// a row, it is backed up without being read again. A backup that succeeds clears the
        /// name, so the next file under it is read.
        /// </summary>
        protected override void OnFileScanned(string[] files)
        {
            foreach (string file in files)
            {
                string fileName = Path.GetFileName(file);
                try
                {
                    if (_LastFileName == fileName)
                    {
                        _TryCount++;
                        if (_TryCount >= 3)
                        {
                            try
                            {
                                _Log.Debug(string.Format("Try 3 Count {0} Error", fileName));
                                BackupFile(file);
                            }
                            catch {}
                            
                            continue;
                        }
                    }
                    else
                    {
                        _LastFileName = fileName;
                        _TryCount = 0;
                    }

                    _Log.Debug(string.Format("Try to process file : {0}", fileName));
                    _Log.Debug(string.Format("File scanned : {0}", fileName));

                    // A read failure goes to the outer catch: nothing is queued or moved, and the
                    // name stays recorded, so the next scan counts it.
                    string[] lines = File.ReadAllLines(file);
                    int i = 1;

                    foreach (string line in lines)
                    {
                        _Log.Debug(string.Format(" Try to process line[{0}] of {1} :\t{2}", i++, file, line));
                        try
                        {
                            QueueItemInfo fileItem = new QueueItemInfo();
                            fileItem.TerminalID = TerminalID;
                            fileItem.Packet = line;
                            fileItem.FileName = fileName;
                            fileItem.ScanDateTime = DateTime.Now;

                            // Each line is enqueued under _lockObject so it never interleaves with
                            // QueueCall's Peek and Dequeue or with OnStop.
                            lock (_lockObject)
                            {
                                _FileQueue.Enqueue(fileItem);    
                            }
                        }
                        catch (Exception ex)
                        {
                            // A line that fails to enqueue is logged and skipped; the file is
                            // still backed up below, so that line is not read from it again.
                            _Log.Error(string.Format("Except on ProcessFile : {0}", fileName), ex);
                        }
                    }

                    _Log.Debug(string.Format("Backup To {0}", file));
                    // Reached even when some lines failed; BackupFile logs its own errors, so a
                    // failed move leaves the file in place for the next scan.
                    BackupFile(file);
                }
                catch (Exception ex)
                {
                    _Log.Error(string.Format("Except on OnFileScanned : {0}", fileName), ex);
                }
            }
        }

        private void BackupFile(string file)
        {
            try
            {
                _Log.Debug(string.Format("BackupFile : {0}", file));
                string fileName = Path.GetFileName(file);

                var backupPath = this.BackupPath;

                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }

                // The destination is BackupPath\yyyy-MM\yyyy-MM-dd\<name>, using the local date at
                // the time of the move.
                var subDir = DateTime.Today.ToString("yyyy-MM");
                backupPath = Path.Combine(backupPath, subDir);

                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }

                subDir = DateTime.Today.ToString("yyyy-MM-dd");
                backupPath = Path.Combine(backupPath, subDir);

                if (!Directory.Exists(backupPath))
                {
                    Directory.CreateDirectory(backupPath);
                }

                string destFile = Path.Combine(backupPath, fileName);

                // An older backup with the same name is deleted, because File.Move fails on an
                // existing target; the new file replaces it.
                if (File.Exists(destFile)) { File.Delete(destFile); }
                File.Move(file, destFile);
                _LastFileName = "";
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, leaving the file in place and _LastFileName
                // set, so the retry count keeps growing on later scans.
                _Log.Error(string.Format("Except on BackupFile {0} : {1}", file, ex.Message));
            }
        }
        #endregion
    }
}
