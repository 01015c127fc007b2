/*
 * Holds the connection string and server major version from Connect. For each new session it
 * builds an updater for that version, together with a fresh BackgroundWorker that runs its
 * StartSession, and later ResumeSession, off the UI thread. Pause and Stop call the updater
 * directly on the UI thread. UpdateCommands re-enables the buttons after every command, on each
 * worker progress report and when the worker finishes. Starting another session or closing the
 * form calls Cleanup on the current updater.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;

namespace XEventsProfiler
{
    /// <summary>
    /// The trace window: the grid of events and the session commands, each enabled as the
    /// current updater allows.
    /// </summary>
    public class MainForm : Form
    {
        public static TracerX.Logger Log = TracerX.Logger.GetLogger("MainForm");

        private string _connectionString;
        private int _majorVersion;
        private IXEventUpdater _updater;
        private BackgroundWorker _worker;

        public MainForm()
        {
            InitializeComponent();
            UpdateCommands();
        }

        /// <summary>
        /// Called after the connect dialog succeeds; with DataSource HOST1 and version 11 the title
        /// ends in " - HOST1 (SQL Server 11)".
        /// </summary>
        internal void Connect(string connectionString, int majorVersion)
        {
            _connectionString = connectionString;
            _majorVersion = majorVersion;
            this.Text = string.Format("{0} - {1} (SQL Server {2})", Properties.Resources.FullProductName,
                new SqlConnectionStringBuilder(connectionString).DataSource, majorVersion);
        }

        /// <summary>
        /// Replaces the current updater by one for the server's version and starts the session
        /// that the Session Properties dialog made; the worker reads the events until the session
        /// pauses or stops.
        /// </summary>
        internal void NewSession(ColumnFilter columnFilter)
        {
            if (_updater != null)
            {
                _updater.Cleanup();
            }
            _worker = new BackgroundWorker() { WorkerReportsProgress = true };
            // The worker runs whatever Action it is given, so the same worker serves both
            // StartSession and ResumeSession.
            _worker.DoWork += (sender, e) => ((Action)e.Argument)();
            // The worker was created on the UI thread, so its progress and completion handlers run
            // there and may touch the buttons.
            _worker.ProgressChanged += (sender, e) => UpdateCommands();
            _worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            // Only version 11 gets the 2012 updater; any other number, such as 12 or 13, gets the
            // 2014 one.
            _updater = _majorVersion == 11 ? new SQL2012XEventUpdater(_worker) : new SQL2014XEventUpdater(_worker);
            // Copied here because the check box handler only reaches an updater that already
            // exists.
            _updater.AutoScroll = this.checkBoxAutoScroll.Checked;
            SessionInfo si = new SessionInfo()
            {
                eventSessions = columnFilter.EventSessions,
                Template = columnFilter.TemplateName,
                ConnectionString = _connectionString
            };
            try
            {
                // Errors from Initialize are caught below; errors thrown inside StartSession
                // arrive instead in worker_RunWorkerCompleted as e.Error.
                _updater.Initialize(si, this.gridEvents);
                _worker.RunWorkerAsync(new Action(_updater.StartSession));
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex.StackTrace);
                MessageBox.Show(ex.Message, Properties.Resources.FullProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                _updater.Cleanup();
            }
            UpdateCommands();
        }

        private void UpdateCommands()
        {
            this.buttonNew.Enabled = _updater == null || _updater.IsNewPossible();
            this.buttonPause.Enabled = _updater != null && _updater.IsPausePossible();
            // Resume also waits until the worker is idle, because RunWorkerAsync throws while it
            // is still busy.
            this.buttonResume.Enabled = _updater != null && _updater.IsResumePossible() && !_worker.IsBusy;
            this.buttonStop.Enabled = _updater != null && _updater.IsStopPossible();
            this.buttonClear.Enabled = _updater != null;
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                Log.Error(e.Error.Message, e.Error.StackTrace);
                MessageBox.Show(e.Error.Message, Properties.Resources.FullProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            UpdateCommands();
        }

        private void buttonConnect_Click(object sender, EventArgs e)
        {
            using (var dialog = new ConnectDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Connect(dialog.ConnectionString, dialog.MajorVersion);
                }
            }
        }

        private void buttonNew_Click(object sender, EventArgs e)
        {
            // Without a connection the connect dialog is opened first; if it is cancelled, no
            // session is made.
            if (_connectionString == null)
            {
                MessageBox.Show("Please connect to a server first.", Properties.Resources.FullProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                buttonConnect_Click(sender, e);
                if (_connectionString == null)
                {
                    return;
                }
            }
            using (var columnFilter = new ColumnFilter())
            {
                if (columnFilter.ShowDialog(this) == DialogResult.OK)
                {
                    // NewSession reads the filter's sessions and template here, before the using
                    // block disposes the dialog.
                    NewSession(columnFilter);
                }
            }
        }

        private void buttonPause_Click(object sender, EventArgs e)
        {
            // Pause runs on the UI thread, not on the worker, and the buttons are refreshed right
            // after.
            _updater.PauseSession();
            UpdateCommands();
        }

        private void buttonResume_Click(object sender, EventArgs e)
        {
            // Reuses the session's worker, which the Resume button allows only when it is idle.
            _worker.RunWorkerAsync(new Action(_updater.ResumeSession));
            UpdateCommands();
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            _updater.StopSession();
            UpdateCommands();
        }

        private void buttonClear_Click(object sender, EventArgs e)
        {
            if (_updater != null)
            {
                _updater.ClearGrid();
            }
        }

        private void checkBoxAutoScroll_CheckedChanged(object sender, EventArgs e)
        {
            if (_updater != null)
            {
                _updater.AutoScroll = this.checkBoxAutoScroll.Checked;
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cleanup runs on close as well as before each new session.
            if (_updater != null)
            {
                _updater.Cleanup();
            }
        }

        private void gridEvents_InitializeLayout(object sender, InitializeLayoutEventArgs e)
        {
            ColumnFilter.InitializeGridLayout(e.Layout);
        }

        #region " UI Designer Generated "

        private System.ComponentModel.IContainer components;
        private UltraGrid gridEvents;
        private Panel panelCommands;
        private Button buttonConnect;
        private Button buttonNew;
        private Button buttonPause;
        private Button buttonResume;
        private Button buttonStop;
        private Button buttonClear;
        private CheckBox checkBoxAutoScroll;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.gridEvents = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.panelCommands = new System.Windows.Forms.Panel();
            this.buttonConnect = new System.Windows.Forms.Button();
            this.buttonNew = new System.Windows.Forms.Button();
            this.buttonPause = new System.Windows.Forms.Button();
            this.buttonResume = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.buttonClear = new System.Windows.Forms.Button();
            this.checkBoxAutoScroll = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.gridEvents)).BeginInit();
            this.panelCommands.SuspendLayout();
            this.SuspendLayout();
            // 
            // gridEvents
            // 
            this.gridEvents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridEvents.Name = "gridEvents";
            this.gridEvents.TabIndex = 1;
            this.gridEvents.InitializeLayout += new Infragistics.Win.UltraWinGrid.InitializeLayoutEventHandler(this.gridEvents_InitializeLayout);
            // 
            // panelCommands
            // 
            this.panelCommands.Controls.Add(this.buttonConnect);
            this.panelCommands.Controls.Add(this.buttonNew);
            this.panelCommands.Controls.Add(this.buttonPause);
            this.panelCommands.Controls.Add(this.buttonResume);
            this.panelCommands.Controls.Add(this.buttonStop);
            this.panelCommands.Controls.Add(this.buttonClear);
            this.panelCommands.Controls.Add(this.checkBoxAutoScroll);
            this.panelCommands.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelCommands.Name = "panelCommands";
            this.panelCommands.Size = new System.Drawing.Size(1000, 35);
            this.panelCommands.TabIndex = 0;
            // 
            // buttonConnect
            // 
            this.buttonConnect.Location = new System.Drawing.Point(6, 6);
            this.buttonConnect.Name = "buttonConnect";
            this.buttonConnect.Size = new System.Drawing.Size(85, 23);
            this.buttonConnect.Text = "Connect";
            this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
            // 
            // buttonNew
            // 
            this.buttonNew.Location = new System.Drawing.Point(96, 6);
            this.buttonNew.Name = "buttonNew";
            this.buttonNew.Size = new System.Drawing.Size(85, 23);
            this.buttonNew.Text = "New session";
            this.buttonNew.Click += new System.EventHandler(this.buttonNew_Click);
            // 
            // buttonPause
            // 
            this.buttonPause.Location = new System.Drawing.Point(186, 6);
            this.buttonPause.Name = "buttonPause";
            this.buttonPause.Size = new System.Drawing.Size(85, 23);
            this.buttonPause.Text = "Pause";
            this.buttonPause.Click += new System.EventHandler(this.buttonPause_Click);
            // 
            // buttonResume
            // 
            this.buttonResume.Location = new System.Drawing.Point(276, 6);
            this.buttonResume.Name = "buttonResume";
            this.buttonResume.Size = new System.Drawing.Size(85, 23);
            this.buttonResume.Text = "Resume";
            this.buttonResume.Click += new System.EventHandler(this.buttonResume_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Location = new System.Drawing.Point(366, 6);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(85, 23);
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // buttonClear
            // 
            this.buttonClear.Location = new System.Drawing.Point(456, 6);
            this.buttonClear.Name = "buttonClear";
            this.buttonClear.Size = new System.Drawing.Size(85, 23);
            this.buttonClear.Text = "Clear";
            this.buttonClear.Click += new System.EventHandler(this.buttonClear_Click);
            // 
            // checkBoxAutoScroll
            // 
            this.checkBoxAutoScroll.Location = new System.Drawing.Point(556, 6);
            this.checkBoxAutoScroll.Name = "checkBoxAutoScroll";
            this.checkBoxAutoScroll.Size = new System.Drawing.Size(100, 23);
            this.checkBoxAutoScroll.Text = "Auto scroll";
            this.checkBoxAutoScroll.CheckedChanged += new System.EventHandler(this.checkBoxAutoScroll_CheckedChanged);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(1000, 600);
            this.Controls.Add(this.gridEvents);
            this.Controls.Add(this.panelCommands);
            this.Name = "MainForm";
            this.Text = "XEventsProfiler";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.gridEvents)).EndInit();
            this.panelCommands.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
