/*
 * Implements a row picker over a DataTable. TableButtonEdit keeps the selected index itself and
 * mirrors it into an owner-drawn combo box. The up-down control, the arrow keys and the mouse
 * wheel step through rows via SelectPrevItem/SelectNextItem, skipping rows flagged in
 * DisabledColumn. Double-clicking the combo or clicking the button opens TableButtonEditForm
 * through ShowEditForm, and requests for new data, properties or a reload go out as events.
 * Changes made through SelectedIndex and DataTable run under lockSelection, so only a user's
 * choice in the combo raises SelectedItemChanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using IxtaVik;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PelriDor
{
  /// <summary>
  /// A read-only, single-selection grid that draws dotted cell lines instead of borders and keeps
  /// the selected row when a column header sorts it.
  /// </summary>
  public class TableButtonEditGridView: DataGridView
  {
    /// <summary>
    /// Raised before each row is painted, with that row, so a handler can set its style first.
    /// </summary>
    public event Action<DataGridViewRow> RowPrePainted;

    private TzEventLocker locker = new TzEventLocker(true);

    public TableButtonEditGridView()
    {
      // Fixed 17-pixel rows that cannot be edited, resized, added or deleted make the grid a pure
      // selection list.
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
    /// Remembers the first cell's value of the selected row before the base class sorts, then finds
    /// that row again afterwards, because sorting moves rows.
    /// </summary>
    protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
    {
      object objId = null;
      if (SelectedRows.Count > 0 && Columns.Count > 0)
      {
        // The first column's value serves as the row's identity; with duplicate values the first
        // matching row after sorting wins, because of the break below.
        objId = SelectedRows[0].Cells[0].Value;
      }

      base.OnColumnHeaderMouseClick(e);

      // A click that sorted nothing, e.g. on a column that cannot be sorted, leaves no sorted
      // column and the selection where it was.
      if (objId != null && SortedColumn != null)
      {
        foreach (DataGridViewRow row in Rows)
        {
          // Compared from the remembered value, so a row with an empty first cell does not match.
          if (objId.Equals(row.Cells[0].Value))
          {
            // Selects the matching row's cell in the sorted column.
            row.Cells[SortedColumn.Index].Selected = true;
            break;
          }
        }
      }
    }

    protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
    {
      // Only data cells are custom painted; headers (index -1) keep the default drawing.
      if (e.ColumnIndex > -1 && e.RowIndex > -1)
      {
        DataGridViewPaintParts parts =
          DataGridViewPaintParts.Background |
          DataGridViewPaintParts.ContentBackground |
          DataGridViewPaintParts.ContentForeground |
          DataGridViewPaintParts.ErrorIcon |
          DataGridViewPaintParts.Focus |
          DataGridViewPaintParts.SelectionBackground;

        // Everything except the border is painted; the dotted lines below replace it, since
        // CellBorderStyle is None.
        e.Paint(e.CellBounds, parts);

        Pen p = new Pen(this.GridColor);
        p.DashStyle = DashStyle.Dot;

        // Bottom - 1 and Right - 1 keep the lines inside the cell, because the bounds' right and
        // bottom edges are exclusive.
        e.Graphics.DrawLine(p, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right, e.CellBounds.Bottom - 1);
        e.Graphics.DrawLine(p, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom);
        p.Dispose();

        // Handled stops the default painting from drawing over the custom lines.
        e.Handled = true;
      }

      base.OnCellPainting(e);
    }

    protected override void OnRowPrePaint(DataGridViewRowPrePaintEventArgs e)
    {
      if (RowPrePainted != null)
      {
        RowPrePainted.Invoke(Rows[e.RowIndex]);
      }

      // Row borders are stripped as well, so only the dotted cell lines separate rows.
      e.PaintParts &= ~DataGridViewPaintParts.Border;
      base.OnRowPrePaint(e);
    }
  }

  /// <summary>
  /// The parent's drop-down list: owner-drawn so disabled entries appear grey, with arrows,
  /// double-clicks and an optional hint forwarded to the parent TableButtonEdit.
  /// </summary>
  public class TableButtonEditTextBox: ComboBox
  {
    private TableButtonEdit m_parent;
    private DateTime _lastClick = DateTime.MinValue;
    private String _hintMessage = String.Empty;
    /// <summary>
    /// Win32 combo box message that sets the cue banner, the grey hint shown while nothing is
    /// selected.
    /// </summary>
    private const int CB_SETCUEBANNER = 0x1703;

    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern int SendMessage(IntPtr hWnd, int msg, int wParam,
        [MarshalAs(UnmanagedType.LPWStr)]string lParam);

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
          // Reading Handle creates the window handle if it does not exist yet, so the hint is sent
          // even before the control is shown.
          SendMessage(this.Handle, TableButtonEditTextBox.CB_SETCUEBANNER, 0, this.HintMessage);
        }
      }
    }

    public TableButtonEditTextBox(TableButtonEdit parent)
    {
      m_parent = parent;
      DrawMode = DrawMode.OwnerDrawFixed;
    }

    protected override void OnDropDown(EventArgs e)
    {
      base.OnDropDown(e);
      // Makes the opened list highlight the parent's stored selection rather than whatever the
      // combo last held.
      this.SelectedIndex = m_parent.SelectedIndex;
    }

    protected override void OnDrawItem(DrawItemEventArgs e)
    {
      base.OnDrawItem(e);
      if (e.Index < 0)
        return;
      // Disabled entries get a plain window background with grey text and no selection highlight
      // or focus rectangle, even when hovered.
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

    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      if (e.Button == MouseButtons.Left)
      {
        // Double-clicks are detected by hand: a second left press within the system double-click
        // time opens the dialog. Example: with a 500 ms setting, presses 300 ms apart open it,
        // presses 600 ms apart do not.
        TimeSpan timeSpanFromLastClick = DateTime.Now - _lastClick;
        TimeSpan doubleClickTime = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime);
        if (timeSpanFromLastClick.TotalMilliseconds <= doubleClickTime.TotalMilliseconds)
        {
          m_parent.ShowEditForm(null);
          // Resetting to MinValue stops a third quick press from pairing with the second.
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
      // Clicks before and after a focus change never count as a double-click.
      _lastClick = DateTime.MinValue;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
      switch (keyData)
      {
        // Arrow keys go to the parent so disabled entries are skipped; returning true keeps the
        // combo from moving its own selection.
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

    /// <summary>
    /// Only sends the hint when a handle already exists, unlike the HintMessage setter.
    /// </summary>
    public void ShowHint()
    {
      if (this.IsHandleCreated)
        SendMessage(this.Handle, TableButtonEditTextBox.CB_SETCUEBANNER, 0, this.HintMessage);
    }
  }

  /// <summary>
  /// The bare arrow buttons beside the combo: no editable text, and each press or wheel turn is
  /// turned into an UpPressed or DownPressed event instead of changing a value.
  /// </summary>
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
      
      // Typing into the up-down's text area is turned off.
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

    protected override void OnMouseWheel(MouseEventArgs e)
    {
      // Wheel up acts as the up button and wheel down as the down button; a zero delta does
      // nothing, and the base wheel handling is not run.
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
      // Double-clicks pass on only left of the rightmost 18 pixels where the buttons are. With the
      // default Width of 18 the test is X > 0 && X < 0, so none pass.
      if (e.X > 0 && e.X < this.Width - 18)
      {
        base.OnMouseDoubleClick(e);
      }
    }

    protected override void OnDoubleClick(EventArgs e)
    {
      // EventArgs carries no position, so the cursor is converted to client coordinates for the
      // same test as OnMouseDoubleClick.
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

    /// <summary>
    /// Replaces the base value stepping: a press only raises DownPressed.
    /// </summary>
    public override void DownButton()
    {
      OnDownPressed();
    }

    public override void UpButton()
    {
      OnUpPressed();
    }

    /// <summary>
    /// Required by UpDownBase; the control never writes any text.
    /// </summary>
    protected override void UpdateEditText()
    {

    }
  }

  /// <summary>
  /// An ID value where -1 means none; it then renders as an empty string.
  /// </summary>
  public class TableButtonEditValue: ITableButtonEditValue
  {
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
    /// Joins the numbers with ", ", e.g. {3, 7, 12} gives "3, 7, 12". ToString does not use them
    /// and shows the localized message instead.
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

    public override string ToString()
    {
      return "<" + TzLocalization.Localize("ID_SELECT_ONLY_ONE_PARTY") + ">";
    }
  }

  /// <summary>
  /// Picks a row of a DataTable: a combo box with one entry per row (disabled rows greyed and
  /// skipped), an up-down to step through them, and a button that opens TableButtonEditForm;
  /// the button's drop-down menu holds the actions that the dialog also shows on its toolbar.
  /// Columns lists the table columns the dialog shows; the first one is the combo's text.
  /// </summary>
  public class TableButtonEdit : UserControl
  {
    /// <summary>
    /// Name and Index have internal setters, so they are set only by ColumnCollection.Add.
    /// </summary>
    public class Column
    {
      public string Name { get; internal set; }
      public int Index { get; internal set; }
      public string Caption { get; set; }
      public int Width { get; set; }
      public bool IsSearchColumn { get; set; }
    }

    public class ColumnCollection : IEnumerable<Column>
    {
      private readonly List<Column> list = new List<Column>();

      /// <summary>Null when there is no column of that name.</summary>
      public Column this[string name]
      {
        get { return list.Find(c => c.Name == name); }
      }

      public Column Add(string name, string caption, int width = 0, bool isSearchColumn = true)
      {
        // Index is the count before adding, so columns are numbered in the order added: the third
        // Add gets Index 2. With duplicate names the indexer returns the first.
        Column column = new Column { Name = name, Caption = caption, Width = width, IsSearchColumn = isSearchColumn, Index = list.Count };
        list.Add(column);
        return column;
      }

      public IEnumerator<Column> GetEnumerator()
      {
        return list.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return list.GetEnumerator();
      }
    }

    /// <summary>
    /// One combo entry per table row; ToString returns Text, which is what the combo displays.
    /// </summary>
    private class Item
    {
      public DataRow Row;
      public string Text;

      public override string ToString()
      {
        return Text;
      }
    }

    private readonly TableButtonEditTextBox combo;
    private readonly TableButtonEditUpDown upDown;
    private readonly TableButtonEditButton button;
    private readonly TzEventLocker lockSelection = new TzEventLocker(true);
    private DataTable dataTable;
    private string sortedColumn;
    /// <summary>
    /// The authoritative selection (-1 for none); the combo only mirrors it.
    /// </summary>
    private int selectedIndex = -1;
    /// <summary>
    /// Set to the new row when a selection is made or the table is replaced.
    /// </summary>
    internal DataRow previousSelectedRow;

    public event EventHandler SelectedItemChanged;
    /// <summary>New record asked for; the argument is true when it came from the dialog.</summary>
    public event Action<bool> NewDataRequested;
    /// <summary>The properties of the record with this ID asked for; true when from the dialog.</summary>
    public event Action<int, bool> PropertiesRequested;
    /// <summary>F5 in the dialog: the handler loads the table again and sets DataTable.</summary>
    public event EventHandler DataRefreshing;

    public ColumnCollection Columns { get; private set; }
    public string IDColumnDef { get; set; }
    /// <summary>A bool column; rows where it is true are shown greyed and cannot be chosen.</summary>
    public string DisabledColumn { get; set; }
    /// <summary>Run after the dialog closed with Retry (New, Properties).</summary>
    public Action RetryAction { get; set; }
    /// <summary>The open dialog, or null.</summary>
    public TableButtonEditForm EditForm { get; private set; }

    public TableButtonEdit()
    {
      Columns = new ColumnCollection();
      IDColumnDef = "ID";

      combo = new TableButtonEditTextBox(this);
      combo.DropDownStyle = ComboBoxStyle.DropDownList;
      combo.Dock = DockStyle.Fill;
      combo.SelectedIndexChanged += combo_SelectedIndexChanged;

      upDown = new TableButtonEditUpDown(this);
      upDown.Dock = DockStyle.Right;
      // The up button moves to the entry above, that is, the previous index.
      upDown.UpPressed += (s, e) => SelectPrevItem();
      upDown.DownPressed += (s, e) => SelectNextItem();

      button = new TableButtonEditButton();
      button.Text = "...";
      button.Dock = DockStyle.Right;
      // An explicit click test is needed; see the Click handler below.
      button.Width = 36;
      // Mono also clicks the button when the press opened its menu; only a plain click opens the dialog.
      button.Click += (s, e) => { if (!button.ContextMenuStrip.Visible) ShowEditForm(null); };

      // Docking lays out the last-added control first, so the button takes the right edge, the
      // up-down sits left of it and the combo fills the rest.
      Controls.Add(combo);
      Controls.Add(upDown);
      Controls.Add(button);
      // The control's height follows the combo's preferred height.
      Size = new Size(200, combo.PreferredHeight);
    }

    public string IDColumn
    {
      get { return IDColumnDef; }
    }

    /// <summary>The column the dialog sorts by and types into; the first column by default.</summary>
    public string SortedColumn
    {
      // Null when no column is set and the collection is empty.
      get { return sortedColumn ?? Columns.Select(c => c.Name).FirstOrDefault(); }
      set { sortedColumn = value; }
    }

    public ToolStripItemCollection DropDownItems
    {
      get { return button.Items; }
    }

    public DataTable DataTable
    {
      get { return dataTable; }
      set
      {
        // Read before the items are replaced, because SelectedRow looks the row up through the
        // current combo items.
        string id = SelectedRow == null ? null : SelectedRow[IDColumnDef].ToString();
        dataTable = value;
        // The combo text comes from the first column, or from the ID column when no columns are
        // defined.
        string textColumn = Columns.Select(c => c.Name).FirstOrDefault() ?? IDColumnDef;
        // Clearing and refilling the combo would fire its SelectedIndexChanged; the lock makes the
        // handler ignore it.
        lockSelection.Lock();
        combo.BeginUpdate();
        combo.Items.Clear();
        if (value != null)
          foreach (DataRow row in value.Rows)
            combo.Items.Add(new Item { Row = row, Text = row[textColumn].ToString() });
        combo.EndUpdate();
        lockSelection.Unlock();
        // The old selection is found again by ID compared as text, so it survives a reload that
        // creates new DataRow objects; if the ID is gone the selection becomes -1. No
        // SelectedItemChanged is raised here.
        SelectedIndex = id == null ? -1 : FindIndexById(id);
        previousSelectedRow = SelectedRow;
      }
    }

    public int SelectedIndex
    {
      get { return selectedIndex; }
      set
      {
        // Out-of-range values become -1: with 3 items, 3 or -5 both clear the selection. Disabled
        // entries are not checked here, and no event is raised.
        selectedIndex = value >= 0 && value < combo.Items.Count ? value : -1;
        lockSelection.Lock();
        combo.SelectedIndex = selectedIndex;
        lockSelection.Unlock();
      }
    }

    public DataRow SelectedRow
    {
      get { return selectedIndex < 0 ? null : ((Item)combo.Items[selectedIndex]).Row; }
      set
      {
        int index = -1;
        // Rows are compared by reference; null or a row from another table gives -1.
        for (int i = 0; i < combo.Items.Count && value != null; i++)
          if (((Item)combo.Items[i]).Row == value)
            index = i;
        SelectedIndex = index;
      }
    }

    public DataRow SelectedItem
    {
      get { return SelectedRow; }
    }

    /// <summary>The selected row's ID, or -1.</summary>
    public int SelectedDataID
    {
      get { return SelectedRow == null ? -1 : Convert.ToInt32(SelectedRow[IDColumnDef]); }
    }

    public bool IsItemDisabled(int index)
    {
      // An entry counts as disabled only when DisabledColumn is set and its value is the boolean
      // true; DBNull or any other value leaves it enabled.
      return index >= 0 && index < combo.Items.Count && DisabledColumn != null
        && true.Equals(((Item)combo.Items[index]).Row[DisabledColumn]);
    }

    public int FindIndexById(string id)
    {
      for (int i = 0; i < combo.Items.Count; i++)
        if (((Item)combo.Items[i]).Row[IDColumnDef].ToString() == id)
          return i;
      return -1;
    }

    /// <summary>The rows whose value in the column starts with the text (ignoring case), in that column's order.</summary>
    public DataRow[] FindRows(string columnName, string text)
    {
      // Searches the table itself, not the combo entries. An empty text matches every row, because
      // every string starts with "".
      return dataTable.Rows.Cast<DataRow>()
        .Where(r => r[columnName].ToString().StartsWith(text, StringComparison.CurrentCultureIgnoreCase))
        .OrderBy(r => r[columnName].ToString(), StringComparer.CurrentCultureIgnoreCase)
        .ToArray();
    }

    public object GetID(DataRow row)
    {
      return row[IDColumn];
    }

    public bool SelectPrevItem()
    {
      return Step(-1);
    }

    public bool SelectNextItem()
    {
      return Step(1);
    }

    /// <summary>Moves to the nearest enabled entry in that direction; false when there is none.</summary>
    private bool Step(int delta)
    {
      // Example: 5 entries, selected 1, entries 2 and 3 disabled, delta +1: 2 and 3 are skipped
      // and 4 is selected. From -1 with delta -1 the first index is -2, so it returns false.
      int index = selectedIndex + delta;
      while (index >= 0 && index < combo.Items.Count && IsItemDisabled(index))
        index += delta;
      if (index < 0 || index >= combo.Items.Count)
        return false;
      SelectedIndex = index;
      // Only a real move raises SelectedItemChanged; a failed step leaves everything untouched.
      OnSelectedItem();
      return true;
    }

    /// <summary>Opens the dialog; info, when given, is shown above the list.</summary>
    public void ShowEditForm(string info)
    {
      // Cleared first, so only an action set while this dialog is open runs after it closes.
      RetryAction = null;
      DialogResult result;
      using (TableButtonEditForm form = new TableButtonEditForm(this))
      {
        // EditForm is non-null only while the modal dialog runs; ShowDialog blocks until it
        // closes.
        EditForm = form;
        form.Info = info;
        result = form.ShowDialog(FindForm());
        EditForm = null;
      }
      // The retry runs after the dialog has been disposed and EditForm cleared, so it can open the
      // dialog again.
      if (result == DialogResult.Retry && RetryAction != null)
        RetryAction();
    }

    public void NewData(bool fromEditForm)
    {
      if (NewDataRequested != null)
        NewDataRequested(fromEditForm);
    }

    public void GetProperties(int id, bool fromEditForm)
    {
      if (PropertiesRequested != null)
        PropertiesRequested(id, fromEditForm);
    }

    /// <summary>True when a DataRefreshing handler has loaded the table again.</summary>
    public bool RefreshDataTable()
    {
      // Without a handler the table cannot be reloaded, and the caller is told so by false.
      if (DataRefreshing == null)
        return false;
      DataRefreshing(this, EventArgs.Empty);
      return true;
    }

    /// <summary>
    /// Empty hooks that derived classes may override.
    /// </summary>
    protected internal virtual void OnGridColumnProcessing(DataGridViewColumn column)
    {
    }

    protected internal virtual void OnRefreshGrid(DataGridView grid)
    {
    }

    protected internal virtual void OnSelectedItem()
    {
      // Set before the event, so handlers already see the new row there.
      previousSelectedRow = SelectedRow;
      if (SelectedItemChanged != null)
        SelectedItemChanged(this, EventArgs.Empty);
    }

    protected internal virtual void OnFormClosing(TableButtonEditForm form, CancelEventArgs e)
    {
    }

    private void combo_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Ignores changes made under the lock and changes that only echo the stored index, e.g. from
      // OnDropDown.
      if (lockSelection.Locked || combo.SelectedIndex == selectedIndex)
        return;
      // A disabled entry cannot be chosen: the combo goes back to the selected one.
      if (IsItemDisabled(combo.SelectedIndex))
      {
        // Rewriting the stored index puts the combo back under the lock without raising an event.
        SelectedIndex = selectedIndex;
        return;
      }
      SelectedIndex = combo.SelectedIndex;
      OnSelectedItem();
    }
  }
}
