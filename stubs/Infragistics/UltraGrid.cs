// Stand-in for the commercial grid's Infragistics.Win.UltraWinGrid types (UltraGrid, its layout,
// columns, rows and cells), done on System.Windows.Forms.DataGridView.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Infragistics.Win.UltraWinGrid
{
    /// <summary>
    /// Imitates the grid types on a DataGridView. UltraGrid binds the first table of a DataSet. The
    /// layout, column, row and cell wrappers read and write the DataGridView's own columns, rows,
    /// cell styles and settings, with one column wrapper per DataGridView column kept in its Tag.
    /// Several members only hold a value or return a fixed one where the library's grid acts on it.
    /// </summary>
    public enum TabNavigation { NextCell, NextControl }

    public enum CellClickAction { Default }

    public enum HeaderClickAction { Default }

    public enum SelectType { Default }

    public enum AutoFitStyle { None, ResizeAllColumns }

    public enum ScrollBounds { Default, ScrollToLastItem }

    public enum ScrollStyle { Default, Immediate }

    public enum ColumnStyle { Default, CheckBox, BooleanWithTrueFalseText }

    public enum CellDisplayStyle { Default, PlainText }

    public delegate void InitializeLayoutEventHandler(object sender, InitializeLayoutEventArgs e);

    public delegate void CellEventHandler(object sender, CellEventArgs e);

    public delegate void AfterSelectChangeEventHandler(object sender, AfterSelectChangeEventArgs e);

    public class InitializeLayoutEventArgs : EventArgs
    {
        public InitializeLayoutEventArgs(UltraGridLayout layout)
        {
            Layout = layout;
        }

        public UltraGridLayout Layout { get; private set; }
    }

    public class CellEventArgs : EventArgs
    {
        public CellEventArgs(UltraGridCell cell)
        {
            Cell = cell;
        }

        public UltraGridCell Cell { get; private set; }
    }

    public class AfterSelectChangeEventArgs : EventArgs
    {
    }

    /// <summary>
    /// A DataGridView that binds the first table of a DataSet. A check box tick is committed at once
    /// and reported through CellChange.
    /// </summary>
    public class UltraGrid : DataGridView
    {
        private object _source;
        private bool _inCellChange;

        public UltraGrid()
        {
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            DisplayLayout = new UltraGridLayout(this);
            Layouts = new List<UltraGridLayout>();
            Rows = new RowsCollection(this);
            Selected = new Selected(this);
            CellContentClick += OnCellContentClick;
            SelectionChanged += (s, e) =>
            {
                if (AfterSelectChange != null)
                    AfterSelectChange(this, new AfterSelectChangeEventArgs());
            };
        }

        public event InitializeLayoutEventHandler InitializeLayout;

        public event CellEventHandler CellChange;

        public event AfterSelectChangeEventHandler AfterSelectChange;

        public UltraGridLayout DisplayLayout { get; private set; }

        public List<UltraGridLayout> Layouts { get; private set; }

        public new RowsCollection Rows { get; private set; }

        public Selected Selected { get; private set; }

        internal DataGridViewRowCollection GridRows
        {
            get { return base.Rows; }
        }

        /// <summary>
        /// A DataSet shows its first table; null unbinds. The columns exist when this returns, even
        /// before the grid is on a form, and InitializeLayout is raised for a new source.
        /// </summary>
        public new object DataSource
        {
            get { return _source; }
            set
            {
                _source = value;
                var ds = value as DataSet;
                if (BindingContext == null)
                    BindingContext = new BindingContext();
                base.DataSource = ds != null ? (ds.Tables.Count > 0 ? ds.Tables[0] : null) : value;
                if (value != null && InitializeLayout != null)
                    InitializeLayout(this, new InitializeLayoutEventArgs(DisplayLayout));
            }
        }

        public void ResetDisplayLayout()
        {
            DisplayLayout = new UltraGridLayout(this);
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            StandardTab = false;
        }

        /// <summary>
        /// A click or space on a check box toggles the value being edited; the edit is ended here so
        /// the value reaches the bound row before CellChange is raised.
        /// </summary>
        private void OnCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            if (_inCellChange || e.RowIndex < 0 || !(this[e.ColumnIndex, e.RowIndex] is DataGridViewCheckBoxCell))
                return;
            _inCellChange = true;
            try
            {
                EndEdit();
                if (CellChange != null)
                    CellChange(this, new CellEventArgs(new UltraGridCell(Rows[e.RowIndex],
                        UltraGridColumn.Of(Columns[e.ColumnIndex]))));
                Invalidate();
            }
            finally
            {
                _inCellChange = false;
            }
        }
    }

    public class UltraGridLayout
    {
        private readonly UltraGrid _grid;

        internal UltraGridLayout(UltraGrid grid)
        {
            _grid = grid;
            Bands = new[] { new UltraGridBand(grid) };
            Override = new UltraGridOverride();
            UIElement = new UIElement(grid, null);
        }

        public UltraGridBand[] Bands { get; private set; }

        public UltraGridOverride Override { get; private set; }

        public UIElement UIElement { get; private set; }

        /// <summary>
        /// ResizeAllColumns fills the width in proportion to the columns' widths; None leaves the
        /// columns at the widths they have.
        /// </summary>
        public AutoFitStyle AutoFitStyle
        {
            get { return _grid.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill ? AutoFitStyle.ResizeAllColumns : AutoFitStyle.None; }
            set
            {
                _grid.AutoSizeColumnsMode = value == AutoFitStyle.ResizeAllColumns
                    ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
            }
        }

        public TabNavigation TabNavigation
        {
            get { return _grid.StandardTab ? TabNavigation.NextControl : TabNavigation.NextCell; }
            set { _grid.StandardTab = value == TabNavigation.NextControl; }
        }

        /// <summary>
        /// ScrollBounds and ScrollStyle are only stored here and change no scrolling, while the
        /// library's grid applies them when it scrolls.
        /// </summary>
        public ScrollBounds ScrollBounds { get; set; }

        public ScrollStyle ScrollStyle { get; set; }
    }

    /// <summary>
    /// Default settings of the layout: plain values that the DataGridView does not use.
    /// </summary>
    public class UltraGridOverride
    {
        internal UltraGridOverride()
        {
            RowAppearance = new Appearance();
            RowAlternateAppearance = new Appearance();
            RowPreviewAppearance = new Appearance();
            CellAppearance = new Appearance();
            HeaderAppearance = new Appearance();
            ActiveCellAppearance = new Appearance();
        }

        public DefaultableBoolean AllowUpdate { get; set; }

        public CellClickAction CellClickAction { get; set; }

        public HeaderClickAction HeaderClickAction { get; set; }

        public SelectType SelectTypeRow { get; set; }

        public Appearance RowAppearance { get; set; }

        public Appearance RowAlternateAppearance { get; set; }

        public Appearance RowPreviewAppearance { get; set; }

        public Appearance CellAppearance { get; set; }

        public Appearance HeaderAppearance { get; set; }

        public Appearance ActiveCellAppearance { get; set; }
    }

    public class UltraGridBand
    {
        internal UltraGridBand(UltraGrid grid)
        {
            Columns = new ColumnsCollection(grid);
            SortedColumns = new SortedColumnsCollection(grid);
        }

        public ColumnsCollection Columns { get; private set; }

        public SortedColumnsCollection SortedColumns { get; private set; }
    }

    /// <summary>
    /// The grid's columns, by key (the bound column's name) or in order.
    /// </summary>
    public class ColumnsCollection : IEnumerable<UltraGridColumn>
    {
        private readonly UltraGrid _grid;

        internal ColumnsCollection(UltraGrid grid)
        {
            _grid = grid;
        }

        public UltraGridColumn this[string key]
        {
            get { return UltraGridColumn.Of(_grid.Columns[key]); }
        }

        public IEnumerator<UltraGridColumn> GetEnumerator()
        {
            return _grid.Columns.Cast<DataGridViewColumn>().Select(UltraGridColumn.Of).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The column the user sorted on, if any. The bound view keeps new rows sorted by itself, so
    /// RefreshSort has nothing to do.
    /// </summary>
    public class SortedColumnsCollection : IEnumerable<UltraGridColumn>
    {
        private readonly UltraGrid _grid;

        internal SortedColumnsCollection(UltraGrid grid)
        {
            _grid = grid;
        }

        /// <summary>
        /// At most 1 here, from the DataGridView's single sort column, whereas the library's grid
        /// can sort on several columns at once.
        /// </summary>
        public int Count
        {
            get { return _grid.SortedColumn == null ? 0 : 1; }
        }

        /// <summary>
        /// An empty body here, whereas the library's RefreshSort sorts the rows again.
        /// </summary>
        public void RefreshSort(bool regroup)
        {
        }

        public IEnumerator<UltraGridColumn> GetEnumerator()
        {
            return _grid.Columns.Cast<DataGridViewColumn>().Where(c => c == _grid.SortedColumn)
                .Select(UltraGridColumn.Of).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class UltraGridColumn
    {
        internal readonly DataGridViewColumn GridColumn;

        private UltraGridColumn(DataGridViewColumn column)
        {
            GridColumn = column;
            Header = new ColumnHeader(this, new Appearance(column.HeaderCell.Style, column.DataGridView.Font));
            CellAppearance = new Appearance(column.DefaultCellStyle, null);
        }

        /// <summary>
        /// The one wrapper of a DataGridView column, kept in its Tag.
        /// </summary>
        internal static UltraGridColumn Of(DataGridViewColumn column)
        {
            if (column.Tag == null)
                column.Tag = new UltraGridColumn(column);
            return (UltraGridColumn)column.Tag;
        }

        public string Key
        {
            get { return GridColumn.Name; }
        }

        /// <summary>
        /// Also the column's share of the width when the layout fills the width.
        /// </summary>
        public int Width
        {
            get { return GridColumn.Width; }
            set
            {
                GridColumn.FillWeight = value;
                GridColumn.Width = value;
            }
        }

        public bool Hidden
        {
            get { return !GridColumn.Visible; }
            set { GridColumn.Visible = !value; }
        }

        /// <summary>
        /// A plain value: a bool column shows check boxes already.
        /// </summary>
        public ColumnStyle Style { get; set; }

        public ColumnHeader Header { get; private set; }

        public Appearance CellAppearance { get; private set; }

        /// <summary>
        /// Always false here, whereas the library gives true for a column the rows are grouped by.
        /// </summary>
        public bool IsGroupByColumn
        {
            get { return false; }
        }
    }

    public class ColumnHeader
    {
        internal ColumnHeader(UltraGridColumn column, Appearance appearance)
        {
            Column = column;
            Appearance = appearance;
        }

        internal UltraGridColumn Column { get; private set; }

        public Appearance Appearance { get; private set; }
    }

    public class HeaderUIElement : UIElement
    {
        internal HeaderUIElement(UltraGrid grid, UIElement parent, ColumnHeader header) : base(grid, parent)
        {
            Header = header;
        }

        public ColumnHeader Header { get; private set; }

        public object GetContext(Type type)
        {
            return type == typeof(UltraGridColumn) ? Header.Column : null;
        }
    }

    public class RowsCollection
    {
        private readonly UltraGrid _grid;

        internal RowsCollection(UltraGrid grid)
        {
            _grid = grid;
        }

        public int Count
        {
            get { return _grid.GridRows.Count; }
        }

        public UltraGridRow this[int index]
        {
            // A new wrapper on each lookup, whereas the library's collection gives back the same
            // row object for the same row.
            get { return new UltraGridRow(_grid, _grid.GridRows[index]); }
        }
    }

    public class Selected
    {
        internal Selected(UltraGrid grid)
        {
            Rows = new SelectedRowsCollection(grid);
        }

        public SelectedRowsCollection Rows { get; private set; }
    }

    public class SelectedRowsCollection
    {
        private readonly UltraGrid _grid;

        internal SelectedRowsCollection(UltraGrid grid)
        {
            _grid = grid;
        }

        public void Clear()
        {
            _grid.ClearSelection();
        }

        public void Add(UltraGridRow row)
        {
            row.GridRow.Selected = true;
        }
    }

    public class UltraGridRow
    {
        internal readonly UltraGrid Grid;
        internal readonly DataGridViewRow GridRow;

        internal UltraGridRow(UltraGrid grid, DataGridViewRow row)
        {
            Grid = grid;
            GridRow = row;
            Cells = new CellsCollection(this);
            CellAppearance = new Appearance(row.DefaultCellStyle, null);
        }

        public int Index
        {
            get { return GridRow.Index; }
        }

        public CellsCollection Cells { get; private set; }

        public Appearance CellAppearance { get; private set; }

        /// <summary>
        /// Makes the row current, which scrolls it into view.
        /// </summary>
        public void Activate()
        {
            var cell = GridRow.Cells.Cast<DataGridViewCell>().FirstOrDefault(c => c.Visible);
            if (cell != null)
                Grid.CurrentCell = cell;
        }
    }

    public class CellsCollection
    {
        private readonly UltraGridRow _row;

        internal CellsCollection(UltraGridRow row)
        {
            _row = row;
        }

        public UltraGridCell this[string key]
        {
            get { return new UltraGridCell(_row, _row.Grid.DisplayLayout.Bands[0].Columns[key]); }
        }
    }

    public class UltraGridCell
    {
        /// <summary>
        /// Kept only in this wrapper, and rows and cells are new wrappers on each lookup, so a
        /// later lookup of the same cell reads Default even after PlainText was set, whereas the
        /// library's cell keeps its setting.
        /// </summary>
        private CellDisplayStyle _displayStyle;
        private Control _editor;

        internal UltraGridCell(UltraGridRow row, UltraGridColumn column)
        {
            Row = row;
            Column = column;
        }

        public UltraGridRow Row { get; private set; }

        public UltraGridColumn Column { get; private set; }

        private DataGridViewCell GridCell
        {
            get { return Row.GridRow.Cells[Column.GridColumn.Index]; }
        }

        public string Text
        {
            get { return Convert.ToString(GridCell.Value); }
        }

        /// <summary>
        /// A plain value; CellDisplayStyle PlainText is what shows the value as text.
        /// </summary>
        public ColumnStyle Style { get; set; }

        /// <summary>
        /// PlainText puts a read-only text cell in its place, so the value shows as text that
        /// cannot be ticked.
        /// </summary>
        public CellDisplayStyle CellDisplayStyle
        {
            get { return _displayStyle; }
            set
            {
                _displayStyle = value;
                if (value == CellDisplayStyle.PlainText && !(GridCell is DataGridViewTextBoxCell))
                {
                    Row.GridRow.Cells[Column.GridColumn.Index] = new DataGridViewTextBoxCell();
                    GridCell.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// The editor's Text becomes the row header's text, so the row shows it. The leading
        /// spaces leave room for the current-row arrow, which the header draws over its text.
        /// </summary>
        public Control EditorControl
        {
            get { return _editor; }
            set
            {
                _editor = value;
                var grid = Row.Grid;
                var text = "    " + value.Text;
                Row.GridRow.HeaderCell.Value = text;
                grid.RowHeadersWidth = Math.Max(grid.RowHeadersWidth, TextRenderer.MeasureText(text, grid.Font).Width + 8);
            }
        }
    }
}
