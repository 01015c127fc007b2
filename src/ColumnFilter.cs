/*
 * Lets the user pick an embedded session template and choose its events and columns in a grid of
 * checkboxes. Changing the template combo clears the data table, then calls LoadSession,
 * PopulateEvents and InitializeGrid in that order. LoadSession deserializes the XML resource, and
 * PopulateEvents builds one bool column per header entry and one row per event. Each event and
 * each column keeps a ShowCount of its checked cells, and cell edits keep those counts, the items'
 * show flags and the gray backgrounds in step. Run rejects a selection with no checked event, then
 * updates the session before closing with OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Infragistics.Win;
using Infragistics.Win.UltraWinGrid;
using ColumnStyle = Infragistics.Win.UltraWinGrid.ColumnStyle;

using XEventsProfiler.XML;
using System.Xml.Serialization;
using System.Reflection;
using System.IO;

namespace XEventsProfiler
{
    public class ColumnFilter : Form
    {
        /// <summary>
        /// Root object deserialized from the current template; it is replaced on every template
        /// change.
        /// </summary>
        private event_sessions _eventSessions;

        /// <summary>
        /// Callers read this after the dialog closes; Run has already modified its first session
        /// through _eventSession.
        /// </summary>
        public event_sessions EventSessions { get { return _eventSessions; } }

        private event_sessionsEvent_session _eventSession;

        /// <summary>
        /// Shared logger; runButton_Click writes caught exceptions to it.
        /// </summary>
        public static TracerX.Logger Log = TracerX.Logger.GetLogger("ColumnFilter");

        /// <summary>
        /// MouseClick and Load are wired here, while the other grid and button handlers are wired
        /// in InitializeComponent.
        /// </summary>
        public ColumnFilter()
        {
            InitializeComponent();
            this.gridEventDefs.MouseClick += new MouseEventHandler(gridEventDefs_MouseClick);
            this.Load += new EventHandler(ColumnFilter_Load);
        }

        /// <summary>
        /// The grid binds to this DataSet, which holds only _dtEvents.
        /// </summary>
        private System.Data.DataSet _dsEvents = new System.Data.DataSet("events");
        /// <summary>
        /// One bool column per template header entry and one row per event; it is rebuilt on each
        /// template change.
        /// </summary>
        private System.Data.DataTable _dtEvents = new System.Data.DataTable("eventData");
        
        private void gridEventDefs_InitializeLayout(object sender, Infragistics.Win.UltraWinGrid.InitializeLayoutEventArgs e)
        {
            gridEventDefs.DisplayLayout.TabNavigation = TabNavigation.NextControl;
            InitializeGridLayout(e.Layout);
        }

        /// <summary>
        /// Recomputed from the combo box on every read.
        /// </summary>
        public string TemplateName { get { return GetTemplateName(); } }
        /// <summary>
        /// Maps the combo index to the base name of the embedded template resource. Index 0, or any
        /// index not listed, including -1 before a selection, falls back to standard_session.
        /// Example: index 2 gives "TSQL_duration_session", so LoadSession opens
        /// "XEventsProfiler.templates.TSQL_duration_session.xml".
        /// </summary>
        private string GetTemplateName()
        {
            if (this.comboBoxTemplates.SelectedIndex == 1)
                return "TSQL_session";
            if (this.comboBoxTemplates.SelectedIndex == 2)
                return "TSQL_duration_session";
            if (this.comboBoxTemplates.SelectedIndex == 3)
                return "TSQL_SPs_session";
            return "standard_session";
        }

        /// <summary>
        /// Light gray marks a column with no checked cell in any event; otherwise it takes the
        /// active-cell back color from the layout override.
        /// </summary>
        private void setColumnBackGroundColor(UltraGridColumn ultraGridColumn, bool showColumn)
        {
            var appearance = ultraGridColumn.CellAppearance;
            if (showColumn == false)
                appearance.BackColor = Color.LightGray;
            else
                appearance.BackColor = gridEventDefs.DisplayLayout.Override.ActiveCellAppearance.BackColor;
                
        }

        /// <summary>
        /// Same coloring rule as for columns, applied to a whole event row.
        /// </summary>
        private void setRowBackGroundColor(UltraGridRow ultraGridRow, bool showRow)
        {

            var appearance = ultraGridRow.CellAppearance;
            if (showRow == false)
                appearance.BackColor = Color.LightGray;
            else
                appearance.BackColor = gridEventDefs.DisplayLayout.Override.ActiveCellAppearance.BackColor;

        }

        /// <summary>
        /// Sets the show flag on the first item whose display name matches, searching fields, then
        /// actions, then infers. It stops at the first match, so a name found in several lists only
        /// updates the earliest one. If nothing matches, nothing changes.
        /// </summary>
        private void ChangeColumnDisplay(event_sessionsEvent_sessionEvent evt, string column, bool toShow)
        {
            foreach (var fld in evt.field)
                if (fld.display == column)
                {
                    fld.show = toShow;
                    return;
                }
            foreach (var fld in evt.action)
                if (fld.display == column)
                {
                    fld.show = toShow;
                    return;
                }
            foreach (var fld in evt.infer)
                if (fld.display == column)
                {
                    fld.show = toShow;
                    return;
                }
        }

        /// <summary>
        /// The new checkbox state is read from the cell text, compared case-insensitively to
        /// "true".
        /// </summary>
        private void gridEventDefs_CellChange(object sender, CellEventArgs e)
        {
            bool newValue = e.Cell.Text.ToLower() == "true";
            var evtRow = _eventSession.@event[e.Cell.Row.Index];
           
            var key = e.Cell.Column.Key;

            // Toggling the Name cell checks or unchecks every column the event has. The row count
            // is rebuilt from zero, gaining 1 per available column when checking.
            if (key == "Name")
            {
                //remember if the event row had any anabled columns
                bool eventrowEnabled = evtRow.ShowCount > 0;

                // We are changing a row now, disable all cells first
                evtRow.ShowCount = 0;
                
                foreach (var col in gridEventDefs.DisplayLayout.Bands[0].Columns)
                {
                    if (col.Key != "Name")
                    {
                        var colInfo = _eventSession.Columns[col.Key];
                        var oldColInfo = colInfo.show;
                        // Relies on table rows and grid rows sharing the same index.
                        var row = _dtEvents.Rows[e.Cell.Row.Index];
                        if (evtRow.IsColumnAvailable(col.Key))
                        {
                            row[col.Key] = newValue;
                            evtRow.ShowCount += newValue ? 1 : 0;
                            bool colIndexIsShown = evtRow.IsColumnToBeShown(col.Key);
                            // The column count changes only when the item's current shown state
                            // differs from the new value. That state is read before
                            // ChangeColumnDisplay below updates the flag. Example: unchecking a
                            // row whose column was shown gives -1, while a column already hidden
                            // gives 0.
                            colInfo.ShowCount += colIndexIsShown == newValue? 0 :(newValue ? 1 : -1);
                            colInfo.show = colInfo.ShowCount > 0;
                            if (oldColInfo != colInfo.show)
                            {
                                setColumnBackGroundColor(col, colInfo.show);
                            }
                            ChangeColumnDisplay(evtRow, col.Key, newValue);
                        }

                    }
                }
                // The row is repainted only when its on/off state actually flipped.
                if (eventrowEnabled != (evtRow.ShowCount > 0))
                {
                    setRowBackGroundColor(e.Cell.Row, evtRow.ShowCount > 0);
                }

            }
            else
            {
                
                // A single cell moves both the event count and the column count by one. Example:
                // unchecking the last checked cell of an event drops ShowCount from 1 to 0, so the
                // Name value in the table is set false and the row turns gray. Checking a cell in
                // an empty row sets Name back to true.
                var colInfo = _eventSession.Columns[key];
                var oldColInfo = colInfo.show;
                var oldRowInfo = evtRow.ShowCount >0;
                evtRow.ShowCount += newValue ? 1 : -1;
                colInfo.ShowCount += newValue ? 1 : -1;
                colInfo.show = colInfo.ShowCount > 0;
                if (oldColInfo != colInfo.show)
                {
                    setColumnBackGroundColor(e.Cell.Column, colInfo.show);
                }
                if (oldRowInfo != (evtRow.ShowCount > 0))
                {
                    _dtEvents.Rows[e.Cell.Row.Index]["Name"] = evtRow.ShowCount > 0;
                    setRowBackGroundColor(e.Cell.Row, evtRow.ShowCount > 0);
                    
                }
                ChangeColumnDisplay(evtRow, key, newValue);
            }
        }

        /// <summary>
        /// Walks up from the UI element under the cursor through its parents until it reaches a
        /// column header. It then opens a modal ColumnPredicate for that column's key and disposes
        /// it afterwards. Clicks that hit no header do nothing.
        /// </summary>
        void gridEventDefs_MouseClick(object sender, MouseEventArgs e)
        {
            var ultraGrid = sender as UltraGrid;
            UIElement uiElement = ultraGrid.DisplayLayout.UIElement;
            UIElement elementInfo = uiElement != null ? uiElement.ElementFromPoint(e.Location) : null;
            UltraGridColumn ultraGridColumn = null;
            while (elementInfo != null)
            {
                // Get the column header that was clicked on
                HeaderUIElement headerUIElement = elementInfo as HeaderUIElement;
                if (headerUIElement != null && headerUIElement.Header is Infragistics.Win.UltraWinGrid.ColumnHeader)
                {
                    ultraGridColumn = (UltraGridColumn)headerUIElement.GetContext(typeof(UltraGridColumn));
                    using (var filter = new ColumnPredicate(_eventSession, ultraGridColumn.Key))
                    {
                        filter.ShowDialog();
                    }
                    break;
                }
                elementInfo = elementInfo.Parent;
            }
        }

        private void gridEventDefs_AfterSelectChange(object sender, AfterSelectChangeEventArgs e)
        {

        }

        /// <summary>
        /// Public and static, so any grid layout can get the same editable, auto-fitting style.
        /// </summary>
        public static void InitializeGridLayout(UltraGridLayout layout)
        {
            layout.Override.AllowUpdate = DefaultableBoolean.True;
            layout.Override.CellClickAction = CellClickAction.Default;
            layout.Override.HeaderClickAction = HeaderClickAction.Default;
            layout.Override.RowAppearance.BackColorAlpha = Alpha.UseAlphaLevel;
            layout.Override.SelectTypeRow = SelectType.Default;
            // Alternate rows reuse the normal row appearance, so rows do not alternate color.
            layout.Override.RowAlternateAppearance = layout.Override.RowAppearance;
            layout.Override.RowPreviewAppearance.AlphaLevel = 0xC0;
            layout.Override.RowPreviewAppearance.BackColorAlpha = Alpha.Opaque;
            layout.Override.RowPreviewAppearance.BackColor = System.Drawing.SystemColors.Window;
            layout.Override.RowPreviewAppearance.ForeColor = System.Drawing.SystemColors.WindowText;

            layout.Override.CellAppearance.BackColorAlpha = Alpha.Opaque;
            //use next property to change the font size in cells
            layout.Override.CellAppearance.FontData.SizeInPoints = 10.0F;
            layout.Override.CellAppearance.TextTrimming = TextTrimming.Word;
            layout.Override.CellAppearance.AlphaLevel = 0xC0;

            //style for headers
            layout.Override.HeaderAppearance.AlphaLevel = 0xC0;
            layout.Override.HeaderAppearance.BackColorAlpha = Alpha.Opaque;
            //Declare grid fill all placement
            layout.AutoFitStyle = AutoFitStyle.ResizeAllColumns;
            layout.ScrollBounds = ScrollBounds.ScrollToLastItem;
            layout.ScrollStyle = ScrollStyle.Immediate;
            layout.Override.HeaderClickAction = HeaderClickAction.Default;
        }

        /// <summary>
        /// Must run after PopulateEvents, because it reads the ShowCount values built there. The
        /// data source is detached and the layouts cleared before rebinding, so the columns are
        /// rebuilt from the new table.
        /// </summary>
        private void InitializeGrid()
        {
            gridEventDefs.DataSource = null;

            gridEventDefs.ResetDisplayLayout();
            gridEventDefs.Layouts.Clear();
            gridEventDefs.DataSource = this._dsEvents;

            foreach (var column in gridEventDefs.DisplayLayout.Bands[0].Columns)
            {
                column.Header.Appearance.FontData.Bold = DefaultableBoolean.True;
                if (column.Key == "Name")
                {
                    column.Style = ColumnStyle.CheckBox;
                    column.Width = 200;
                }
                else
                {
                    column.Style = ColumnStyle.CheckBox;
                    // Recomputes each column's show flag from its count so the flag matches the
                    // coloring.
                    _eventSession.Columns[column.Key].show = _eventSession.Columns[column.Key].ShowCount > 0;
                    setColumnBackGroundColor(column, _eventSession.Columns[column.Key].show );
                }
            }
            
            // Each Name cell gets its own checkbox editor, captioned with the event name.
            for (int rowIndex = 0; rowIndex < gridEventDefs.Rows.Count; rowIndex++)
            {
                UltraGridRow gridUltraGridRow = gridEventDefs.Rows[rowIndex] ;
                var evt = _eventSession.@event[rowIndex];
                setRowBackGroundColor(gridUltraGridRow, evt.ShowCount > 0);
                {
                    var ultraCheckBox = new Infragistics.Win.UltraWinEditors.UltraCheckEditor();
                    ultraCheckBox.Text = evt.name;
                    ultraCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;

                    gridUltraGridRow.Cells["Name"].EditorControl = ultraCheckBox;
                }

                
                // For columns the event lacks, the cell shows plain text instead of a checkbox.
                foreach (var col in gridEventDefs.DisplayLayout.Bands[0].Columns)
                {
                    if (!evt.IsColumnAvailable(col.Key))
                    {
                        gridUltraGridRow.Cells[col.Key].Style = ColumnStyle.BooleanWithTrueFalseText;  
                        gridUltraGridRow.Cells[col.Key].CellDisplayStyle = CellDisplayStyle.PlainText;
                    }

                }
            }
        }

        /// <summary>
        /// Setting index 0 raises SelectedIndexChanged, which loads the standard template and fills
        /// the grid for the first time.
        /// </summary>
        private void ColumnFilter_Load(object sender, EventArgs e)
        {
            this.comboBoxTemplates.SelectedIndex = 0;
        }

        /// <summary>
        /// Requires a freshly loaded _eventSession, since counts are added to, not reset. Every row
        /// starts with Name true. Each action, field and infer writes its show flag into the column
        /// named by its display, and adds 1 to both the event and column counts when shown. Cells
        /// for names an event lacks stay DBNull. Example: two shown fields and one hidden action
        /// give ShowCount 2.
        /// </summary>
        void PopulateEvents()
        {
            foreach (var col in _eventSession.grid.headerRow)
                _dtEvents.Columns.Add(col.name, typeof(bool));
            // The table is attached before rows are added; comboBoxTemplates_SelectedIndexChanged
            // detaches it again before the next call.
            _dsEvents.Tables.Add(_dtEvents);
            foreach (var eventObject in _eventSession.@event)
            {
                var row = _dtEvents.NewRow();
                row["Name"] = true;
                foreach (var action in eventObject.action)
                {
                    row[action.display] = action.show;
                    if (action.show)
                    {
                        eventObject.ShowCount += 1;
                        _eventSession.Columns[action.display].ShowCount += 1;
                    }
                }
                foreach (var fld in eventObject.field)
                {
                    row[fld.display] = fld.show;
                    if (fld.show)
                    {
                        eventObject.ShowCount += 1;
                        _eventSession.Columns[fld.display].ShowCount += 1;
                    }
                }
                foreach (var inf in eventObject.infer)
                {
                    row[inf.display] = inf.show;
                    if (inf.show)
                    {
                        eventObject.ShowCount += 1;
                        _eventSession.Columns[inf.display].ShowCount += 1;
                    }
                }


                _dtEvents.Rows.Add(row);

            }
        }

        /// <summary>
        /// Only the first event_session in the resource is used. GetManifestResourceStream returns
        /// null when no resource has the built name.
        /// </summary>
        void LoadSession()
        {
            //load the resource for the selected session template
            Assembly assembly = Assembly.GetExecutingAssembly();
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(event_sessions));
            using (Stream stm = assembly.GetManifestResourceStream("XEventsProfiler.templates." + GetTemplateName() + ".xml"))
            {
                _eventSessions = (event_sessions)xmlSerializer.Deserialize(stm);
                _eventSession = _eventSessions.event_session[0];
            }
        }

        /// <summary>
        /// The dialog stays open after the warning. Otherwise OK is set before the session is
        /// changed, and it becomes Cancel if either call throws. The form closes in both cases.
        /// </summary>
        private void runButton_Click(object sender, EventArgs e)
        {
            try
            {
                if (_eventSession.@event.All(evt => evt.ShowCount == 0))
                {
                    MessageBox.Show("At least one event must be selected.", Properties.Resources.FullProductName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                this.DialogResult = DialogResult.OK;
                // Runs before IncorporateUIPredicates, which works on the session this call
                // leaves.
                _eventSession.DropNoShowEventsAndActions();
                _eventSession.IncorporateUIPredicates();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message, ex.StackTrace);
                this.DialogResult = DialogResult.Cancel;
            }
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Always opens the predicate dialog on the "TextData" column, whatever is selected in the
        /// grid.
        /// </summary>
        private void buttonFilter_Click(object sender, EventArgs e)
        {
            using (var filter = new ColumnPredicate(_eventSession, "TextData"))
            {
                filter.ShowDialog();

            }
        }

       
        /// <summary>
        /// Rows are cleared before columns, and the table is removed from the DataSet so
        /// PopulateEvents can add it again without error. The calls that follow must keep their
        /// order: the session, then the counts and table, then the grid.
        /// </summary>
        private void comboBoxTemplates_SelectedIndexChanged(object sender, EventArgs e)
        {
            this._dtEvents.Rows.Clear();
            this._dtEvents.Columns.Clear();
            _dsEvents.Tables.Clear();
            gridEventDefs.DataSource = null;
            this.LoadSession();
            this.PopulateEvents();
            this.InitializeGrid();
        }

        #region " UI Designer Generated "

        private System.ComponentModel.IContainer components;
        private Button runButton;
        private UltraGrid gridEventDefs;
        private Panel panel1;
        private Button btnCancel;
        private Button buttonFilter;
        private ComboBox comboBoxTemplates;
        private Label label1;


		/// <summary>
		/// Disposes the designer component container, then lets the base form dispose its controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing && components != null )
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The combo items must stay in the order GetTemplateName expects by index.
		/// </summary>
		private void InitializeComponent()
		{
            this.runButton = new System.Windows.Forms.Button();
            this.gridEventDefs = new Infragistics.Win.UltraWinGrid.UltraGrid();
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.buttonFilter = new System.Windows.Forms.Button();
            this.comboBoxTemplates = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.gridEventDefs)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // runButton
            // 
            this.runButton.Location = new System.Drawing.Point(772, 332);
            this.runButton.Name = "runButton";
            this.runButton.Size = new System.Drawing.Size(75, 23);
            this.runButton.TabIndex = 0;
            this.runButton.Text = "Run";
            this.runButton.UseVisualStyleBackColor = true;
            this.runButton.Click += new System.EventHandler(this.runButton_Click);
            // 
            // gridEventDefs
            // 
            this.gridEventDefs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridEventDefs.Location = new System.Drawing.Point(0, 0);
            this.gridEventDefs.Name = "gridEventDefs";
            this.gridEventDefs.Size = new System.Drawing.Size(974, 264);
            this.gridEventDefs.TabIndex = 4;
            this.gridEventDefs.InitializeLayout += new Infragistics.Win.UltraWinGrid.InitializeLayoutEventHandler(this.gridEventDefs_InitializeLayout);
            this.gridEventDefs.CellChange += new Infragistics.Win.UltraWinGrid.CellEventHandler(this.gridEventDefs_CellChange);
            this.gridEventDefs.AfterSelectChange += new Infragistics.Win.UltraWinGrid.AfterSelectChangeEventHandler(this.gridEventDefs_AfterSelectChange);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.gridEventDefs);
            this.panel1.Location = new System.Drawing.Point(12, 50);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(974, 250);
            this.panel1.TabStop = false;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(890, 332);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // buttonFilter
            // 
            this.buttonFilter.Location = new System.Drawing.Point(13, 332);
            this.buttonFilter.Name = "buttonFilter";
            this.buttonFilter.Size = new System.Drawing.Size(100, 23);
            this.buttonFilter.TabIndex = 3;
            this.buttonFilter.Text = "Column Filter";
            this.buttonFilter.UseVisualStyleBackColor = true;
            this.buttonFilter.Click += new System.EventHandler(this.buttonFilter_Click);
            // 
            // comboBoxTemplates
            // 
            this.comboBoxTemplates.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTemplates.FormattingEnabled = true;
            this.comboBoxTemplates.Items.AddRange(new object[] {
            "Standard (default)",
            "TSQL",
            "TSQL_Duration",
            "TSQL_SPs"});
            this.comboBoxTemplates.Location = new System.Drawing.Point(433, 12);
            this.comboBoxTemplates.Name = "comboBoxTemplates";
            this.comboBoxTemplates.Size = new System.Drawing.Size(121, 21);
            this.comboBoxTemplates.TabIndex = 5;
            this.comboBoxTemplates.SelectedIndexChanged += new System.EventHandler(this.comboBoxTemplates_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(347, 15);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(57, 13);
            this.label1.Text = "Template :";
            // 
            // ColumnFilter
            // 
            this.AcceptButton = this.runButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(998, 378);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxTemplates);
            this.Controls.Add(this.buttonFilter);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.runButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ColumnFilter";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Session Properties";
            ((System.ComponentModel.ISupportInitialize)(this.gridEventDefs)).EndInit();
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion
    }
}
