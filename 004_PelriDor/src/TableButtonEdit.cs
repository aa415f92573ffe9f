using System;
using System.Text;
using IxtaVik;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelriDor
{
  public class TableButtonEditGridView: DataGridView
  {
    public event Action<DataGridViewRow> RowPrePainted;

    private TzEventLocker locker = new TzEventLocker(true);

    public TableButtonEditGridView()
    {
      this.RowTemplate.Height = 17;
      this.RowTemplate.ReadOnly = true;
      this.RowTemplate.Resizable = DataGridViewTriState.False;
      this.MultiSelect = false;
      this.AllowUserToAddRows = false;
      this.AllowUserToDeleteRows = false;
      this.AllowUserToResizeRows = false;
      this.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
      this.RowHeadersVisible = false;
      this.CellBorderStyle = DataGridViewCellBorderStyle.None;
      this.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }

    /// <summary>
    /// Remembers the first-column value of the selected row before sorting, then reselects the row
    /// holding that value after the sort reorders the rows.
    /// </summary>
    protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
    {
      object objId = null;
      if (SelectedRows.Count > 0 && Columns.Count > 0)
      {
        objId = SelectedRows[0].Cells[0].Value;
      }

      base.OnColumnHeaderMouseClick(e);

      if (objId != null)
      {
        foreach (DataGridViewRow row in Rows)
        {
          // Assumes every row has a non-null first cell; a null value here would throw during the
          // search.
          if (row.Cells[0].Value.Equals(objId))
          {
            // Selecting a cell in the sorted column moves the full-row selection back to the
            // previously selected entry.
            row.Cells[SortedColumn.Index].Selected = true;
            break;
          }
        }
      }
    }

    /// <summary>
    /// Paints body cells without their normal borders and draws dotted lines on the bottom and
    /// right edges instead; header cells keep default painting.
    /// </summary>
    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
      if (e.ColumnIndex > -1 && e.RowIndex > -1)
      {
        DataGridViewPaintParts parts =
          DataGridViewPaintParts.Background |
          DataGridViewPaintParts.ContentBackground |
          DataGridViewPaintParts.ContentForeground |
          DataGridViewPaintParts.ErrorIcon |
          DataGridViewPaintParts.Focus |
          DataGridViewPaintParts.SelectionBackground;

        e.Paint(e.CellBounds, parts);

        Pen p = new Pen(this.GridColor);
        p.DashStyle = DashStyle.Dot;

        // Bottom - 1 and Right - 1 keep the lines inside the cell bounds; a 17-pixel row gets its
        // line at y = Top + 16.
        e.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
        e.Graphics.DrawLine(p, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);

        // Marks the cell as painted so the default painting does not draw over the dotted lines.
        e.Handled = true;
      }

      base.OnCellPainting(e);
    }

    /// <summary>
    /// Raises RowPrePainted before painting so handlers can change the row's style for this paint
    /// pass.
    /// </summary>
    protected override void OnRowPrePaint(DataGridViewRowPrePaintEventArgs e)
    {
      if (RowPrePainted != null)
      {
        RowPrePainted.Invoke(Rows[e.RowIndex]);
      }

      // Row borders are dropped because the cell painting draws its own dotted separators.
      e.PaintParts &= ~DataGridViewPaintParts.Border;
      base.OnRowPrePaint(e);
    }
  }

  public class TableButtonEditTextBox: ComboBox
  {
    private TableButtonEdit m_parent;
    private DateTime _lastClick = DateTime.MinValue;
    private String _hintMessage = String.Empty;
    private const int CB_SETCUEBANNER = 0x1703;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern int SendMessage(IntPtr hWnd, int msg, int wParam,
        [MarshalAs(UnmanagedType.LPWStr)]string lParam);

    /// <summary>
    /// Setting the hint reads Handle, which creates the window handle if it does not exist yet;
    /// ShowHint resends the text only once a handle exists.
    /// </summary>
    public string HintMessage
    {
      get
      {
        return _hintMessage;
      }
      set
      {
        if (_hintMessage != value)
        {
          _hintMessage = value;
          SendMessage(this.Handle, TableButtonEditTextBox.CB_SETCUEBANNER, 0, this.HintMessage);
        }
      }
    }

    public TableButtonEditTextBox(TableButtonEdit parent)
    {
      m_parent = parent;
      // Owner drawing is needed so disabled entries can be drawn in grey text.
      DrawMode = DrawMode.OwnerDrawFixed;
    }

    protected override void OnDropDown(EventArgs e)
    {
      base.OnDropDown(e);
      // Aligns the list's highlighted entry with the parent's selection each time the list opens.
      this.SelectedIndex = m_parent.SelectedIndex;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
      base.OnDrawItem(e);
      // Disabled entries get a plain window background and no selection highlight or focus
      // rectangle, so they never look selected.
      if (m_parent.IsItemDisabled(e.Index))
      {
        e.Graphics.FillRectangle(SystemBrushes.Window, e.Bounds);
        e.Graphics.DrawString(Items[e.Index].ToString(), Font, SystemBrushes.GrayText, e.Bounds);
      }
      else
      {
        e.DrawBackground();
        System.Drawing.Brush textBrush
            = (e.State & DrawItemState.Selected) > 0
                ? SystemBrushes.HighlightText : SystemBrushes.ControlText;
        e.Graphics.DrawString(Items[e.Index].ToString(), Font, textBrush, e.Bounds);
        e.DrawFocusRectangle();
      }
    }

    /// <summary>
    /// Detects a double click by hand: a second left press within the system double-click time
    /// opens the edit form.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Left)
      {
        TimeSpan timeSpanFromLastClick = DateTime.Now - _lastClick;
        TimeSpan doubleClickTime = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime);
        if (timeSpanFromLastClick.TotalMilliseconds <= doubleClickTime.TotalMilliseconds)
        {
          m_parent.ShowEditForm(null);
          // Resetting to MinValue stops a third quick press from counting as another double click.
          _lastClick = DateTime.MinValue;
          return;
        }
        else
          _lastClick = DateTime.Now;
      }
    }

    protected override void OnLostFocus(EventArgs e)
    {
      base.OnLostFocus(e);
      // Clears the click timer so a press before and a press after losing focus do not count as a
      // double click.
      _lastClick = DateTime.MinValue;
    }

    /// <summary>
    /// Up and Down move the parent's selection instead of the combo box's own list, skipping its
    /// default handling.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      switch (keyData)
      {
        case Keys.Up:
          m_parent.SelectPrevItem();
          return true;
        case Keys.Down:
          m_parent.SelectNextItem();
          return true;
      }

      return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void OnDoubleClick(EventArgs e)
    {
      base.OnDoubleClick(e);
      m_parent.ShowEditForm(null);
    }

    public void ShowHint()
    {
      if (this.IsHandleCreated)
        SendMessage(this.Handle, TableButtonEditTextBox.CB_SETCUEBANNER, 0, this.HintMessage);
    }
  }

  public class TableButtonEditUpDown: UpDownBase
  {
    private TableButtonEdit m_parent;

    public event EventHandler DownPressed;

    public event EventHandler UpPressed;

    public TableButtonEditUpDown(TableButtonEdit parent)
    {
      m_parent = parent;

      this.Width = 18;
      this.Height = 18;
      
      // The text area is not user-editable; the control is used only for its arrow buttons.
      base.UserEdit = false;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      switch (keyData)
      {
        case Keys.Up:
          m_parent.SelectPrevItem();
          return true;
        case Keys.Down:
          m_parent.SelectNextItem();
          return true;
      }

      return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Wheel scrolling up or down acts like pressing the matching arrow; zero delta does nothing.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
      if (e.Delta > 0)
      {
        UpButton();
      }
      else if (e.Delta < 0)
      {
        DownButton();
      }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
      // The rightmost 18 pixels hold the arrow buttons, so double clicks there are ignored.
      if (e.X > 0 && e.X < this.Width - 18)
      {
        base.OnMouseDoubleClick(e);
      }
    }

    protected override void OnDoubleClick(EventArgs e)
    {
      Point pt = this.PointToClient(Cursor.Position);

      // no double-click allowed on the buttons
      if (pt.X > 0 && pt.X < this.Width - 18)
      {
        base.OnDoubleClick(e);
      }
    }

    protected virtual void OnDownPressed()
    {
      if (DownPressed != null)
      {
        DownPressed(this, EventArgs.Empty);
      }
    }

    protected virtual void OnUpPressed()
    {
      if (UpPressed != null)
      {
        UpPressed(this, EventArgs.Empty);
      }
    }

    public override void DownButton()
    {
      OnDownPressed();
    }

    public override void UpButton()
    {
      OnUpPressed();
    }

    /// <summary>
    /// Left empty because this control shows no value text of its own.
    /// </summary>
    protected override void UpdateEditText()
    {

    }
  }

  public class TableButtonEditValue: ITableButtonEditValue
  {
    /// <summary>
    /// -1 means no id; ToString then returns an empty string.
    /// </summary>
    protected readonly int id = -1;

    public TableButtonEditValue(int id = -1)
    {
      this.id = id;
    }

    public override string ToString()
    {
      if ( id != -1 )
      {
        return id.ToString();
      }

      return "";
    }
  }

  public class TableButtonEditValues: ITableButtonEditValue
  {
    protected readonly int[] partyNums;

    public TableButtonEditValues(int[] partyNums)
    {
      this.partyNums = partyNums;
    }

    /// <summary>
    /// Joins the numbers with ", ", e.g. {3, 7, 12} gives "3, 7, 12"; an empty array gives an empty
    /// string.
    /// </summary>
    public string Values
    {
      get
      {
        StringBuilder sb = new StringBuilder();

        foreach (int p in partyNums)
        {
          if ( sb.Length != 0 )
          {
            sb.Append(", ");
          }

          sb.Append(p);
        }

        return sb.ToString();
      }
    }

    /// <summary>
    /// Shows a localized placeholder inside angle brackets rather than the numbers; use Values for
    /// the list.
    /// </summary>
    public override string ToString()
    {
      return "<" + TzLocalization.Localize("ID_SELECT_ONLY_ONE_PARTY") + ">";
    }
  }
}
