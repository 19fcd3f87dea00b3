/*
 * Keeps one SQL Server connection open and reopens it after it closes. Each time the connection
 * opens, it sets the machine's local clock from a stored procedure, and it runs a stored procedure
 * for each queued measurement packet. Start disposes any earlier connection, builds a new one with
 * a state handler, then opens it on a background worker. Stop raises the stop flag before closing,
 * so no reopen follows. Opening and packet processing share _SyncObject, so a packet call waits
 * until an open attempt, clock sync included, has finished.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;
using log4net;
using System.Net.Sockets;

namespace ELROTOR.KD.MeasureDataTransfer
{
    /// <summary>
    /// Fixed-size sequential layout so each queued item marshals to a constant byte size; ByValTStr
    /// strings are cut to SizeConst - 1 characters, so packets over 254 characters lose their tail.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct QueueItemInfo
    {
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string TerminalID;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 255)]
        public string Packet;
        [MarshalAsAttribute(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string FileName;
        public DateTime ScanDateTime;
    }

    public class DataManager
    {
        #region SetTime

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetLocalTime(ref SYSTEMTIME systemtime);

        /// <summary>
        /// Field order and 16-bit members follow the Win32 SYSTEMTIME layout, which SetLocalTime
        /// reads as eight consecutive WORDs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SYSTEMTIME
        {
            public short year;
            public short month;
            public short dayOfWeek;
            public short day;
            public short hour;
            public short minute;
            public short second;
            public short milliseconds;
        }

        /// <summary>
        /// Copies each DateTime part into SYSTEMTIME, leaving dayOfWeek at zero, and returns the
        /// Win32 result; false means the clock was not set, and SetLastError = true lets
        /// Win32Exception report why.
        /// </summary>
        public static bool SetLocalTime(DateTime dateTime)
        {
            SYSTEMTIME systemTime = new SYSTEMTIME();
            systemTime.year = (short)dateTime.Year;
            systemTime.month = (short)dateTime.Month;
            systemTime.day = (short)dateTime.Day;
            systemTime.hour = (short)dateTime.Hour;
            systemTime.minute = (short)dateTime.Minute;
            systemTime.second = (short)dateTime.Second;
            systemTime.milliseconds = (short)dateTime.Millisecond;

            return SetLocalTime(ref systemTime);
        }

        #endregion
        /// <summary>
        /// Replaced on each Start and set to null by Close; Open and DoProcessTerminalData use it
        /// without a null check, so they rely on Start having created it.
        /// </summary>
        private SqlConnection _Connection;
        /// <summary>
        /// Read by the Closed handler: while false, each close schedules another open five seconds
        /// later.
        /// </summary>
        private bool _IsStop = false;
        private int _UtcOffset;

        /// <summary>
        /// Serializes Open with DoProcessTerminalData so a packet never runs on a connection that
        /// is in the middle of opening.
        /// </summary>
        private object _SyncObject = new object();

        public string ConnectionString { get; set; }

        public ILog Logger { get; set; }

        public bool IsConnected
        {
            get
            {
                return (_Connection != null 
                    && _Connection.State == ConnectionState.Open);
            }
        }

        public void Start(string connectionString, int utcOffset)
        {
            _UtcOffset = utcOffset;
            this.Logger = LogManager.GetLogger("DataManager");
            this.ConnectionString = connectionString;
            _IsStop = false;

            // Closing first disposes any connection from an earlier Start before Initialize
            // replaces the field.
            this.Close();
            this.Initialize();
            this.ReConnect();
        }

        public void Stop()
        {
            // Set before Close so the Closed event that Close raises does not schedule a
            // reconnect.
            _IsStop = true;

            this.Close();
        }

        private void Initialize()
        { 
            _Connection = new SqlConnection(this.ConnectionString);
            _Connection.StateChange += new StateChangeEventHandler((object s, StateChangeEventArgs e)=>{
                if (e.CurrentState == ConnectionState.Closed)
                {
                    this.Logger.Debug("Database Closed");

                    if (!_IsStop) {
                        // The five-second pause runs on the thread that saw the close; ReConnect
                        // then hands the open to a background worker.
                        Thread.Sleep(5000);
                        this.ReConnect();
                    }
                }
                else if (e.CurrentState == ConnectionState.Open)
                {
                    this.Logger.Debug("Database Opened");
                    

                    // Runs inside Open, under the lock DoProcessTerminalData takes, so queue work
                    // waits until the clock is set.
                    using (var cmd = new SqlCommand("MES.usp_SmartApp_GetDateTime", _Connection)) 
                    {
                        using (var da = new SqlDataAdapter(cmd)) {
                            var data = new DataTable();
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.Parameters.AddWithValue("@pUtcOffset", _UtcOffset);
                            
                            // Fill sits outside the try, so a procedure error propagates out of
                            // the handler into the Open call that raised the event.
                            da.Fill(data);
                            try
                            {
                                // Expects at least one row with a "Now" column in a form
                                // DateTime.Parse reads under the current culture; an empty result
                                // throws and is logged, as does a clock the process may not set.
                                if (!SetLocalTime(DateTime.Parse(data.Rows[0]["Now"].ToString())))
                                {
                                    throw new Win32Exception();
                                }
                                this.Logger.Debug("Set DateTime");

                            }
                            catch (Exception ex)
                            {
                                this.Logger.Error(ex.Message);
                            }
                        }

                    }
                }
            });
        }

        private void Open()
        {
            lock (_SyncObject)
            {
                // Only a Closed connection is opened; a call that finds it Open or in any other
                // state returns without doing anything.
                if (_Connection.State == ConnectionState.Closed)
                {
                    this.Logger.Debug("Database Open Start");

                    try
                    {
                        _Connection.Open();
                        return;
                    }
                    catch (Exception ex)
                    {
                        this.Logger.Debug(string.Format("Database Exception : {0}", ex.ToString()));

                        // A failed attempt waits five seconds while still holding _SyncObject,
                        // then queues another attempt on a new worker, so retries continue until
                        // one succeeds.
                        Thread.Sleep(5000);
                        this.ReConnect();
                    }
                }
            }
        }

        private void Close()
        {
            if (_Connection != null)
            {
                if (_Connection.State == ConnectionState.Open)
                {
                    // Only an open connection is closed explicitly; Dispose then releases it in
                    // any state, and nulling the field makes IsConnected false.
                    _Connection.Close();
                }

                _Connection.Dispose();
                _Connection = null;
            }
        }



        private void ReConnect()
        {
            this.Logger.Debug("Reconnect");

            // Running Open on a BackgroundWorker keeps the caller, including the StateChange
            // handler, from blocking on the lock or on the connect attempt.
            BackgroundWorker bgw = new BackgroundWorker();
            bgw.DoWork += new DoWorkEventHandler((s, e) => {
                this.Open();
            });

            bgw.RunWorkerAsync();
        }


        /// <summary>
        /// Shares the single connection with the clock-sync handler, so it waits on Open's lock;
        /// errors propagate to the caller, which decides whether to drop or retry the entry.
        /// </summary>
        public void DoProcessTerminalData(string systemCode, string terminalID, string data,  
            string fileName, DateTime now, int timeout)
        {
            lock (_SyncObject)
            {
                using (var cmd = new SqlCommand("MES.usp_SmartApp_DoMakeMeasureData", _Connection)) {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // CommandTimeout is in seconds; the entry's packet text, file name and scan
                    // time go to the procedure with the caller's system and terminal codes.
                    cmd.CommandTimeout = timeout;

                    cmd.Parameters.AddWithValue("@pSystemCode", systemCode);
                    cmd.Parameters.AddWithValue("@pTerminalID", terminalID);
                    cmd.Parameters.AddWithValue("@pFileName", fileName);
                    cmd.Parameters.AddWithValue("@pUtcOffset", _UtcOffset);
                    cmd.Parameters.AddWithValue("@pData", data);
                    cmd.Parameters.AddWithValue("@pProcessDateTime", now);

                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
