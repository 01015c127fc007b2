/*
 * Drives the Session Properties dialog on the window thread with its first template,
 * standard_session, and checks how ticking cells of its event grid updates the session: event and
 * column ShowCounts, gray cell colors, and which events the Run button keeps or whether it
 * refuses. Tick sets a cell and then raises the grid's content-click handling as a mouse click
 * would, and each test gets a new dialog that is disposed when it ends.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;
using Xunit;
using XEventsProfiler.XML;

namespace XEventsProfiler.Tests
{
    /// <summary>The Session Properties dialog, ticked as a user ticks its check boxes.</summary>
    public class SessionPropertiesTests
    {
        static void Tick(UltraGrid grid, int row, string column, bool value)
        {
            // Looks up the column index through the DataGridView base of the grid.
            int index = ((DataGridView)grid).Columns[column].Index;
            grid[index, row].Value = value;
            // Setting the value raises no click, so the protected click handler is called by
            // reflection after the value is set, and the dialog's handler then sees the new state.
            typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(grid, new object[] { new DataGridViewCellEventArgs(index, row) });
        }

        static void WithStandardTemplate(Action<ColumnFilter, UltraGrid, event_sessionsEvent_session> test)
        {
            // The test body and its assertions run inside one Invoke on the window thread, with
            // the dialog shown so its controls exist.
            Ui.Run(() =>
            {
                using (var columnFilter = new ColumnFilter())
                {
                    columnFilter.Show();
                    var session = columnFilter.EventSessions.event_session[0];
                    Assert.Equal("standard_session", session.name);
                    test(columnFilter, Ui.Get<UltraGrid>(columnFilter, "gridEventDefs"), session);
                }
            });
        }

        [Fact]
        public void ClearingAnEventGraysItAndDropsItAtRun()
        {
            WithStandardTemplate((columnFilter, grid, session) =>
            {
                // The grid rows are in the same order as session.@event, so the event's index is
                // also its row.
                int index = session.@event.FindIndex(e => e.name == "sql_batch_starting");
                var evt = session.@event[index];
                // Clearing the Name cell zeroes the event's ShowCount, clears the event's column
                // cells and grays its row, as checked below.
                Tick(grid, index, "Name", false);

                Assert.Equal(0, evt.ShowCount);
                Assert.False(evt.IsColumnToBeShown("TextData"));
                Assert.False((bool)Ui.Table(grid).Rows[index]["TextData"]);
                Assert.Equal(Color.LightGray, grid.Rows[index].CellAppearance.BackColor);

                // With a null sender, the handler runs as a click on Run; the cleared event must
                // then be gone from the session.
                Ui.Call(columnFilter, "runButton_Click", null, EventArgs.Empty);
                Assert.Equal(DialogResult.OK, columnFilter.DialogResult);
                Assert.DoesNotContain(evt, columnFilter.EventSessions.event_session[0].@event);
            });
        }

        [Fact]
        public void ColumnStaysShownWhileOneEventShowsIt()
        {
            WithStandardTemplate((columnFilter, grid, session) =>
            {
                var column = session.Columns["ApplicationName"];
                // Clears ApplicationName in every row except row 0, last row first.
                for (int index = session.@event.Count - 1; index > 0; index--)
                {
                    Tick(grid, index, "ApplicationName", false);
                }
                // One event still shows the column, so it stays shown with a ShowCount of 1.
                Assert.True(column.show);
                Assert.Equal(1, column.ShowCount);

                // Clearing the last row brings the count to 0, which hides the column and grays
                // its cells.
                Tick(grid, 0, "ApplicationName", false);
                Assert.False(column.show);
                Assert.Equal(Color.LightGray, grid.DisplayLayout.Bands[0].Columns["ApplicationName"].CellAppearance.BackColor);
            });
        }

        [Fact]
        public void RunNeedsOneEvent()
        {
            WithStandardTemplate((columnFilter, grid, session) =>
            {
                // With a ShowCount of 0 on every event, nothing would be traced.
                session.@event.ForEach(evt => evt.ShowCount = 0);
                bool shown = false;
                // The refusal is a message box; close it as soon as it shows.
                var timer = new Timer() { Interval = 200 };
                timer.Tick += (sender, e) =>
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // Only the message box is modal, since the dialog under test was opened
                        // with Show.
                        if (form.Modal)
                        {
                            shown = true;
                            form.Close();
                        }
                    }
                };
                timer.Start();
                Ui.Call(columnFilter, "runButton_Click", null, EventArgs.Empty);
                timer.Stop();
                Assert.True(shown);
                // The refusal leaves DialogResult unset, so the dialog does not close as if Run
                // had succeeded.
                Assert.NotEqual(DialogResult.OK, columnFilter.DialogResult);
            });
        }
    }
}
