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
                    edit(columnFilter);
                }
                Ui.Call(columnFilter, "runButton_Click", null, EventArgs.Empty);
                _form.NewSession(columnFilter);
            });
            _grid = Ui.Get<UltraGrid>(_form, "gridEvents");
            Ui.WaitFor(() => Ui.Table(_grid).Rows.Count > 0, "the Session Start row");
            Assert.Equal("Session Start", Ui.Names(_grid)[0]);
        }

        internal SQL2012XEventUpdater Updater { get { return Ui.Get<SQL2012XEventUpdater>(_form, "_updater"); } }

        internal void Batch(string sql)
        {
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
            Ui.WaitFor(() => (row = Ui.Table(_grid).Rows.Cast<DataRow>().FirstOrDefault(r =>
                r["Name"].ToString() == "sql_batch_completed" && r["TextData"].ToString() == sql)) != null, sql);
            return row;
        }

        internal void Command(string button)
        {
            Ui.Run(() => Ui.Call(_form, button + "_Click", null, EventArgs.Empty));
        }

        internal void WaitForWorker()
        {
            var worker = Ui.Get<BackgroundWorker>(_form, "_worker");
            Ui.WaitFor(() => !worker.IsBusy, "the worker to end");
        }

        public void Dispose()
        {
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
            Assert.Equal(18456, login.Number);
            using (var old = new Server("10.50.1600"))
            {
                var e = Assert.Throws<Exception>(() => DataAccess.TestConnectionString(old.ConnectionString()));
                Assert.Contains("2012 or newer", e.Message);
            }
            using (var weak = new Server(permissions: "VIEW SERVER STATE"))
            {
                var e = Assert.Throws<Exception>(() => DataAccess.TestConnectionString(weak.ConnectionString()));
                Assert.Contains("'ALTER ANY EVENT SESSION'", e.Message);
            }
        }

        [Fact]
        public void NewSessionShowsTheBatchOfAnotherClient()
        {
            Open();
            Batch("select * from orders");
            DataRow row = WaitForBatch("select * from orders");
            Assert.Equal("workload", row["ApplicationName"]);
            Assert.True(Convert.ToInt64(row["SPID"]) > 0);
            Assert.IsType<SQL2014XEventUpdater>(Updater);
        }

        [Fact]
        public void PauseThenResumeShowsLaterBatches()
        {
            Open();
            Command("buttonPause");
            WaitForWorker();
            Assert.Equal("Session Pause", Ui.Names(_grid).Last());
            Assert.True(Ui.Run(() => Updater.IsResumePossible()));

            Command("buttonResume");
            Ui.WaitFor(() => Updater.IsPausePossible(), "the session to start again");
            Batch("select 2");
            WaitForBatch("select 2");
        }

        [Fact]
        public void StopDropsTheSession()
        {
            Open();
            string name = Updater.GetSessionInfo().Name;
            Command("buttonStop");
            WaitForWorker();
            Assert.Equal("Session Stop", Ui.Names(_grid).Last());
            using (var connection = new SqlConnection(_server.ConnectionString()))
            using (var command = new SqlCommand("select count(name) from sys.server_event_sessions where name = @name", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@name", name);
                Assert.Equal(0, (int)command.ExecuteScalar());
            }
        }

        [Fact]
        public void ClearEmptiesTheGrid()
        {
            Open();
            Command("buttonClear");
            Assert.Equal(0, Ui.Run(() => Ui.Table(_grid).Rows.Count));
        }

        [Fact]
        public void AutoScrollSelectsTheLastRow()
        {
            Open();
            Ui.Run(() => Ui.Get<CheckBox>(_form, "checkBoxAutoScroll").Checked = true);
            Batch("select 3");
            WaitForBatch("select 3");
            Ui.WaitFor(() => ((DataGridView)_grid).CurrentRow.Index == Ui.Table(_grid).Rows.Count - 1, "the last row to be current");
        }

        [Fact]
        public void LostServerGivesErrorRow()
        {
            Open();
            _server.Dispose();
            WaitForWorker();
            Assert.Contains("Session Error", Ui.Names(_grid));
            Assert.True(Ui.Run(() => Updater.IsNewPossible()));
        }

        [Fact]
        public void Server2012GetsItsOwnUpdater()
        {
            _server.Dispose();
            _server = new Server("11.0.2100");
            Open();
            Assert.Equal(typeof(SQL2012XEventUpdater), Updater.GetType());
            Batch("select 4");
            WaitForBatch("select 4");
        }
    }
}
