using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxtaVik
{
    public delegate void RowEventHandler(TzRow row);

    /// <summary>What EndUpdate redraws.</summary>
    public enum TzGridRedrawObjectType
    {
        All,
        None
    }

    public class TzCell
    {
        public object Value { get; set; }
        public bool Visible { get; set; } = true;

        public string StringTrimValue
        {
            get { return (Value ?? string.Empty).ToString().Trim(); }
        }
    }

    public class TzColumn
    {
        public string Name { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; } = 100;
        public object Tag { get; set; }
        public SortOrder SortType { get; set; }

        public TzColumn(string name, string caption = null, int width = 100)
        {
            Name = name;
            Caption = caption ?? name;
            Width = width;
        }

        public TzColumn Clone()
        {
            return new TzColumn(Name, Caption, Width);
        }
    }

    public class TzRow
    {
        private readonly TzGrid grid;
        private readonly List<TzCell> cells = new List<TzCell>();

        public object Tag { get; set; }

        /// <summary>False when a column filter hides the row.</summary>
        public bool Visible { get; set; } = true;

        internal TzRow(TzGrid grid)
        {
            this.grid = grid;
        }

        public TzCell this[int index]
        {
            get
            {
                while (cells.Count <= index)
                    cells.Add(new TzCell());
                return cells[index];
            }
        }

        public TzCell this[string columnName]
        {
            get { return this[grid.Columns.IndexOf(grid.Columns[columnName])]; }
        }

        public TzCell this[TzColumn column]
        {
            get { return this[grid.Columns.IndexOf(column)]; }
        }
    }

    public class TzColumnCollection : IEnumerable
    {
        private readonly List<TzColumn> list = new List<TzColumn>();
        private readonly TzGrid grid;

        internal TzColumnCollection(TzGrid grid)
        {
            this.grid = grid;
        }

        public int Count { get { return list.Count; } }

        public TzColumn this[int index] { get { return list[index]; } }

        public TzColumn this[string name]
        {
            get { return list.Find(c => c.Name == name); }
        }

        public int IndexOf(TzColumn column)
        {
            return list.IndexOf(column);
        }

        /// <summary>The columns are shown in their own order, so a display index is the real one.</summary>
        public int RealIndex(int index)
        {
            return index;
        }

        /// <summary>Adds the column at index, or at the end for -1.</summary>
        public void Add(TzColumn column, int index)
        {
            if (index < 0 || index > list.Count)
                list.Add(column);
            else
                list.Insert(index, column);
            grid.Invalidate();
        }

        public void Clear()
        {
            list.Clear();
            grid.Invalidate();
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class TzRowCollection : IEnumerable
    {
        internal readonly List<TzRow> list = new List<TzRow>();
        private readonly TzGrid grid;

        internal TzRowCollection(TzGrid grid)
        {
            this.grid = grid;
        }

        public int Count { get { return list.Count; } }

        public TzRow this[int index] { get { return list[index]; } }

        public int IndexOf(TzRow row)
        {
            return list.IndexOf(row);
        }

        public bool Contains(TzRow row)
        {
            return row != null && list.Contains(row);
        }

        public void Add(TzRow row)
        {
            list.Add(row);
            grid.OnRowsChanged();
        }

        public void AddRange(ArrayList rows)
        {
            foreach (TzRow row in rows)
                list.Add(row);
            grid.OnRowsChanged();
        }

        public void Clear()
        {
            list.Clear();
            grid.SelectedRow = null;
            grid.OnRowsChanged();
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    /// <summary>
    /// A read-only list grid: a header with the column captions, one line per visible row, one
    /// selected row, a vertical scroll bar; keys, wheel and clicks move the selection.
    /// </summary>
    public class TzGrid : Control
    {
        private const int HeaderHeight = 20;
        private const int RowHeight = 18;
        private static readonly Dictionary<string, int[]> savedWidths = new Dictionary<string, int[]>();

        private readonly VScrollBar scrollBar = new VScrollBar();
        private TzRow selectedRow;
        private int updateCount;

        public event RowEventHandler SelectedIndexChanged;
        public event EventHandler RowsCountChanged;
        public event EventHandler MouseDoubleClicked;

        public TzRowCollection Rows { get; private set; }
        public TzColumnCollection Columns { get; private set; }
        public bool ConfigActive { get; set; } = true;
        public Color UnFocusedSelectedColor { get; set; } = SystemColors.ControlDark;
        public BorderStyle BorderStyle { get; set; }
        public Color BorderColor { get; set; } = SystemColors.ActiveBorder;
        public bool ReadOnly { get; set; } = true;
        public bool CanAddNewRow { get; set; }

        public TzGrid()
        {
            Rows = new TzRowCollection(this);
            Columns = new TzColumnCollection(this);
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
            BackColor = SystemColors.Window;
            scrollBar.Dock = DockStyle.Right;
            scrollBar.ValueChanged += (s, e) => Invalidate();
            Controls.Add(scrollBar);
        }

        public TzRow SelectedRow
        {
            get { return selectedRow; }
            set
            {
                if (selectedRow == value)
                    return;
                selectedRow = value;
                ScrollToSelected();
                Invalidate();
                if (SelectedIndexChanged != null)
                    SelectedIndexChanged(value);
            }
        }

        public TzRow NewRow()
        {
            TzRow row = new TzRow(this);
            for (int i = 0; i < Columns.Count; i++)
                row[i].Value = null;
            return row;
        }

        public void ClearRows()
        {
            Rows.Clear();
        }

        public void BeginUpdate()
        {
            updateCount++;
        }

        public void EndUpdate()
        {
            EndUpdate(TzGridRedrawObjectType.All);
        }

        public void EndUpdate(TzGridRedrawObjectType redraw)
        {
            if (updateCount > 0)
                updateCount--;
            if (updateCount == 0 && redraw != TzGridRedrawObjectType.None)
            {
                UpdateScrollBar();
                Invalidate();
            }
        }

        /// <summary>Sorts the rows by the column's values; the selection stays on its row.</summary>
        public void Sort(string columnName, SortOrder order)
        {
            TzColumn column = Columns[columnName];
            if (column == null)
                return;
            int index = Columns.IndexOf(column);
            List<TzRow> sorted = new List<TzRow>(Rows.list);
            // A stable sort: rows with equal values keep their order.
            sorted.Sort((a, b) =>
            {
                int c = CompareValues(a[index].Value, b[index].Value);
                if (c == 0)
                    c = Rows.list.IndexOf(a).CompareTo(Rows.list.IndexOf(b));
                return order == SortOrder.Descending ? -c : c;
            });
            Rows.list.Clear();
            Rows.list.AddRange(sorted);
            foreach (TzColumn col in Columns)
                col.SortType = col == column ? order : SortOrder.None;
            ScrollToSelected();
            Invalidate();
        }

        private static int CompareValues(object a, object b)
        {
            if (a is IComparable && b != null && a.GetType() == b.GetType() && !(a is string))
                return ((IComparable)a).CompareTo(b);
            return String.Compare((a ?? string.Empty).ToString().Trim(), (b ?? string.Empty).ToString().Trim());
        }

        /// <summary>
        /// Shows only the rows whose value in the column passes the filter.
        /// </summary>
        public void Filter(TzColumn column, TzFilterControl filter)
        {
            filter.Control.Filtering(this, column);
            foreach (TzRow row in Rows)
                row.Visible = filter.Matches(row[column].Value);
            if (selectedRow != null && !selectedRow.Visible)
                SelectedRow = null;
            UpdateScrollBar();
            Invalidate();
        }

        /// <summary>Selects the next (or previous) visible row; with none selected, the first.</summary>
        public void SelectRow(bool forward)
        {
            List<TzRow> visible = VisibleRows();
            if (visible.Count == 0)
                return;
            int index = visible.IndexOf(selectedRow);
            if (index < 0)
                index = 0;
            else
                index = Math.Max(0, Math.Min(visible.Count - 1, index + (forward ? 1 : -1)));
            SelectedRow = visible[index];
        }

        /// <summary>Restores the column widths saved under the grid's Name, when ConfigActive or always.</summary>
        public void LoadConfig(bool always)
        {
            int[] widths;
            if ((ConfigActive || always) && savedWidths.TryGetValue(Name, out widths))
                for (int i = 0; i < widths.Length && i < Columns.Count; i++)
                    Columns[i].Width = widths[i];
        }

        public void SaveConfig(bool always)
        {
            if (!(ConfigActive || always))
                return;
            int[] widths = new int[Columns.Count];
            for (int i = 0; i < widths.Length; i++)
                widths[i] = Columns[i].Width;
            savedWidths[Name] = widths;
        }

        /// <summary>Handles the navigation keys; true when the key moved the selection.</summary>
        public bool ProcessKeys(ref Message msg, Keys keyData)
        {
            List<TzRow> visible = VisibleRows();
            if (visible.Count == 0)
                return false;
            int index = visible.IndexOf(selectedRow);
            int page = Math.Max(1, VisibleLineCount() - 1);
            switch (keyData)
            {
                case Keys.Up: index = index < 0 ? 0 : index - 1; break;
                case Keys.Down: index = index + 1; break;
                case Keys.PageUp: index = index - page; break;
                case Keys.PageDown: index = index < 0 ? page : index + page; break;
                case Keys.Control | Keys.Home: index = 0; break;
                case Keys.Control | Keys.End: index = visible.Count - 1; break;
                default: return false;
            }
            SelectedRow = visible[Math.Max(0, Math.Min(visible.Count - 1, index))];
            return true;
        }

        public void ProcessMouseWheel(MouseEventArgs e)
        {
            int value = scrollBar.Value - e.Delta / 120 * 3;
            scrollBar.Value = Math.Max(scrollBar.Minimum, Math.Min(MaxScroll(), value));
        }

        internal void OnRowsChanged()
        {
            if (updateCount == 0)
            {
                UpdateScrollBar();
                Invalidate();
            }
            if (RowsCountChanged != null)
                RowsCountChanged(this, EventArgs.Empty);
        }

        private List<TzRow> VisibleRows()
        {
            return Rows.list.FindAll(r => r.Visible);
        }

        private int VisibleLineCount()
        {
            return Math.Max(1, (ClientSize.Height - HeaderHeight) / RowHeight);
        }

        private int MaxScroll()
        {
            return Math.Max(0, VisibleRows().Count - VisibleLineCount());
        }

        private void UpdateScrollBar()
        {
            int count = VisibleRows().Count;
            scrollBar.Minimum = 0;
            scrollBar.LargeChange = VisibleLineCount();
            scrollBar.Maximum = Math.Max(0, count - 1);
            scrollBar.Enabled = count > VisibleLineCount();
            if (scrollBar.Value > MaxScroll())
                scrollBar.Value = MaxScroll();
        }

        private void ScrollToSelected()
        {
            int index = VisibleRows().IndexOf(selectedRow);
            if (index < 0)
                return;
            UpdateScrollBar();
            if (index < scrollBar.Value)
                scrollBar.Value = index;
            else if (index >= scrollBar.Value + VisibleLineCount())
                scrollBar.Value = Math.Min(MaxScroll(), index - VisibleLineCount() + 1);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateScrollBar();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int width = ClientSize.Width - scrollBar.Width;
            g.FillRectangle(SystemBrushes.Control, 0, 0, width, HeaderHeight);
            List<TzRow> visible = VisibleRows();
            int[] lefts = new int[Columns.Count + 1];
            for (int i = 0; i < Columns.Count; i++)
                lefts[i + 1] = i == Columns.Count - 1 ? Math.Max(width, lefts[i] + Columns[i].Width) : lefts[i] + Columns[i].Width;
            for (int i = 0; i < Columns.Count; i++)
            {
                TzColumn col = Columns[i];
                Rectangle r = new Rectangle(lefts[i] + 2, 0, lefts[i + 1] - lefts[i] - 4, HeaderHeight);
                string caption = col.Caption + (col.SortType == SortOrder.Ascending ? " \u25B2" : col.SortType == SortOrder.Descending ? " \u25BC" : "");
                TextRenderer.DrawText(g, caption, Font, r, SystemColors.ControlText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                g.DrawLine(SystemPens.ControlDark, lefts[i + 1] - 1, 0, lefts[i + 1] - 1, HeaderHeight);
            }
            g.DrawLine(SystemPens.ControlDark, 0, HeaderHeight - 1, width, HeaderHeight - 1);
            for (int line = 0; line < VisibleLineCount() + 1 && scrollBar.Value + line < visible.Count; line++)
            {
                TzRow row = visible[scrollBar.Value + line];
                int top = HeaderHeight + line * RowHeight;
                Color fore = ForeColor;
                if (row == selectedRow)
                {
                    using (Brush b = new SolidBrush(Focused ? SystemColors.Highlight : UnFocusedSelectedColor))
                        g.FillRectangle(b, 0, top, width, RowHeight);
                    fore = SystemColors.HighlightText;
                }
                for (int i = 0; i < Columns.Count; i++)
                    if (row[i].Visible)
                        TextRenderer.DrawText(g, row[i].StringTrimValue, Font,
                            new Rectangle(lefts[i] + 2, top, lefts[i + 1] - lefts[i] - 4, RowHeight), fore,
                            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            }
            if (BorderStyle != BorderStyle.None)
                using (Pen p = new Pen(BorderColor))
                    g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        private TzRow RowAt(int y)
        {
            List<TzRow> visible = VisibleRows();
            if (y < HeaderHeight)
                return null;
            int index = scrollBar.Value + (y - HeaderHeight) / RowHeight;
            return index < visible.Count ? visible[index] : null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            TzRow row = RowAt(e.Y);
            if (row != null)
                SelectedRow = row;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (RowAt(e.Y) != null && MouseDoubleClicked != null)
                MouseDoubleClicked(this, EventArgs.Empty);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            ProcessMouseWheel(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            return ProcessKeys(ref msg, keyData) || base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
