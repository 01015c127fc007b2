using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Microsoft.SqlServer.XEvent.Linq;
using Xunit;

namespace XEventsProfiler.Tests
{
    /// <summary>
    /// The trace jobs, through the main window as the program joins it to the updaters.
    /// </summary>
    public class TraceTests : IDisposable
    {
        Server _server = new Server();
        MainForm _form;
        UltraGrid _grid;

        /// <summary>Connects the window and starts a session from the Session Properties dialog.</summary>
        internal void Open(Action<ColumnFilter> edit = null)
        {
            // Returns the server's major version, 12 for the default "12.0.2000", which Connect is
            // given with the connection string.
            int version = DataAccess.TestConnectionString(_server.ConnectionString());
            Ui.Run(() =>
            {
                _form = new MainForm();
                _form.Show();
                _form.Connect(_server.ConnectionString(), version);
                var columnFilter = new ColumnFilter();
                columnFilter.Show();
                if (edit != null)
                {
                    // edit runs after Show, so the dialog's controls exist when filters are added.
                    edit(columnFilter);
                }
                // Run first fills the dialog's result and sessions; NewSession then starts the
                // trace from them.
                Ui.Call(columnFilter, "runButton_Click", null, EventArgs.Empty);
                _form.NewSession(columnFilter);
            });
            _grid = Ui.Get<UltraGrid>(_form, "gridEvents");
            // The grid is bound only once the session has started, so DataSource is checked before
            // the table is read.
            Ui.WaitFor(() => _grid.DataSource != null && Ui.Table(_grid).Rows.Count > 0, "the Session Start row");
            Assert.Equal("Session Start", Ui.Column(_grid, "Name")[0]);
            WaitForStream(1);
        }

        /// <summary>Events reach the grid once the updater has opened the session's stream.</summary>
        internal void WaitForStream(int count)
        {
            Ui.WaitFor(() => { lock (_server.Statements) { return _server.Statements.Count(s => s != null && s.Contains("fn_xe_live_stream")) >= count; } }, "the event stream");
        }

        /// <summary>
        /// Read from the form's private field on the caller's thread; a SQL2014XEventUpdater comes
        /// back through this property too, so it must derive from SQL2012XEventUpdater.
        /// </summary>
        internal SQL2012XEventUpdater Updater { get { return Ui.Get<SQL2012XEventUpdater>(_form, "_updater"); } }

