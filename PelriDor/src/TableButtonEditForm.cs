/*
 * Shows the parent TableButtonEdit's data table in a grid and lets the user pick a row by browsing
 * or by typing into a find box that autocompletes. OnLoad calls RefreshControl, which builds the
 * toolbar from the parent's drop-down items and then RefreshGrid binds the table, applies the
 * parent's captions, widths, order and sort, and reselects the previous ID. Moving the current
 * cell writes its text into the find box under m_LockEdit, so that write does not start a search.
 * Typing starts a background search that cancels any earlier one and then autocompletes the box on
 * the UI thread. OK writes the selection back to the parent; Cancel, New and Properties end with
 * Retry. DoneForm copies the column widths back and unhooks the handlers.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    public partial class TableButtonEditForm : TzForm
    {
        protected System.Windows.Forms.Panel gridPanel;
        protected TableButtonEditGridView grid;
        /// <summary>
        /// This is the owner whose table, column definitions, selection and callbacks every lookup
        /// in this form goes through.
        /// </summary>
        protected TableButtonEdit m_parent;
        protected Panel3D panelButtons;
        protected TzButton btn_OK;
        protected TzButton btn_Cancel;
        protected TzLabel lblFind;
        protected TzTextBox m_Edit;
        protected TzToolStrip toolStrip;
        protected TzStatusStrip statusStrip;
        protected TzToolStripStatusLabel tsi_RowsCount;

        /// <summary>
        /// The setter writes only when no other write holds the lock. Because it locks around the
        /// write, the TextChanged it raises does not start a search. Selecting all text with
        /// HideSelection off lets the next keystroke replace it.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
        public string EditText
        {
            get
            {
                return m_Edit.Text;
            }
            set
            {
                if (m_LockEdit.Unlocked)
                {
                    m_LockEdit.Lock();
                    m_Edit.Text = value;
                    m_Edit.SelectAll();
                    m_Edit.HideSelection = false;
                    m_LockEdit.Unlock();
                }
            }
        }
        /// <summary>
        /// Each non-empty value adds a new 54-pixel bold, read-only text panel at the top; a null
        /// or empty value adds nothing.
        /// </summary>
        public string Info
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Panel panel = new Panel();
                    panel.Height = 54;
                    panel.Dock = DockStyle.Top;
                    TextBox text = new TextBox();
                    text.TabStop = false;
                    text.ReadOnly = true;
                    text.Font = new Font(
                        text.Font,
                        FontStyle.Bold
                        );
                    text.Margin = new Padding(4);
                    text.TextAlign = HorizontalAlignment.Center;
                    text.BorderStyle = BorderStyle.FixedSingle;
                    text.Multiline = true;
                    text.Dock = DockStyle.Fill;
                    text.Height = panel.Height;
                    text.Text = value;
                    text.Location = grid.Location;
                    panel.Controls.Add(text);
                    Controls.Add(panel);
                    text.SendToBack();
                }
            }
        }

        /// <summary>
        /// This holds the token of the search in flight; each new search or DoneForm cancels and
        /// disposes it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// While this is locked, the EditText setter skips its write and StartSearch returns at
        /// once. This keeps programmatic text changes from starting a search.
        /// </summary>
        private TzEventLocker m_LockEdit = new TzEventLocker(true);
        /// <summary>
        /// ProcessCmdKey resets this to true on every key and clears it for Delete and Backspace,
        /// so erasing text does not autocomplete the erased part back.
        /// </summary>
        private bool m_isAutoComplete = true;

        public TableButtonEditForm(TableButtonEdit parent)
            : base(false, true)
        {
            m_parent = parent;
            InitForm();
        }

        protected override void InitForm()
        {
            base.InitForm();
            SuspendLayout();

            Name = "TableButtonEditBoxForm";
            Text = "Data";
            Size = new Size(800, 640);
            MinimumSize = new Size(640, 400);
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            
            tsi_RowsCount = new TzToolStripStatusLabel();
            tsi_RowsCount.Name = "tsi_RowsCount";
            tsi_RowsCount.Text = "";

            toolStrip = new TzToolStrip();
            toolStrip.Location = new Point(0, 0);
            toolStrip.Size = new Size(800, 22);
            toolStrip.Dock = DockStyle.Top;
            toolStrip.Name = "toolStrip";

            gridPanel = new Panel();
            gridPanel.Dock = DockStyle.Fill;
            gridPanel.Location = new Point(22, 0);
            gridPanel.Padding = new Padding(3);
            gridPanel.Size = new Size(800, 560);

            grid = new TableButtonEditGridView();
            grid.Dock = DockStyle.Fill;
            grid.Location = new Point(3, 3);
            grid.Size = new Size(794, 554);
            grid.CurrentCellChanged += grid_CurrentCellChanged;
            grid.Sorted += grid_Sorted;
            grid.MouseDoubleClick += grid_MouseDoubleClick;

            panelButtons = new Panel3D();
            panelButtons.Name = "PanelButtons";
            panelButtons.Dock = DockStyle.Bottom;
            panelButtons.Location = new Point(0, 418);
            panelButtons.Size = new Size(800, 40);
            
            lblFind = new TzLabel();
            lblFind.Name = "lblFind";
            lblFind.Location = new Point(10, 10);
            lblFind.Size = new Size(60, 20);
            lblFind.Text = "Find";
            m_Edit = new TzTextBox();
            m_Edit.Text = "";
            m_Edit.Location = new Point(70, 10);
            // At the 800-pixel design width this leaves 540 pixels before the OK button at 620 and
            // Cancel at 710. The anchors then stretch the box and keep the buttons at the right.
            m_Edit.Size = new Size(panelButtons.Width - 260, 20);
            m_Edit.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            m_Edit.TextChanged += tb_Find_TextChanged;
            m_Edit.LostFocus += tbFind_LostFocus;
            m_Edit.MouseWheel += tbFind_MouseWheel;

            btn_OK = new TzButton();
            btn_OK.Name = "btnOK";
            btn_OK.Location = new Point(panelButtons.Width - 180, 8);
            btn_OK.Size = new Size(80, 24);
            btn_OK.Text = "OK";
            btn_OK.FlatStyle = FlatStyle.System;
            btn_OK.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btn_OK.Click += btn_OK_Click;

            btn_Cancel = new TzButton();
            btn_Cancel.Name = "btnCancel";
            btn_Cancel.Location = new Point(panelButtons.Width - 90, 8);
            btn_Cancel.Size = new Size(80, 24);
            btn_Cancel.Text = "Cancel";
            btn_Cancel.FlatStyle = FlatStyle.System;
            btn_Cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btn_Cancel.Click += btn_Cancel_Click;

            panelButtons.Controls.Add(lblFind);
            panelButtons.Controls.Add(m_Edit);
            panelButtons.Controls.Add(btn_OK);
            panelButtons.Controls.Add(btn_Cancel);

            statusStrip = new TzStatusStrip();
            statusStrip.Location = new Point(0, 458);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(640, 22);
            statusStrip.TabIndex = 0;
            statusStrip.Items.Add(tsi_RowsCount);
            statusStrip.Dock = DockStyle.Bottom;

            gridPanel.Controls.Add(grid);

            AcceptButton = btn_OK;
            CancelButton = btn_Cancel;
            Controls.Add(gridPanel);
            Controls.Add(toolStrip);
            Controls.Add(panelButtons);
            Controls.Add(statusStrip);

            ResumeLayout(false);
            PerformLayout();

            // Each row is greyed when the parent reports its item as disabled. The row's ID in
            // IDColumnDef is mapped to the parent's item index, the same check SetText and a
            // double-click use.
            grid.RowPrePainted += (
                DataGridViewRow row) =>
                {
                    string id = (row.DataBoundItem as DataRowView).Row[m_parent.IDColumnDef].ToString();
                    int itemIndex = m_parent.FindIndexById(id);
                    row.DefaultCellStyle.ForeColor = m_parent.IsItemDisabled(itemIndex)
                        ? SystemColors.GrayText
                        : Color.Black;
                };
        }
        /// <summary>
        /// This cancels any pending search before the grid it reads is disposed.
        /// </summary>
        protected override void DoneForm()
        {
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            if (grid != null)
            {
                // Current widths go back to the parent's column definitions, and RefreshGrid
                // reapplies them as FillWeight on the next open.
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    TableButtonEdit.Column parentColumn = m_parent.Columns[column.Name];
                    if (parentColumn != null)
                        parentColumn.Width = column.Width;
                }
                grid.CurrentCellChanged -= grid_CurrentCellChanged;
                grid.Sorted -= grid_Sorted;
                grid.MouseDoubleClick -= grid_MouseDoubleClick;
                grid.Dispose();
                grid = null;
            }
            if (btn_OK != null)
            {
                btn_OK.Click -= btn_OK_Click;
                btn_OK.Dispose();
                btn_OK = null;
            }
            if (btn_Cancel != null)
            {
                btn_Cancel.Click -= btn_Cancel_Click;
                btn_Cancel.Dispose();
                btn_Cancel = null;
            }
            if (lblFind != null)
            {
                lblFind.Dispose();
                lblFind = null;
            }
            if (m_Edit != null)
            {
                m_Edit.TextChanged -= tb_Find_TextChanged;
                m_Edit.LostFocus -= tbFind_LostFocus;
                m_Edit.MouseWheel -= tbFind_MouseWheel;
                m_Edit = null;
            }
            if (panelButtons != null)
            {
                panelButtons.Dispose();
                panelButtons = null;
            }
            base.DoneForm();
        }
        protected override void Localization()
        {
            base.Localization();
            btn_OK.TextID = 520000;
            btn_Cancel.TextID = 520001;
            lblFind.TextID = 520004;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshControl();
        }

        /// <summary>
        /// The parent sees the closing first and can cancel it through e before the base handling
        /// runs.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (m_parent != null)
                m_parent.OnFormClosing(this, e);
            base.OnClosing(e);
        }

        /// <summary>
        /// Setting Text re-enters this method once, and by then no '&amp;' is left, so the
        /// recursion stops.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (this.Text.Contains("&"))
                this.Text = this.Text.Replace("&", "");
        }

        /// <summary>
        /// Return and Escape click OK or Cancel unless that button already has focus, and they
        /// return false without calling the base. Up and Down are consumed only when SelectItem
        /// reports a current row. F5 reloads the data.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            m_isAutoComplete = true;
            switch (keyData)
            {
                case Keys.Return: 
                    if (!(btn_OK.Focused))
                        btn_OK.PerformClick();
                    return false;
                case Keys.Escape: 
                    if (!(btn_Cancel.Focused))
                        btn_Cancel.PerformClick();
                    return false;
                case Keys.Delete:
                case Keys.Back:
                    {
                        m_isAutoComplete = false;
                        break;
                    }
                case Keys.Up:
                    if (SelectItem(false))
                        return true;
                    break;
                case Keys.Down:
                    if (SelectItem(true))
                        return true;
                    break;
                case Keys.F5:
                    OnRefreshData();
                    return true;
                default:
                    break;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// This is true between Activated and Deactivate, and tbFind_LostFocus uses it to decide
        /// whether to pull focus back.
        /// </summary>
        protected bool activeForm;
        
        /// <summary>
        /// Focus returns to the find box with its text selected each time the form is activated.
        /// </summary>
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            activeForm = true;
            if (m_Edit != null)
            {
                m_Edit.Focus();
                m_Edit.SelectAll();
            }
        }
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            activeForm = false;
        }

        /// <summary>
        /// This only stores the action on the parent and ends the dialog with Retry; the form
        /// itself never runs it.
        /// </summary>
        protected virtual void OnNewClick()
        {
            m_parent.RetryAction = () =>
                {
                    m_parent.NewData(true);
                };
            DialogResult = DialogResult.Retry;
        }
        protected virtual void OnPropertiesClick()
        {
            if (grid.SelectedRows.Count > 0)
            {
                DataRowView rowView = (DataRowView)grid.SelectedRows[0].DataBoundItem;
                // The cast needs the ID column to hold boxed int values, or it throws
                // InvalidCastException.
                int id = (int)rowView.Row[m_parent.IDColumnDef];
                m_parent.RetryAction = () =>
                {
                    m_parent.GetProperties(id, true);
                };
                DialogResult = DialogResult.Retry;
            }
        }
        /// <summary>
        /// The grid is rebuilt only when the parent reports that the reload succeeded.
        /// </summary>
        protected virtual void OnRefreshData()
        {
            if (m_parent.RefreshDataTable())
                RefreshGrid();
        }
        /// <summary>
        /// Closing goes through the button clicks, so the same selection and DialogResult logic
        /// runs.
        /// </summary>
        public virtual void ToCloseForm(bool cancel = false)
        {
            if (cancel)
                btn_Cancel.PerformClick();
            else
                btn_OK.PerformClick();
        }
        #region public methods

        /// <summary>
        /// Columns the parent does not define are hidden. For the others, a nonzero saved width
        /// becomes the column's FillWeight and a zero width keeps the default weight.
        /// </summary>
        public void RefreshGrid()
        {
            tsi_RowsCount.Text = "";
            grid.DataSource = m_parent.DataTable;
            if (grid.ColumnCount > 0)
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    TableButtonEdit.Column parentCol = m_parent.Columns[col.Name];
                    if (parentCol != null)
                    {
                        col.Visible = true;

                        col.HeaderText = parentCol.Caption;
                        if (parentCol.Width != 0)
                            col.FillWeight = parentCol.Width;

                        m_parent.OnGridColumnProcessing(col);
                    }
                    else
                        col.Visible = false;
                }
                // Every parent column must exist in the grid, because its DisplayIndex is set by
                // name without a check.
                foreach (TableButtonEdit.Column parentCol in m_parent.Columns)
                    grid.Columns[parentCol.Name].DisplayIndex = parentCol.Index;

                // The previous ID is read before sorting, so the same record can be reselected
                // after the rows reorder.
                int oldID = m_parent.SelectedDataID;
                DataGridViewColumn sortColumn = grid.Columns[m_parent.SortedColumn];
                if (sortColumn != null)
                {
                    // Sorting also raises Sorted, and grid_Sorted records the same column name and
                    // reselects the same ID.
                    grid.Sort(sortColumn, ListSortDirection.Ascending);
                }

                SelectRow(oldID);
            }
            tsi_RowsCount.Text = TzLocalization.CreateText(520088, "{0} Rows", grid.RowCount);
            m_parent.OnRefreshGrid(grid);
        }
        public void NewClick()
        {
            OnNewClick();
        }
        public void PropertiesClick()
        {
            OnPropertiesClick();
        }
        public void RefreshClick()
        {
            OnRefreshData();
        }
        /// <summary>
        /// An id of -1 clears the first selected cell. An ID missing from the grid leaves the
        /// selection as it was. Setting CurrentCell raises CurrentCellChanged, which refreshes the
        /// find box and the OK state.
        /// </summary>
        public void SelectRow(int id)
        {
            if (id == -1)
            {
                if (grid.SelectedCells.Count > 0)
                    grid.SelectedCells[0].Selected = false;
            }
            else
            {
                int rowIndex = FindRowIndex(id, m_parent.IDColumnDef);
                if (rowIndex != -1)
                    grid.CurrentCell = grid.Rows[rowIndex].Cells[m_parent.SortedColumn];
            }
        }

        /// <summary>
        /// Only TzMenuItem entries become toolbar buttons, each followed by a separator. The Tag
        /// holds the menu item so btn_Click can forward the click.
        /// </summary>
        public void RefreshControl()
        {
            toolStrip.Items.Clear();
            foreach (ToolStripItem item in m_parent.DropDownItems)
            {
                TzMenuItem tzItem = item as TzMenuItem;
                if (tzItem != null)
                {

                    TzToolStripButton tsi = new TzToolStripButton();
                    tsi.Text = item.Text;

                    tsi.TextID = tzItem.TextID;
                    tsi.ToolTipText = tzItem.ToolTipText;
                    tsi.Tag = tzItem;
                    tsi.CheckOnClick = tzItem.CheckOnClick;
                    tsi.CheckState = tzItem.CheckState;
                    tsi.Click += btn_Click;

                    toolStrip.Items.Add(tsi);
                    toolStrip.Items.Add(new ToolStripSeparator());
                }
            }

            RefreshGrid();
        }
        #endregion

        #region private methods
        /// <summary>
        /// This is a linear scan using object Equals, so the boxed types must match: an int 5 does
        /// not equal a long 5 or the string "5". It returns -1 when no row matches.
        /// </summary>
        private int FindRowIndex(object id, string idColumn = null)
        {
            if (idColumn == null)
                idColumn = m_parent.IDColumn;
            for (int i = 0; i < grid.RowCount; i++)
            {
                DataRowView rowView = (DataRowView)grid.Rows[i].DataBoundItem;
                if (rowView.Row[idColumn].Equals(id))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// With no current row the box is cleared and OK is disabled. Otherwise the box shows the
        /// sorted column's value, and OK is enabled only for items the parent does not mark
        /// disabled.
        /// </summary>
        private void SetText()
        {
            DataGridViewRow row = grid.CurrentRow;
            if (row == null)
            {
                EditText = "";
                btn_OK.Enabled = false;
            }
            else
            {
                EditText = row.Cells[m_parent.SortedColumn].Value.ToString();
                string id = (grid.CurrentRow.DataBoundItem as DataRowView).Row[m_parent.IDColumnDef].ToString();
                int itemIndex = m_parent.FindIndexById(id);
                btn_OK.Enabled = !m_parent.IsItemDisabled(itemIndex);
            }
        }
        /// <summary>
        /// This returns true whenever a current row exists, even at the first or last row where
        /// nothing moves. In that case Up on row 0 is still consumed. It returns false only when
        /// there is no current row, so the key falls through.
        /// </summary>
        private bool SelectItem(bool forward)
        {
            if (grid.CurrentRow != null)
            {
                int index = grid.CurrentRow.Index;
                int delta = forward ? 1 : -1;
                if ((forward && index < grid.Rows.Count - 1)
                    || (!forward && index > 0))
                {
                    grid.CurrentCell = grid.Rows[index + delta].Cells[m_parent.SortedColumn];
                    SetText();
                }
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// This is async void and is started by each TextChanged. It runs a lookup on a pool
        /// thread, then applies the result back on the UI thread.
        /// </summary>
        private async void StartSearch(string text)
        {
            if (m_LockEdit.Locked || grid.IsDisposed)
                return;
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
            // An empty grid, empty text or disabled autocomplete ends the search after the old one
            // is canceled, so no stale result is applied.
            if (grid.Rows.Count == 0
                || string.IsNullOrEmpty(text)
                || !m_isAutoComplete)
                return;
            _cts = new CancellationTokenSource();
            CancellationToken cancelToken = _cts.Token;
            SearchData searchData = new SearchData(text);
            TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();
            // The lookup runs on a pool thread and reads grid columns and rows from there;
            // cancellation is only polled between columns, not within a row search. The task
            // takes no token, so a newer keystroke that cancels it before it starts does not make
            // the await throw.
            await Task.Factory.StartNew(() => 
            {
                try
                {
                    DisplayColumns foundColumns = new DisplayColumns();
                    foreach (DataGridViewColumn column in grid.Columns)
                        if (column.Visible && m_parent.Columns[column.Name].IsSearchColumn)
                        {
                            foundColumns.Add(column);
                            if (cancelToken.IsCancellationRequested)
                                return;
                        }
                    foundColumns.Sort();
                    foreach (DataGridViewColumn column in foundColumns)
                    {
                        if (cancelToken.IsCancellationRequested)
                            return;
                        // The first column with any matching row wins, and only that column's
                        // first row is mapped to a grid index.
                        DataRow[] foundRows = m_parent.FindRows(column.Name, searchData.text);
                        if (foundRows.Length > 0)
                        {
                            object id = m_parent.GetID(foundRows[0]);
                            searchData.columnName = column.Name;
                            searchData.index = FindRowIndex(id);
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    TzTypesSettings.LogException("TableButtonEditForm", ex);
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
            // This stops when a newer keystroke has canceled this search meanwhile, or when no
            // grid row was located.
            if (cancelToken.IsCancellationRequested
                || searchData.index == -1)
                return;
            // Moving the cell makes SetText write the sorted column's value under the lock; the
            // step below then replaces it with the matched column's text.
            grid.CurrentCell = grid.Rows[searchData.index].Cells[m_parent.SortedColumn];
            string foundText = grid.Rows[searchData.index].Cells[searchData.columnName].Value.ToString();
            // Runs on the UI scheduler captured at the start. Only the autocompleted tail is
            // selected: typing "ab" that finds "abcde" selects from 2 for 3 characters, so the
            // next key replaces it. A keystroke handled before it runs cancels the token, and the
            // text is then left as typed.
            await Task.Factory.StartNew(() => 
            {
                if (cancelToken.IsCancellationRequested)
                    return;
                m_LockEdit.Lock();
                m_Edit.Text = foundText;
                m_Edit.Select(searchData.text.Length, foundText.Length - searchData.text.Length);
                m_LockEdit.Unlock();
            }, CancellationToken.None, TaskCreationOptions.None, scheduler);
        }
        #endregion

        #region event handlers
        private void grid_CurrentCellChanged(object sender, EventArgs e)
        {
            SetText();
        }
        /// <summary>
        /// A double-click on a disabled item does nothing. Otherwise the row goes to the parent
        /// directly and the dialog ends with OK.
        /// </summary>
        private void grid_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (grid.CurrentRow != null)
            {
                DataRow row = (grid.CurrentRow.DataBoundItem as DataRowView).Row;
                string id = row[m_parent.IDColumnDef].ToString();
                int itemIndex = m_parent.FindIndexById(id);
                if (!m_parent.IsItemDisabled(itemIndex))
                {
                    m_parent.SelectedRow = row;
                    DialogResult = DialogResult.OK;
                    m_parent.OnSelectedItem();
                }
            }
        }
        /// <summary>
        /// With no current row the parent's selection is cleared. The parent is notified only when
        /// the resulting item differs from previousSelectedRow.
        /// </summary>
        private void btn_OK_Click(object sender, EventArgs args)
        {
            DialogResult = DialogResult.OK;
            if (grid.CurrentRow != null)
            {
                string id = (grid.CurrentRow.DataBoundItem as DataRowView).Row[m_parent.IDColumnDef].ToString();
                m_parent.SelectedIndex = m_parent.FindIndexById(id);
            }
            else
                m_parent.SelectedRow = null;
            if (m_parent.SelectedItem != m_parent.previousSelectedRow)
                m_parent.OnSelectedItem();
            Close();
        }
        /// <summary>
        /// Cancel ends with Retry, not Cancel, the same result New and Properties use.
        /// </summary>
        private void btn_Cancel_Click(object sender, EventArgs args)
        {
            DialogResult = DialogResult.Retry;
            Close();
        }

        private void tb_Find_TextChanged(object sender, EventArgs args)
        {
            StartSearch(m_Edit.Text);
        }
        /// <summary>
        /// Focus is pulled back to the find box only while the form is visible and active, so other
        /// windows can still take it.
        /// </summary>
        private void tbFind_LostFocus(object sender, EventArgs e)
        {
            if (Visible && activeForm)
                m_Edit.Focus();
        }
        /// <summary>
        /// A negative Delta, from turning the wheel toward the user, moves to the next row.
        /// </summary>
        private void tbFind_MouseWheel(object sender, MouseEventArgs e)
        {
            SelectItem(e.Delta < 0);
        }

        /// <summary>
        /// The new sort column is stored on the parent so the next RefreshGrid sorts the same way,
        /// and the previously selected ID is reselected.
        /// </summary>
        private void grid_Sorted(object sender, EventArgs e)
        {
            int oldID = m_parent.SelectedDataID;
            m_parent.SortedColumn = grid.SortedColumn.Name;
            SelectRow(oldID);
        }
        private void tbtn_New_Click(object sender, EventArgs e)
        {
            OnNewClick();
        }
        private void tbtn_Properties_Click(object sender, EventArgs e)
        {
            OnPropertiesClick();
        }
        /// <summary>
        /// The toolbar click is forwarded to the original menu item kept in Tag by RefreshControl.
        /// </summary>
        private void btn_Click(object sender, EventArgs e)
        {
            TzToolStripButton tsi = sender as TzToolStripButton;
            if (tsi != null && tsi.Tag != null)
            {
                TzMenuItem item = tsi.Tag as TzMenuItem;
                item.PerformClick();
            }
        }
        #endregion
    }
}
