// Stand-in for the commercial grid's Infragistics.Win and UltraWinEditors types: the appearance
// values kept on a DataGridViewCellStyle, the enums the callers use, and the UI elements used to
// find a clicked column header.
using System.Drawing;
using System.Windows.Forms;
using Infragistics.Win.UltraWinGrid;

namespace Infragistics.Win
{
    public enum DefaultableBoolean { Default, True, False }

    public enum Alpha { Default, UseAlphaLevel, Opaque }

    public enum TextTrimming { Default, Word }

    public enum HAlign { Default, Right }

    /// <summary>
    /// BackColor, ForeColor and TextHAlign go to the cell style it wraps; the rest are plain values.
    /// </summary>
    public class Appearance
    {
        private readonly DataGridViewCellStyle _style;

        public Appearance() : this(new DataGridViewCellStyle(), null)
        {
        }

        internal Appearance(DataGridViewCellStyle style, Font font)
        {
            _style = style;
            FontData = new FontData(style, font);
        }

        public Color BackColor
        {
            get { return _style.BackColor; }
            set { _style.BackColor = value; }
        }

        public Color ForeColor
        {
            get { return _style.ForeColor; }
            set { _style.ForeColor = value; }
        }

        public HAlign TextHAlign
        {
            get { return _style.Alignment == DataGridViewContentAlignment.MiddleRight ? HAlign.Right : HAlign.Default; }
            set { _style.Alignment = value == HAlign.Right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.NotSet; }
        }

        public Alpha BackColorAlpha { get; set; }

        public int AlphaLevel { get; set; }

        public TextTrimming TextTrimming { get; set; }

        public FontData FontData { get; private set; }
    }

    /// <summary>
    /// Bold sets a bold font on the style when a base font was given; SizeInPoints is a plain value.
    /// </summary>
    public class FontData
    {
        private readonly DataGridViewCellStyle _style;
        private readonly Font _font;
        private DefaultableBoolean _bold;

        internal FontData(DataGridViewCellStyle style, Font font)
        {
            _style = style;
            _font = font;
        }

        public DefaultableBoolean Bold
        {
            get { return _bold; }
            set
            {
                _bold = value;
                if (_font != null)
                    _style.Font = new Font(_font, value == DefaultableBoolean.True ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        public float SizeInPoints { get; set; }
    }

    /// <summary>
    /// The grid as a whole; ElementFromPoint gives a HeaderUIElement, child of this one, when the
    /// point is on a column header, and this element itself elsewhere.
    /// </summary>
    public class UIElement
    {
        private readonly UltraGrid _grid;

        internal UIElement(UltraGrid grid, UIElement parent)
        {
            _grid = grid;
            Parent = parent;
        }

        public UIElement Parent { get; private set; }

        public UIElement ElementFromPoint(Point point)
        {
            var hit = _grid.HitTest(point.X, point.Y);
            if (hit.Type != DataGridViewHitTestType.ColumnHeader || hit.ColumnIndex < 0)
                return this;
            return new HeaderUIElement(_grid, this, UltraGridColumn.Of(_grid.Columns[hit.ColumnIndex]).Header);
        }
    }
}

namespace Infragistics.Win.UltraWinEditors
{
    /// <summary>
    /// Only its Text is used, as the row header text of the cell it is put on.
    /// </summary>
    public class UltraCheckEditor : CheckBox
    {
    }
}
