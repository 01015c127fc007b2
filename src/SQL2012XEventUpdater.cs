/*
 * Runs a SQL Server Extended Events session and shows its events live in an Infragistics grid.
 * Initialize opens a connection that stays open, turns the session's XML description into DDL
 * through an XSLT template, gives it a free random name and creates it on the server. StartSession
 * builds the DataTable columns from the XML header row, binds the grid, starts the session, reads
 * the events in its file target and then blocks reading the live event stream. Each event becomes
 * a DataRow that is queued in _rowsToAdd under a lock and moved into the table on the UI thread
 * through Invoke, either once the queue passes the batch size or when the timer fires. _eventState
 * is shared by the reader, the timer and the UI; it decides which actions are allowed and whether
 * a failed read is reported or treated as the expected end of a pause or stop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Xsl;
using Microsoft.SqlServer.XEvent.Linq;

using TracerX;

using Infragistics.Win.UltraWinGrid;

namespace XEventsProfiler
{
    /// <summary>
    /// Implements IXEventUpdater for one session at a time; an instance holds one connection, one
    /// session name and one DataTable.
    /// </summary>
    class SQL2012XEventUpdater : IXEventUpdater
    {
        public static Logger Log = Logger.GetLogger("2012-Updater");

        /// <summary>
        /// A flush to the grid is forced when the queue holds more than this many rows, so on the
        /// sixth queued row; smaller batches wait for the timer.
        /// </summary>
        protected const int DATASET_BATCH_SIZE = 5;
        /// <summary>
        /// Timer interval in milliseconds for flushing rows that did not fill a batch.
        /// </summary>
        private const int UI_REFRESH_TIMEOUT = 500;
        /// <summary>
        /// Every time shown in the grid is written as a string in this format, in local time.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// Maximum number of characters of TextData shown in the visible column; the full text goes
        /// to TextData_full.
        /// </summary>
        protected static int TEXTDATA_COLUMN_WIDTH = 150;

        /// <summary>
        /// Only the first event_session of the XML is used; it supplies the column definitions,
        /// event definitions and filter predicates.
        /// </summary>
        protected XML.event_sessionsEvent_session _eventSession;
        protected SessionInfo _si;
        protected UltraGrid _gridEvents;
        private SqlConnection _connection;
        /// <summary>
        /// The dataset that the grid is bound to; it holds _dtEvents once InitializeDataSetsAndGrid
        /// has run.
        /// </summary>
        private DataSet _dsEvents = new DataSet("events");
        protected DataTable _dtEvents = new DataTable("eventData");
        /// <summary>
        /// Shared by the reading thread, the timer thread and the UI thread, so every access is
        /// inside lock (_rowsToAdd).
        /// </summary>
        protected List<DataRow> _rowsToAdd = new List<DataRow>(DATASET_BATCH_SIZE);
        protected EventState _eventState;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so its handler has to reach
        /// the grid through Invoke.
        /// </summary>
        private System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Used only to report progress once the session has started.
        /// </summary>
        private BackgroundWorker _worker;
        public bool AutoScroll { get; set; }

        public SQL2012XEventUpdater(BackgroundWorker worker)
        {
            _worker = worker;
        }
        /// <summary>
        /// Loads an embedded text resource named "XEventsProfiler.templates." plus the given path
        /// and returns its whole contents.
        /// </summary>
        private string ReadResourceFile(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream s = assembly.GetManifestResourceStream(string.Format("XEventsProfiler.templates.{0}",resourcePath)))
            using (StreamReader sr = new StreamReader(s))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Doubles every closing bracket so the name can sit inside [ ] in DDL, e.g. a]b becomes
        /// a]]b; the brackets themselves come from the caller's format string.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted N'...' literal, e.g.
        /// O'Neil becomes O''Neil.
        /// </summary>
        private static string QuoteLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Asks the server for a log directory through a resource query and builds the .xel path
        /// from it, e.g. directory D:\Logs and session s1 give D:\Logs\s1.xel.
        /// </summary>
        private string GetGenericLogFileName(string sessionName)
        {
            string getLogFilePath = ReadResourceFile("getLogFilePath.sql");



            using (SqlCommand command = new SqlCommand(getLogFilePath, _connection))
            {
                string logDirectory = (string)command.ExecuteScalar();
                return string.Format("{0}\\{1}.xel", logDirectory, sessionName);
            }
        }

        /// <summary>
        /// Runs a resource script before a new session is created; any failure is ignored, as noted
        /// below.
        /// </summary>
        private void DropZombieSessions()
        {
            try
            {
                string dropZombies = ReadResourceFile("dropZombieSessions.sql");
                using (SqlCommand command = new SqlCommand(dropZombies, _connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch  // If this fails do not worry about it; sessions will just be left lying around.
            {
            }
        }

        /// <summary>
        /// Unlike GetGenericLogFileName, this asks the server, with the session name as a
        /// parameter, for the file path of that session, and that is the path AddEventsFromFile
        /// reads.
        /// </summary>
        protected string GetRunningSessionLogFileName(string sessionName)
        {
            string getLogFilePath = ReadResourceFile("getExactLogFilePath.sql");
            using (SqlCommand command = new SqlCommand(getLogFilePath, _connection))
            {
                command.Parameters.Add("@sessionName", SqlDbType.VarChar);
                command.Parameters["@sessionName"].Value = sessionName;
                return (string)command.ExecuteScalar();
            }
        }

        /// <summary>
        /// Adds an event_file target at the generic path to the current session; PauseSession calls
        /// it after the session is stopped. The name is escaped as an identifier and the path as a
        /// literal.
        /// </summary>
        private void AddFileTarget()
        {
            string commandText = string.Format(@"ALTER EVENT SESSION [{0}] ON SERVER ADD TARGET package0.event_file(SET filename=N'{1}')", QuoteIdentifier(_si.Name),QuoteLiteral(GetGenericLogFileName(_si.Name)));

            using (SqlCommand command = new SqlCommand(commandText, _connection))
            {
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Counts server sessions with the given name; GenerateQueryForSession keeps drawing random
        /// names until this returns false.
        /// </summary>
        private bool DoesSessionExist(string sessionName)
        {
            const string checkForSessionWithGivenNameSql = @"select count(name) from sys.server_event_sessions where name = @name";

            using (SqlCommand checkCmd = new SqlCommand(checkForSessionWithGivenNameSql, _connection))
            {
                checkCmd.Parameters.Add("@name", SqlDbType.VarChar);
                checkCmd.Parameters["@name"].Value = sessionName;

                int cnt = (int)checkCmd.ExecuteScalar();
                return (cnt > 0);
            }
        }

        /// <summary>
        /// The parameter only serves the IF EXISTS check, because DDL cannot take the session name
        /// as a parameter, so the escaped name is formatted into the DROP. Failures are logged and
        /// not rethrown, so StopSession still goes on to close the connection.
        /// </summary>
        private void DropEventSession()
        {
            try
            {
                const string dropEventSessionSql =
                    @"IF EXISTS(SELECT * FROM sys.server_event_sessions WHERE name=@name) DROP EVENT SESSION [{0}] ON SERVER";
                string dropCommand = string.Format(dropEventSessionSql, QuoteIdentifier(_si.Name));
                using (SqlCommand command = new SqlCommand(dropCommand, _connection))
                {
                    command.Parameters.Add("@name", SqlDbType.VarChar);
                    command.Parameters["@name"].Value = _si.Name;
                    command.ExecuteNonQuery();

                    Log.Info("Dropped event session: ", _si.Name);
                }
            }
            catch (Exception e)
            {
                Log.Error("Dropping event session failed: ", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// Removes the event_file target from the running session; errors go to the caller, and
        /// ReadXEventsFromFile's catch handles them.
        /// </summary>
        private void DropFileTargetOfRunningSession()
        {
            const string dropFileTargetSql =
                @"ALTER EVENT SESSION [{0}] on server drop target event_file";
            var command = string.Format(dropFileTargetSql, QuoteIdentifier(_si.Name));
            using (SqlCommand sqlCommand = new SqlCommand(command, _connection))
            {
                sqlCommand.ExecuteNonQuery();
                Log.Info("Dropped file target of event session: ", _si.Name);
            }
        }

        /// <summary>
        /// The XSLT writes the DDL into sqlHolder through sWriter. The session name and file path
        /// are not known to the template, so they are put in afterwards by replacing its
        /// placeholders.
        /// </summary>
        private string GenerateQueryForSession()
        {
            StringBuilder sqlHolder = new StringBuilder(5000);
            StringWriter sWriter = new StringWriter(sqlHolder);


            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream xml = _si.eventSessions.ToXmlStream())
            using (Stream xsl = assembly.GetManifestResourceStream("XEventsProfiler.templates.templateToDDL.xsl"))
            {
                XmlReader reader = XmlReader.Create(xml);
                XmlReader transformerReader = XmlReader.Create(xsl);

                XslCompiledTransform transformer = new XslCompiledTransform();
                transformer.Load(transformerReader);
                transformer.Transform(reader, null, sWriter);

                reader.Close();
                transformerReader.Close();

                Log.Info("Transformed the XML to DDL");
            }

            string sessionName;

            // Names look like melretro_<template>_<computer>_<n> with n from 1000 to 1999, since
            // the upper bound of Next is exclusive; a name already on the server is redrawn.
            Random r = new Random();
            do
            {
                sessionName = string.Format("melretro_{0}_{1}_{2}", _si.Template, SystemInformation.ComputerName,
                    r.Next(1000, 2000));
            } while (DoesSessionExist(sessionName));

            // Set before the DDL runs, so every later command (start, pause, drop, file lookup)
            // uses this generated name.
            _si.Name = sessionName;


            // The template's name placeholder is its own name in braces, e.g. {TSQL} for template
            // TSQL.
            sqlHolder.Replace("{" + _si.Template + "}", sessionName);
            sqlHolder.Replace("{filepath}", GetGenericLogFileName(sessionName));

            return sqlHolder.ToString();
        }
        public static void ThreadSafe(Action action)
        {
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal, new MethodInvoker(action));
        }



        /// <summary>
        /// Does real work only from Started or Paused. The state becomes Cancelling before the
        /// session is dropped so that the reader, whose stream breaks, treats its failure as
        /// expected. Every exception is swallowed, and the finally block always leaves the state
        /// Stopped, even when nothing was done.
        /// </summary>
        private void StopSession(bool insertStopRow)
        {
            try
            {
                if (_eventState == EventState.Started
                    || _eventState == EventState.Paused)
                {
                    _timer.Stop();
                    _eventState = EventState.Cancelling;

                    DropEventSession();
                    _connection.Close();

                    if (insertStopRow)
                    {
                        InsertStatusRow("Session Stop");
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                _eventState = EventState.Stopped;
            }
        }

        void IXEventUpdater.Cleanup()
        {

            // Stops without adding a stop row to the grid.
            StopSession(false);
        }

        /// <summary>
        /// Stores the grid and session, opens the connection that the later commands share, clears
        /// leftover sessions and creates the new one; any failure is logged and rethrown as
        /// EventException.
        /// </summary>
        public void Initialize(SessionInfo si, UltraGrid gridEvents)
        {
            try
            {
                _gridEvents = gridEvents;
                _si = si;
                _eventSession = _si.eventSessions.@event_session[0];

                _connection = new SqlConnection(si.ConnectionString);
                _connection.Open();

                DropZombieSessions();


                string sql = GenerateQueryForSession();

                using (var command = new SqlCommand(sql, _connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                Log.Error("Initialization failed", e.Message, e.StackTrace);

                throw new EventException("Event creation failed", e);
            }
        }

        /// <summary>
        /// Reads the file target of the running session, cached to disk, and turns each stored
        /// event into a row the same way live events are handled.
        /// </summary>
        protected virtual void AddEventsFromFile()
        {
            string fileName = GetRunningSessionLogFileName(_si.Name);

            using (QueryableXEventData data = new QueryableXEventData(_si.ConnectionString,
    fileName, EventStreamSourceOptions.EventFile,
    EventStreamCacheOptions.CacheToDisk))
            {
                foreach (PublishedEvent evt in data)
                {
                    AddEventInfo(evt);
                }
            }
        }

        /// <summary>
        /// Shows what the file target held before live reading starts, then drops the target, which
        /// leaves the session without an event_file target, the state PauseSession expects when it
        /// adds one back.
        /// </summary>
        private void ReadXEventsFromFile()
        {
            try
            {
                AddEventsFromFile();
            

            // The rows from the file are flushed at once instead of waiting for a full batch or
            // the timer.
            Exception rowAddException = (Exception) _gridEvents.Invoke(
                new Func<Exception>(AddRowToGrid));
            if (rowAddException != null)
            {
                throw new EventException("Error occured while displaying new rows. Please restart the session.",
                    rowAddException);
            }

            _gridEvents.Invoke(new Action(GridDisableAutofit));

            DropFileTargetOfRunningSession();
            }
            catch (Exception e)
            {
                // Failures while pausing or stopping are expected and swallowed. Otherwise the
                // error row is added while the state still allows it, StopSession runs, and Error
                // is set after it because StopSession always leaves Stopped.
                if (_eventState != EventState.Cancelling
                    && _eventState != EventState.Stopped
                    && _eventState != EventState.Pausing
                    && _eventState != EventState.Paused)
                {
                    Log.Error("Fetch events from file failed", e.Message, e.StackTrace);

                    InsertStatusRow("Session Error");

                    StopSession(false);
                    _eventState = EventState.Error;

                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. Unbinding and clearing the layouts before rebinding makes the
        /// grid build its columns again from _dsEvents. Each column is looked up in the XML by its
        /// key, so every visible table column must have a definition there.
        /// </summary>
        private void ResetDataGrid()
        {
            _gridEvents.DataSource = null;
            _gridEvents.ResetDisplayLayout();
            _gridEvents.Layouts.Clear();
            _gridEvents.DataSource = _dsEvents;

            foreach (UltraGridColumn c in _gridEvents.DisplayLayout.Bands[0].Columns)
            {
                if (c.Key == "TextData_full")
                {
                    c.Hidden = true;
                }
                else
                {
                    // Numeric columns, uint and long, are right-aligned; all others keep the
                    // default.
                    if (_eventSession.Columns[c.Key].type == XML.melretro_column_type.@uint
                        || _eventSession.Columns[c.Key].type == XML.melretro_column_type.@long)
                    {
                        c.CellAppearance.TextHAlign = Infragistics.Win.HAlign.Right;
                    }

                    c.Width = (int) _eventSession.Columns[c.Key].width;
                    c.Header.Appearance.FontData.Bold = Infragistics.Win.DefaultableBoolean.True;
                }
            }
        }

        /// <summary>
        /// Turns off auto-fitting so the grid stops resizing columns to its width; called once the
        /// file contents are shown.
        /// </summary>
        private void GridDisableAutofit()
        {
            _gridEvents.DisplayLayout.AutoFitStyle
                = Infragistics.Win.UltraWinGrid.AutoFitStyle.None;
        }

        /// <summary>
        /// Builds the table columns once per session; ResumeSession does not come through here.
        /// Widths of the shown columns are scaled up so that together they fill the width all
        /// columns would take.
        /// </summary>
        private void InitializeDataSetsAndGrid()
        {
            long totalWidth = _eventSession.grid.headerRow.Sum(column => column.show?column.width:0);
            long visualTotalWidth = _eventSession.grid.headerRow.Sum(column => column.width);
            foreach (XML.melretro_gridcolumnsColumn xmlColumn in _eventSession.grid.headerRow)
            {
                if (!xmlColumn.show)
                {
                    continue;
                }

                Type colType = typeof (string);
                if (xmlColumn.type == XML.melretro_column_type.@uint)
                {
                    colType = typeof (uint);
                }
                if (xmlColumn.type == XML.melretro_column_type.@long)
                {
                    colType = typeof (long);
                }

                _dtEvents.Columns.Add(xmlColumn.name, colType);
                if (xmlColumn.name == "TextData")
                {
                    // A TextData column always gets a string companion that holds the untruncated
                    // text; ResetDataGrid hides it.
                    _dtEvents.Columns.Add("TextData_full");

                }

                // E.g. shown widths 100 and 50 with a hidden 50: total 150, visual 200, so 100
                // becomes 133 and 50 becomes 66 (integer division). With no shown column the loop
                // never reaches this, so the zero total is never a divisor.
                xmlColumn.width = (uint)(xmlColumn.width*visualTotalWidth/totalWidth);
            }

            _dsEvents.Tables.Add(_dtEvents);

            _gridEvents.Invoke(new Action(ResetDataGrid));
        }

        /// <summary>
        /// Adds a marker row with the status in Name and the current local time in StartTime when
        /// that column exists, and shows it at once; the table must have a Name column.
        /// </summary>
        private void InsertStatusRow(string status)
        {
            DateTime now = DateTime.Now;
            DataRow dr = _dtEvents.NewRow();
            dr["Name"] = status;
            if (_dtEvents.Columns.Contains("StartTime"))
            {
                dr["StartTime"] = now.ToString(DateFormat);
            }

            lock (_rowsToAdd)
            {
                _rowsToAdd.Add(dr);
            }

            Exception rowAddException = (Exception)_gridEvents.Invoke(
                new Func<Exception>(AddRowToGrid));
            if (rowAddException != null)
            {
                throw new EventException("Error occured while displaying new rows. Please restart the session.",
                    rowAddException);
            }
        }

        /// <summary>
        /// Columns and grid binding are set up here, once; starting and resuming then share
        /// StartSessionUI.
        /// </summary>
        public void StartSession()
        {
            InitializeDataSetsAndGrid();
            StartSessionUI();
        }

        /// <summary>
        /// The state is Started before the status row is added, and the timer begins flushing.
        /// After the try block, reading continues on the calling thread: first the file target,
        /// then the live stream, whose loop runs as long as the stream delivers events.
        /// </summary>
        private void StartSessionUI()
        {
            try
            {
                string sql =
                    string.Format(
                        @"ALTER EVENT SESSION [{0}] ON SERVER STATE=START",
                        QuoteIdentifier(_si.Name));

                using (var command = new SqlCommand(sql, _connection))
                {
                    command.ExecuteNonQuery();

                    _eventState = EventState.Started;

                    InsertStatusRow("Session Start");
                    // Progress is reported to the worker passed to the constructor.
                    _worker.ReportProgress(10);
                }

                _timer.Interval = UI_REFRESH_TIMEOUT;
                _timer.Elapsed += _timer_Elapsed;
                _timer.Start();

            }
            catch (Exception e)
            {
                Log.Error("Starting of session failed", e.Message, e.StackTrace);
                throw;
            }

            ReadXEventsFromFile();
            ReadXEventsFromServerStream(); 
        }

        /// <summary>
        /// Pausing is set before the server session is stopped so that a failed read is treated as
        /// expected. A file target is then added and the timer stopped; ResumeSession reads that
        /// target back before going live again.
        /// </summary>
        public void PauseSession()
        {
            _eventState = EventState.Pausing;
            string sql =
                    string.Format(
                        @"ALTER EVENT SESSION [{0}] ON SERVER STATE=STOP",
                        QuoteIdentifier(_si.Name));

            using (var command = new SqlCommand(sql, _connection))
            {
                command.ExecuteNonQuery();

                // Added while the state is Pausing; AddRowToGrid only refuses rows when Stopped,
                // so the marker still shows.
                InsertStatusRow("Session Pause");
            }

            AddFileTarget();

            _timer.Stop();
            _eventState = EventState.Paused;


        }

        /// <summary>
        /// Same path as the first start but without rebuilding columns: start on the server, read
        /// the file target, then the live stream.
        /// </summary>
        public void ResumeSession()
        {
            StartSessionUI();
        }

        public SessionInfo GetSessionInfo()
        {
            return _si;
        }

        public void StopSession()
        {

            // Public stop, which also adds a Session Stop row.
            StopSession(true);
        }

        /// <summary>
        /// Same error handling as ReadXEventsFromFile, except that the state ends Stopped (from
        /// StopSession) rather than Error.
        /// </summary>
        private void ReadXEventsFromServerStream()
        {
            try
            {
                ReadXEventsFromStream();

            }
            catch (Exception e)
            {
                // As in the file reader, Stopped also counts as expected, because the stream ends
                // once the session is dropped.
                if (_eventState != EventState.Cancelling
                    && _eventState != EventState.Stopped
                    && _eventState != EventState.Pausing
                    && _eventState != EventState.Paused)
                {
                    InsertStatusRow("Session Error");

                    StopSession(false);

                    Log.Error("Fetch events from stream failed", e.Message, e.StackTrace);

                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and flushes only while Started. The lock is released before
        /// Invoke because AddRowToGrid takes the same lock on the UI thread; holding it across
        /// Invoke would block both threads.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_eventState == EventState.Started)
            {
                bool needRefresh = false;
                lock (_rowsToAdd)
                {
                    if (_rowsToAdd.Count > 0)
                    {
                        needRefresh = true;
                    }
                }

                if (needRefresh)
                {
                    _gridEvents.Invoke(new Func<Exception>(AddRowToGrid));
                }
            }
        }

        /// <summary>
        /// Reads the live stream of the session by name without caching; each event goes through
        /// AddEventInfo.
        /// </summary>
        protected virtual void ReadXEventsFromStream()
        {
            using (QueryableXEventData enumerable = new QueryableXEventData(_si.ConnectionString, _si.Name,
                EventStreamSourceOptions.EventStream, EventStreamCacheOptions.DoNotCache))
            {
                foreach (PublishedEvent evt in enumerable)
                {
                    AddEventInfo(evt);
                }
            }
        }

        

        /// <summary>
        /// The duration value may arrive as long or ulong; any other type gives 0.
        /// </summary>
        private ulong GetDurationValue(PublishedEvent evt)
        {
            PublishedEventField eventField = evt.Fields["duration"];
            ulong durationValue = 0;
            if (eventField.Value is long)
            {
                durationValue = (ulong)(long)eventField.Value;
            }
            else if (eventField.Value is ulong)
            {
                durationValue = (ulong)eventField.Value;
            }

            return durationValue;
        }

        /// <summary>
        /// Takes the filter from the column the infer value is shown in. No predicate keeps the
        /// event; otherwise the computed local time is tested, and a failed test filters the event
        /// out.
        /// </summary>
        private bool IsFilteredOut(PublishedEvent evt, XML.event_sessionsEvent_sessionEventInfer xmlInfer)
        {
            XML.melretro_gridcolumnsColumn xmlCol = _eventSession.Columns[xmlInfer.display];

            if (xmlCol.predicate == null)
            {
                return false;
            }

            DateTimeOffset value = GetInferredValue(evt, xmlInfer);

            bool result = xmlCol.predicate.eval(value);
            return !result;
        }

        /// <summary>
        /// Rows are queued only while Started; a row built in any other state is discarded. The
        /// lock is released before the flush, for the same reason as in the timer handler.
        /// </summary>
        protected void AddRowAndUpdateGrid(DataRow dr)
        {
            bool needAddRowsToGrid = false;

            if (_eventState == EventState.Started)
            {
                lock (_rowsToAdd)
                {
                    _rowsToAdd.Add(dr);

                    if (_rowsToAdd.Count > DATASET_BATCH_SIZE)
                    {
                        needAddRowsToGrid = true;
                    }
                }
            }

            if (needAddRowsToGrid)
            {
                Exception rowAddException = (Exception) _gridEvents.Invoke(
                    new Func<Exception>(AddRowToGrid));
                if (rowAddException != null)
                {
                    throw new EventException("Error occured while displaying new rows. Please restart the session.",
                        rowAddException);
                }
            }
        }


        /// <summary>
        /// The event definition must exist, since First throws otherwise. Infer entries come first,
        /// so any failed filter discards the whole row before actions and fields are read. The row
        /// is created from the table but only joins it when AddRowToGrid flushes the queue.
        /// </summary>
        protected virtual void AddEventInfo(PublishedEvent evt)
        {
            DataRow dr = _dtEvents.NewRow();
            dr["Name"] = evt.Name;

            XML.event_sessionsEvent_sessionEvent xmlEvent
                = _eventSession.@event.First(e => e.name == evt.Name);

            foreach (XML.event_sessionsEvent_sessionEventInfer xmlInfer in xmlEvent.infer)
            {
                if (IsFilteredOut(evt,xmlInfer))
                {
                    return;
                }

                if (xmlInfer.show) 
                {
                    AddInferCell(evt, dr, xmlInfer);
                }
            }

            xmlEvent.action.ForEach(action =>
                {
                    if (action.show)
                    {
                        AddActionCell(evt, dr, action);
                    }
                });

            xmlEvent.field.ForEach(field =>
                {
                    if (field.show)
                    {
                        AddFieldCell(evt, dr, field);
                    }
                });

            AddRowAndUpdateGrid(dr);
        }

        /// <summary>
        /// The duration is divided by 1000 to get milliseconds, with integer division before the
        /// double conversion. E.g. 2,500,999 gives 2500 ms, so the value is the timestamp minus 2.5
        /// seconds. If subtracting fails, the plain timestamp is used.
        /// </summary>
        private DateTimeOffset GetInferredValue(PublishedEvent evt, XML.event_sessionsEvent_sessionEventInfer xmlInfer)
        {
            DateTimeOffset localTime;
            switch (xmlInfer.name)
            {
                case XML.melretro_infer_type.PropertyTimeStamp:
                    return evt.Timestamp.ToLocalTime();
                case XML.melretro_infer_type.PropertyTimeStampMinusDuration:
                    double durationInMs = 0;
                    TimeSpan ts = TimeSpan.Zero;

                    try
                    {
                        durationInMs = GetDurationValue(evt) / 1000;
                        ts = TimeSpan.FromMilliseconds(durationInMs);

                        localTime = evt.Timestamp.Subtract(ts).ToLocalTime();
                    }
                    catch (Exception e)
                    {
                        Log.Error(string.Format("Duration: {0}, Span: {1}", durationInMs, ts), e.Message, e.StackTrace);

                        localTime = evt.Timestamp.ToLocalTime();
                    }
                    break;
                default:
                    // Only the two known infer types are accepted; any other stops the event with
                    // an exception.
                    throw new EventException(
                        string.Format("Invalid infer type encountered: {0}", xmlInfer.name));
            }

            return localTime;
        }

        private void AddInferCell(PublishedEvent evt, DataRow dr, XML.event_sessionsEvent_sessionEventInfer xmlInfer)
        {
            // Stored as text in DateFormat, so these columns sort as strings; the fixed-width
            // format keeps that order chronological.
            dr[xmlInfer.display] = GetInferredValue(evt,xmlInfer).ToString(DateFormat);
        }

    

        /// <summary>
        /// Reports whether any sorted column of the first band is also a group-by column.
        /// </summary>
        private bool IsGroupByEnabled()
        {
            foreach (UltraGridColumn column in _gridEvents.DisplayLayout.Bands[0].SortedColumns)
            {
                if (column.IsGroupByColumn)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any column of the first band is sorted.
        /// </summary>
        private bool IsSorted()
        {
            return _gridEvents.DisplayLayout.Bands[0].SortedColumns.Count > 0;
        }

        /// <summary>
        /// Works on the main UI thread
        /// </summary>
        protected Exception AddRowToGrid()
        {
            // Returns with nothing done when the session is Stopped, leaving queued rows in the
            // queue. This is why StopSession adds its stop row while the state is still
            // Cancelling.
            if (_gridEvents.Rows == null || _eventState == EventState.Stopped)
            {
                return null;
            }

            try
            {
                // The lock keeps readers from adding to the list while it is copied into the table
                // and cleared.
                lock (_rowsToAdd)
                {
                    if (_rowsToAdd.Count > 0)
                    {
                        foreach (DataRow row in _rowsToAdd)
                        {
                            _dtEvents.Rows.Add(row);
                        }

                        _rowsToAdd.Clear();

                        // Re-sorts so new rows take their place in any active sort.
                        _gridEvents.DisplayLayout.Bands[0].SortedColumns.RefreshSort(false);
                        
                        // Auto-scroll only applies to unsorted grids, where the newest row is
                        // last; selecting and activating it brings it into view.
                        if (!IsSorted()
                            && AutoScroll)
                        {
                            UltraGridRow lastRow = _gridEvents.Rows[_gridEvents.Rows.Count - 1];
                            _gridEvents.Selected.Rows.Clear();
                            _gridEvents.Selected.Rows.Add(lastRow);
                            lastRow.Activate();
                        }
                    }
                }
            }
            // if exception is OutOfMemoryException then trim the datatable
            catch (OutOfMemoryException mEx)
            {
                int rowsToDelete = _dtEvents.Rows.Count / 10;
                for (int i = 0; i < rowsToDelete; i++)
                {
                    _dtEvents.Rows[0].Delete();
                }
                return mEx;
            }
            catch (Exception e)
            {
                // Errors are returned, not thrown, so nothing throws on the UI thread; callers
                // decide what to do with them.
                return e;
            }
            
            return null;
        }

        /// <summary>
        /// A missing action stops the whole event with an exception, which ends the reading loop.
        /// DateTimeOffset values are shown as local time in DateFormat, others as they are.
        /// </summary>
        private void AddActionCell(PublishedEvent evt, DataRow dr, XML.event_sessionsEvent_sessionEventAction xmlAction)
        {
            PublishedAction action;
            object val = null;
            if (!evt.Actions.TryGetValue(xmlAction.name, out action))
            {
                throw new EventException(string.Format("Action: {0} not found in event: {1}",
                    xmlAction.name, evt.Name));
            }
            else if (action.Type == typeof(DateTimeOffset))
            {
                DateTimeOffset dto = (DateTimeOffset)action.Value;
                val = dto.ToLocalTime().ToString(DateFormat);
            }
            else
            {
                val = action.Value;
            }

            dr[xmlAction.display] = val;
        }

        /// <summary>
        /// Branch order matters: DateTimeOffset fields first, then a field named duration, then the
        /// field shown as TextData, then all others as raw values.
        /// </summary>
        private void AddFieldCell(PublishedEvent evt, DataRow dr, XML.event_sessionsEvent_sessionEventField xmlField)
        {
            PublishedEventField field;
            object val = null;
            ulong millisecondDivisor = 1000;
            if (!evt.Fields.TryGetValue(xmlField.name, out field))
            {
                throw new EventException(string.Format("Field: {0} not found in event: {1}",
                    xmlField.name, evt.Name));
            }
            else if (field.Type == typeof(DateTimeOffset))
            {
                DateTimeOffset dto = (DateTimeOffset)field.Value;
                val = dto.ToLocalTime().ToString(DateFormat);
            }
            else if (field.Name == "duration")
            {
                // Reads the duration field again through GetDurationValue and divides by 1000 with
                // integer division, e.g. 2,500,999 shows as "2500".
                val =
                    (GetDurationValue(evt)/millisecondDivisor).ToString();

                }
            else if(xmlField.display == "TextData")
            {
                string textData = field.Value.ToString();

                var textDataTruncatedForTooltip = textData.Substring(0,Math.Min(textData.Length,
                    TEXTDATA_COLUMN_WIDTH));
                
                // Each CR or LF becomes two spaces, which can lengthen the text, e.g. 150
                // characters with three line breaks become 153, so the next line cuts it back to
                // TEXTDATA_COLUMN_WIDTH.
                var textDataAfterReplacements = textDataTruncatedForTooltip.Replace("\r", "  ").Replace("\n", "  ");

                var truncatedTextData = textDataAfterReplacements.Substring(0, Math.Min(textDataAfterReplacements.Length, TEXTDATA_COLUMN_WIDTH));
                
                val = truncatedTextData;
                // The unchanged text is kept in the hidden column, so the full value is still in
                // the row.
                dr["TextData_full"] = textData;
            }
            else
            {
                val = field.Value;
            }

            dr[xmlField.display] = val;
        }

        public void ClearGrid()
        {
            // Removes all rows from the dataset on the UI thread and keeps the columns. The queue
            // lock is held so no flush can interleave; rows still queued appear after the clear.
            lock (_rowsToAdd)
            {
                _gridEvents.Invoke(new Action(()=> _dsEvents.Clear()));
            }
        }

        public bool IsPausePossible()
        {
            // Only a running session can be paused.
            return _eventState == EventState.Started;
        }

        public bool IsStopPossible()
        {
            // Stop is allowed from Started or Paused, the same states in which StopSession does
            // any work.
            return _eventState == EventState.Started ||
                   _eventState == EventState.Paused;
        }

        public bool IsResumePossible()
        {
            // A stopped session is dropped and its connection closed, so only a paused one resumes.
            return _eventState == EventState.Paused;
        }

        public bool IsNewPossible()
        {
            // A new session is allowed once this one is paused, stopped or failed.
            return IsResumePossible() ||
                _eventState == EventState.Stopped ||
                _eventState == EventState.Error;

        }

        public bool IsEventStopped()
        {
            return _eventState == EventState.Stopped;
        }
    }
}