        internal void Batch(string sql)
        {
            // The application name "workload" tells these batches apart from the program's own
            // connection, and NewSessionShowsTheBatchOfAnotherClient checks that it reaches the
            // grid.
            var builder = new SqlConnectionStringBuilder(_server.ConnectionString()) { ApplicationName = "workload" };
            using (var connection = new SqlConnection(builder.ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        internal DataRow WaitForBatch(string sql)
        {
            DataRow row = null;
            // Matches on TextData_full because TextData is shortened, as
            // EventCellsFollowTheDisplayRules shows; row is set inside the condition on the window
            // thread and returned when it is found.
            Ui.WaitFor(() => (row = Ui.Table(_grid).Rows.Cast<DataRow>().FirstOrDefault(r =>
                r["Name"].ToString() == "sql_batch_completed" && r["TextData_full"].ToString() == sql)) != null, sql);
            return row;
        }

        /// <summary>Hands the updater events in the reader's XML, as its stream would.</summary>
        internal void Feed(params string[] events)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, events);
            // Taken from SQL2014XEventUpdater only, so Updater must be of that type; this call
            // runs on the test's thread, not the window thread, and each event is handled before
            // Feed returns.
            MethodInfo add = typeof(SQL2014XEventUpdater).GetMethod("AddEventInfo", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            foreach (PublishedEvent evt in new QueryableXEventData(null, file, EventStreamSourceOptions.EventFile, EventStreamCacheOptions.CacheToDisk))
            {
                add.Invoke(Updater, new object[] { evt });
            }
            File.Delete(file);
        }

        /// <summary>A sql_batch_completed event with the fields and actions of the Standard template.</summary>
        internal static string BatchEvent(string text, string timestamp, ulong duration)
        {
            // Each event must fit on one line for the file reader, so carriage returns and line
            // feeds in the text are written as character references, which the XML parser turns
            // back into the same characters.
            const string data = "<data name=\"{0}\"><type name=\"{1}\" package=\"package0\"/><value>{2}</value></data>";
            const string action = "<action name=\"{0}\" package=\"sqlserver\"><type name=\"{1}\" package=\"package0\"/><value>{2}</value></action>";
            // The text is otherwise inserted as it is, so it must hold no XML markup characters;
            // the duration is in microseconds.
            return "<event name=\"sql_batch_completed\" package=\"sqlserver\" timestamp=\"" + timestamp + "\">"
                + string.Format(data, "batch_text", "unicode_string", text.Replace("\r", "&#13;").Replace("\n", "&#10;"))
                + string.Format(data, "duration", "uint64", duration) + string.Format(data, "cpu_time", "uint64", 0)
                + string.Format(data, "logical_reads", "uint64", 0) + string.Format(data, "writes", "uint64", 0)
                + string.Format(action, "client_app_name", "unicode_string", "fed") + string.Format(action, "server_principal_name", "unicode_string", "sa")
                + string.Format(action, "session_id", "uint16", 60) + "</event>";
        }

        /// <summary>Sets a column filter through the filter dialog, as a click on its header does.</summary>
        internal static void AddFilter(ColumnFilter columnFilter, string column, string op, string value)
        {
            // Opens the filter dialog for a column of the first session, selects the operator,
            // types the value, then adds it and confirms with OK, in that order.
            using (var predicate = new ColumnPredicate(columnFilter.EventSessions.event_session[0], column))
            {
                predicate.Show();
                Ui.Get<ComboBox>(predicate, "comboBoxOperator").SelectedItem = op;
                Ui.Get<TextBox>(predicate, "textBoxValue").Text = value;
                Ui.Call(predicate, "buttonAdd_Click", null, EventArgs.Empty);
                Ui.Call(predicate, "buttonOK_Click", null, EventArgs.Empty);
            }
        }

        internal void Command(string button)
        {
            // The handler name is the button's name plus "_Click", run on the window thread as a
            // click would be.
            Ui.Run(() => Ui.Call(_form, button + "_Click", null, EventArgs.Empty));
        }

        internal void WaitForWorker()
        {
            var worker = Ui.Get<BackgroundWorker>(_form, "_worker");
            // Pause, Stop and a lost server end with the worker finishing, so tests wait for it
            // before checking the last row.
            Ui.WaitFor(() => !worker.IsBusy, "the worker to end");
        }

        public void Dispose()
        {
            // _form is null when Open never ran, as in ConnectChecksLoginVersionAndPermissions.
            if (_form != null)
            {
                Ui.Run(() => _form.Close());
            }
            _server.Dispose();
        }

        [Fact]
        public void ConnectChecksLoginVersionAndPermissions()
        {
            Assert.Equal(12, DataAccess.TestConnectionString(_server.ConnectionString()));
            var login = Assert.Throws<SqlException>(() => DataAccess.TestConnectionString(_server.ConnectionString("wrong")));
            // 18456 is SQL Server's login-failed error number.
            Assert.Equal(18456, login.Number);
            using (var old = new Server("10.50.1600"))
            {
                // A version 10.50 server is refused with a message about 2012 or newer.
                var e = Assert.Throws<Exception>(() => DataAccess.TestConnectionString(old.ConnectionString()));
                Assert.Contains("2012 or newer", e.Message);
            }
            using (var weak = new Server(permissions: "VIEW SERVER STATE"))
            {
                // Without ALTER ANY EVENT SESSION the check fails and names the missing
                // permission.
                var e = Assert.Throws<Exception>(() => DataAccess.TestConnectionString(weak.ConnectionString()));
                Assert.Contains("'ALTER ANY EVENT SESSION'", e.Message);
            }
        }

        [Fact]
        public void EventCellsFollowTheDisplayRules()
        {
            Open();
            // 148 x characters, a CRLF, then "yz".
            string text = new string('x', 148) + "\r\nyz";
            Feed(BatchEvent(text, "2026-12-14T08:00:05.000Z", 2500000));
            DataRow row = WaitForBatch(text);
            // The cell keeps 150 characters: the 148 x characters and the line break as two
            // spaces; "yz" is cut off.
            Assert.Equal(new string('x', 148) + "  ", row["TextData"]);
            // 2,500,000 microseconds shows as 2500 milliseconds, and the start time is the end
            // time less 2.5 s: 08:00:05.000 minus 2.5 s gives 08:00:02.500, both in local time.
            Assert.Equal(2500L, row["Duration"]);
            Assert.Equal(DateTimeOffset.Parse("2026-12-14T08:00:02.500Z").ToLocalTime().ToString(SQL2012XEventUpdater.DateFormat), row["StartTime"]);
            Assert.Equal(DateTimeOffset.Parse("2026-12-14T08:00:05.000Z").ToLocalTime().ToString(SQL2012XEventUpdater.DateFormat), row["EndTime"]);
        }

        [Fact]
        public void TextFilterGoesToTheServer()
        {
            Open(columnFilter =>
            {
                AddFilter(columnFilter, "TextData", "like", "%orders%");
                using (var again = new ColumnPredicate(columnFilter.EventSessions.event_session[0], "TextData"))
                {
                    Assert.Equal("like %orders%", Ui.Get<ListBox>(again, "listBoxPredicates").Items[0].ToString());
                }
            });
            lock (_server.Statements)
            {
                // The filter travels in CREATE EVENT SESSION as a predicate on batch_text, so the
                // server filters before any event is sent.
                Assert.Contains(_server.Statements, s => s != null && s.Contains("CREATE EVENT SESSION") && s.Contains("[sqlserver].[like_i_sql_unicode_string]([batch_text],N'%orders%')"));
            }
            Batch("select * from customers");
            Batch("select * from orders");
            WaitForBatch("select * from orders");
            // The customers batch was sent first, so once the orders row is there, it would have
            // shown up too had the server not filtered it.
            Assert.DoesNotContain(Ui.Column(_grid, "TextData"), t => t.Contains("customers"));
        }

        [Fact]
        public void DateFilterKeepsOutEarlierEvents()
        {
            Open(columnFilter => AddFilter(columnFilter, "StartTime", ">", "2026-12-14T08:00:00Z"));
            // Feed goes to the updater directly, so this filter is applied by the program;
            // "before" is handed over first, so it has been dealt with by the time "after"
            // appears.
            Feed(BatchEvent("before", "2026-12-14T07:59:00.000Z", 0), BatchEvent("after", "2026-12-14T08:01:00.000Z", 0));
            WaitForBatch("after");
            Assert.DoesNotContain(Ui.Column(_grid, "TextData"), t => t == "before");
        }

        [Fact]
        public void NewSessionShowsTheBatchOfAnotherClient()
        {
            Open();
            Batch("select * from orders");
            DataRow row = WaitForBatch("select * from orders");
            Assert.Equal("workload", row["ApplicationName"]);
            // SPID comes from the session_id action of the live event.
            Assert.True(Convert.ToInt64(row["SPID"]) > 0);
            // A version 12 server gets the 2014 updater.
            Assert.IsType<SQL2014XEventUpdater>(Updater);
        }

        [Fact]
        public void PauseThenResumeShowsLaterBatches()
        {
            Open();
            Command("buttonPause");
            WaitForWorker();
            // Pausing adds a Session Pause row at the end and leaves the session resumable.
            Assert.Equal("Session Pause", Ui.Column(_grid, "Name").Last());
            Assert.True(Ui.Run(() => Updater.IsResumePossible()));

            Command("buttonResume");
            // Resuming reopens the stream, which shows up as a second live-stream query.
            WaitForStream(2);
            Batch("select 2");
            WaitForBatch("select 2");
        }

        [Fact]
        public void StopDropsTheSession()
        {
            Open();
            // Taken before Stop, as the session is then dropped on the server.
            string name = Updater.GetSessionInfo().Name;
            Command("buttonStop");
            WaitForWorker();
            Assert.Equal("Session Stop", Ui.Column(_grid, "Name").Last());
            Assert.False(Ui.Run(() => Ui.Get<Button>(_form, "buttonResume").Enabled));
            using (var connection = new SqlConnection(_server.ConnectionString()))
            using (var command = new SqlCommand("select count(name) from sys.server_event_sessions where name = @name", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@name", name);
                // The server has no session of that name left, and Resume is disabled.
                Assert.Equal(0, (int)command.ExecuteScalar());
            }
        }

        [Fact]
        public void ClearEmptiesTheGrid()
        {
            Open();
            Command("buttonClear");
            // Clear is checked without waiting, as its effect is already visible once the click
            // returns.
            Assert.Equal(0, Ui.Run(() => Ui.Table(_grid).Rows.Count));
        }

        [Fact]
        public void AutoScrollSelectsTheLastRow()
        {
            Open();
            Ui.Run(() => Ui.Get<CheckBox>(_form, "checkBoxAutoScroll").Checked = true);
            Batch("select 3");
            WaitForBatch("select 3");
            // With auto scroll on, the newest row becomes the current row.
            Ui.WaitFor(() => ((DataGridView)_grid).CurrentRow.Index == Ui.Table(_grid).Rows.Count - 1, "the last row to be current");
        }

        [Fact]
        public void LostServerGivesErrorRow()
        {
            Open();
            _server.Dispose();
            WaitForWorker();
            Assert.Contains("Session Error", Ui.Column(_grid, "Name"));
            Assert.True(Ui.Run(() => Updater.IsNewPossible()));
        }

        [Fact]
        public void Server2012GetsItsOwnUpdater()
        {
            // The default server is replaced by one reporting version 11 before Open.
            _server.Dispose();
            _server = new Server("11.0.2100");
            Open();
            // Compares the exact type, so a SQL2014XEventUpdater would fail here.
            Assert.Equal(typeof(SQL2012XEventUpdater), Updater.GetType());
            Batch("select 4");
            WaitForBatch("select 4");
        }
    }
}
