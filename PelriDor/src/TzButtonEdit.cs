/*
 * A composite input control pairs a text box with a button. Typing in the box searches sorted
 * per-column indexes over the rows of an internal grid and auto-completes the text. The button, a
 * double-click or F5 opens a selection dialog. The grid's selected row is the control's value; a
 * selection change reaches OnSelectedItemChanged, which writes the default column's text back into
 * the box and raises SelectedItemChanged and ValueChanged. m_LockEdit keeps the text-writing and
 * searching paths from triggering each other, and m_LockSelectedIndex mutes selection events while
 * the dialog is open. Search indexes live in each search column's Tag, and typing finds nothing
 * until CreateSearchIndexes has built them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Drawing;
using System.Drawing.Design;
using System.Linq;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    public class TzButtonEdit : UserControl, IControlsInfo
    {
        /// <summary>
        /// When true, SelectItem and ShowEditForm sort the rows ascending by the default column
        /// before moving or showing the selection.
        /// </summary>
        protected bool _isAutoSort = true;
        /// <summary>
        /// Chooses the dialog path in ShowEditForm: true uses the base form and then only re-raises
        /// the selection, false uses the overridable CreateForm and matches the dialog's returned
        /// TzDataRow against the rows by ID.
        /// </summary>
        protected bool isUsualForm = true;
        protected string captionText = string.Empty;
        protected int captionTextID = -1;

        protected TzGrid m_grid;
        protected TzButton m_Button;
        protected TzButtonEditTextBox m_Edit;
        protected ToolTip tooltip;
        /// <summary>
        /// Names of the columns searched while typing, in priority order: ProcessFoundText stops at
        /// the first column whose index has a prefix match.
        /// </summary>
        protected List<string> searchNameColumns;
        protected FlatStyle m_FlatStyle;
        protected bool m_Selectable = true;
        protected bool m_IsReadOnly;
        /// <summary>
        /// Pixel width and percentage of the control width are kept in step: each setter recomputes
        /// the other, and a resize recomputes the pixels from the percentage unless FixedButton is
        /// set.
        /// </summary>
        protected int m_ButtonWidth;
        protected int m_ButtonWidthPercent;
        protected bool m_FixedButton;
        /// <summary>
        /// -1 means no default column; DefaultColumn maps the number through Columns.RealIndex,
        /// while TextValue and ProcessFoundText use it as it stands.
        /// </summary>
        protected int m_DefaultColumnIndex = -1;
        protected bool m_AutoComplete = true; //автоматическое дополнение
        protected TzEventLocker m_LockUpdate = new TzEventLocker(true);
        /// <summary>
        /// Held while code writes the text so the TextChanged search does not run, and held during
        /// a search so the selection change it causes cannot overwrite the completed text.
        /// </summary>
        protected TzEventLocker m_LockEdit = new TzEventLocker(true);
        /// <summary>
        /// Held while the dialog is open, so selection moves in the grid raise no events until it
        /// closes.
        /// </summary>
        protected TzEventLocker m_LockSelectedIndex = new TzEventLocker(true);
        protected NullEventHandler updateDataHandler;
        /// <summary>
        /// False when the last match came from a column other than the default one; edit_LostFocus
        /// then replaces the text with the default column's value.
        /// </summary>
        protected bool isFoundInDefault = true;
        /// <summary>
        /// Set back to true on every command key and cleared by Delete or Backspace, so text being
        /// deleted is not completed again at once.
        /// </summary>
        internal bool isAutoComplete = true;
        /// <summary>
        /// Binding-mode lookup from a TzDataRow ID to its row, rebuilt whenever IsBindingGrid is
        /// set to true.
        /// </summary>
        private Dictionary<int, TzRow> ht_Values = new Dictionary<int, TzRow>();

        public event EventHandler SelectedItemChanged;
        public event EventHandler EditTextChanged;
        public event EventHandler EnterClicked;
        public event EventHandler EditKeyDown;

        TzButtonEditStyle editStyle;
        public TzButtonEditStyle EditStyle
        {
            get
            {
                return editStyle;
            }
            set
            {
                if (editStyle != value)
                {
                    editStyle = value;
                    ResizeControls();
                }
            }
        }

        public TzRowCollection Items
        {
            get { return Grid.Rows; }
        }

        public TzColumnCollection Columns
        {
            get { return Grid.Columns; }
        }

        public TzGrid Grid
        { get { return m_grid; } }

        public int ButtonWidth
        {
            get { return m_ButtonWidth; }
            set
            {
                if (m_ButtonWidth != value)
                {
                    m_ButtonWidth = value;
                    CalcButtonWidthPercent();
                    ResizeControls();
                }
            }
        }

        public int ButtonWidthPercent
        {
            get { return m_ButtonWidthPercent; }
            set
            {
                // Zero is ignored, and with FixedButton set the percentage cannot change at all,
                // so the pixel width stays as it is.
                if (m_ButtonWidthPercent != value && value != 0 && !m_FixedButton)
                {
                    m_ButtonWidthPercent = value;
                    CalcButtonWidth();
                    ResizeControls();
                }
            }
        }

        public int DefaultColumnIndex
        {
            get { return m_DefaultColumnIndex; }
            set { m_DefaultColumnIndex = value; }
        }

        public TzColumn DefaultColumn
        {
            get
            {
                // With no default column set, this returns null, and SetText then leaves the text
                // of a selected row as it is.
                if (DefaultColumnIndex == -1) return null;
                int ind = Columns.RealIndex(DefaultColumnIndex);
                return Columns[ind];
            }
        }

        public string Caption
        {
            get { return captionText; }
            set { captionText = value; }
        }

        [
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public int CaptionID
        {
            get { return captionTextID; }
            set { captionTextID = value; }
        }

        public FlatStyle FlatStyle
        {
            get { return m_FlatStyle; }
            set { m_FlatStyle = value; m_Button.FlatStyle = value; }
        }

        public string ButtonText
        {
            get { return m_Button.Text; }
            set { m_Button.Text = value; }
        }

        [
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)
        ]
        public int ButtonTextID
        {
            get { return m_Button.TextID; }
            set { m_Button.TextID = value; }
        }

        public string EditText
        {
            get
            {
                // Reads as empty once DoneControl has released the text box.
                return m_Edit?.Text ?? string.Empty;
            }

            set
            {
                // Writing the text raises TextChanged; holding the lock makes ProcessFoundText
                // return at once, so text set in code is not auto-completed. A write made while
                // the lock is already held is dropped.
                if (m_LockEdit.Unlocked)
                {
                    m_LockEdit.Lock();

                    m_Edit.Text = value;
                    SelectAll();

                    m_LockEdit.Unlock();
                }
            }
        }

        public TzRow SelectedItem
        {
            // The selection lives in the grid; when the grid raises SelectedIndexChanged for a new
            // value, OnSelectedItemChanged updates the text and raises this control's events.
            get { return Grid.SelectedRow; }
            set { Grid.SelectedRow = value; }
        }

        public bool ReadOnly
        {
            get { return m_IsReadOnly; }
            set
            {
                m_IsReadOnly = value;
                m_Edit.ReadOnly = value;
            }
        }

        public bool Selectable
        {
            get { return m_Selectable; }
            set
            {
                m_Selectable = value;
                m_Button.Enabled = value;
            }
        }

        public bool FixedButton
        {
            get { return m_FixedButton; }
            set { m_FixedButton = value; }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool AutoComplete
        {
            get
            {
                return m_AutoComplete;
            }
            set
            {
                m_AutoComplete = value;
            }
        }

        public override bool Focused
        {
            get
            {
                // Reports the inner text box's focus, not the container's.
                return m_Edit.Focused;
            }
        }

        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public bool IsUsualForm
        {
            get { return isUsualForm; }
            set
            {
                isUsualForm = value;
            }
        }

        /// <summary>
        /// Called in ShowEditForm after OK on the non-usual path, before the returned row is looked
        /// up among the rows.
        /// </summary>
        public NullEventHandler UpdateDataHandler
        {
            get { return updateDataHandler; }
            set { updateDataHandler = value; }
        }
        public TzButtonEdit()
        {
            this.InitControl();
            this.Grid.UnFocusedSelectedColor = Color.Blue;
        }

        public void SelectAll()
        {
            // Empty text is skipped; the caret is moved to the start before the whole text is
            // selected.
            if (m_Edit.Text.Length > 0)
            {
                m_Edit.Select(0, 0);
                m_Edit.SelectAll();
            }

        }

        public void PerformClick()
        {
            // Opens the dialog modally, the same path as the button and F5.
            ShowEditForm();
        }

        public TzRow NewItem()
        {
            // Callers such as CopyTo and ShowEditForm add the returned row to Items themselves.
            return Grid.NewRow();
        }

        public void Reset()
        {
            SelectedItem = null;
        }

        public void Clear()
        {
            Grid.ClearRows();
        }

        public void BeginUpdate()
        {
            // Pairs with EndUpdate or EndUpdateNone; the grid's own update bracket batches the row
            // changes.
            m_LockUpdate.Lock();
            Grid.BeginUpdate();
        }

        public void EndUpdate()
        {
            Grid.EndUpdate();
            m_LockUpdate.Unlock();
        }

        public void EndUpdateNone()
        {
            // Ends the batch with a redraw type of None.
            Grid.EndUpdate(TzGridRedrawObjectType.None);
            m_LockUpdate.Unlock();
        }

        public TzRow FindByTag(object tag)
        {
            // Tags are compared with == on object, which is reference equality; the first match is
            // returned, or null.
            foreach (TzRow row in Items)
                if (row.Tag == tag)
                    return row;
            return null;
        }

        public void SetTooltip(string text)
        {
            tooltip.SetToolTip(this, text);
        }

        public void DelTooltip()
        {
            tooltip.RemoveAll();
        }

        public void AddSearchColumn(TzColumn column)
        {
            // Only the name is stored, once; its position in the list sets its search priority.
            if (!this.searchNameColumns.Contains(column.Name))
                this.searchNameColumns.Add(column.Name);
        }

        public virtual void ImportFromTable(System.Data.DataTable dt)
        {
        }
        public virtual void ImportFromTable(IxtaVik.TzDataTable dt)
        { }

        public virtual TzRow NewItem(TzDataRow dataRow)
        {
            // Builds the row through the grid, then lets the overridable FillRow fill it from the
            // data row.
            TzRow newRow = NewItem();
            FillRow(newRow, dataRow);
            return newRow;
        }

        protected virtual void FillRow(TzRow row, TzDataRow dataRow)
        {
            // The base fill only stores the data row in Tag, which Value, IsBindingGrid and
            // ShowEditForm read back as a TzDataRow.
            row.Tag = dataRow;
        }

        public void Sort()
        {
            // Does nothing when no default column is set.
            if (DefaultColumn != null)
                Grid.Sort(DefaultColumn.Name, SortOrder.Ascending);
        }

        public void CopyTo(TzButtonEdit be_Copy)
        {
            // The copy's rows and columns are replaced inside an update bracket; settings are
            // written to its fields directly, so its layout is not recalculated here.
            be_Copy.BeginUpdate();
            be_Copy.Items.Clear();
            be_Copy.Columns.Clear();

            be_Copy.ButtonText = ButtonText;
            be_Copy.Caption = Caption;
            be_Copy.ButtonTextID = ButtonTextID;
            be_Copy.CaptionID = CaptionID;
            be_Copy.m_DefaultValue = m_DefaultValue;
            be_Copy.m_FlatStyle = m_FlatStyle;
            be_Copy.m_IsReadOnly = m_IsReadOnly;
            be_Copy.m_ButtonWidth = m_ButtonWidth;
            be_Copy.m_ButtonWidthPercent = m_ButtonWidthPercent;
            be_Copy.m_FixedButton = m_FixedButton;
            be_Copy.m_AutoComplete = m_AutoComplete;
            be_Copy.isAutoComplete = this.isAutoComplete;
            be_Copy.m_DefaultColumnIndex = m_DefaultColumnIndex;

            // Names are appended to whatever search list the copy already has.
            foreach (var searchItem in searchNameColumns)
                be_Copy.searchNameColumns.Add(searchItem);

            be_Copy.Caption = Caption;
            ArrayList columns = new ArrayList();
            foreach (TzColumn column in Columns)
            {
                // Columns are cloned and their names recorded so cells can be copied by name.
                TzColumn new_col = column.Clone();
                be_Copy.Columns.Add(new_col, -1);
                columns.Add(new_col.Name);
            }
            ArrayList rows = new ArrayList();
            foreach (TzRow row in Items)
            {
                TzRow new_row = be_Copy.NewItem();
                foreach (string str_col in columns)
                {
                    // Only each cell's value and visibility carry over; row tags are not assigned
                    // on the copied rows.
                    new_row[str_col].Value = row[str_col].Value;
                    new_row[str_col].Visible = row[str_col].Visible;
                }
                rows.Add(new_row);
            }
            be_Copy.Items.AddRange(rows);
            be_Copy.EndUpdate();
        }


        /// <summary>
        /// Linear, case-insensitive prefix search over the search columns in order, returning the
        /// first row and column that match.
        /// </summary>
        internal bool FindString(string text, ref TzRow row, ref TzColumn column)
        {
            string uptext = text.ToUpper();
            foreach (string colName in this.searchNameColumns)
            {
                TzColumn col = this.Columns[colName];
                foreach (TzRow r in this.Items)
                {
                    if (r[col].StringTrimValue.ToUpper().IndexOf(uptext) == 0)
                    {
                        row = r;
                        column = col;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Runs on every text change: the first search column whose index holds a row starting with
        /// the typed text supplies the completion, and that row becomes the selection. Example:
        /// typing "ab" against a row "Abcde" sets the text to "Abcde" and selects "cde" from
        /// position 2, length 3, so further typing overwrites the completed tail.
        /// </summary>
        internal void ProcessFoundText(TzTextBox textBox)
        {
            if (m_LockEdit.Unlocked)
            {
                // Setting textBox.Text below raises TextChanged again; the lock makes that nested
                // call, and the SetText reached through the selection change, do nothing.
                m_LockEdit.Locked = true;
                TzRow foundRow = null;
                TzColumn foundColumn = null;
                bool isFound = false;
                string textEndSelected = "";
                string text = textBox.Text;
                // With empty text, or after Delete or Backspace, no search runs and the selection
                // is cleared below.
                if (text.Length > 0 && isAutoComplete)
                    foreach (string colName in this.searchNameColumns)
                    {
                        TzColumn col = this.Columns[colName];
                        // A null Tag means CreateSearchIndexes has not indexed this column yet.
                        if (col.Tag != null)
                        {
                            List<FindItem> items = col.Tag as List<FindItem>;
                            FindItem foundItem = null;
                            if (Find(text, items, out foundItem))
                            {
                                isFound = true;
                                foundRow = foundItem.row;
                                foundColumn = col;
                                break;
                            }
                        }
                    }
                if (isFound)
                {
                    // Compares the column's position with DefaultColumnIndex as a plain number.
                    isFoundInDefault = Columns.IndexOf(foundColumn) == DefaultColumnIndex;
                    if (isAutoComplete)
                    {
                        textEndSelected = foundRow[foundColumn].StringTrimValue;
                        textBox.Text = textEndSelected;
                        textBox.Select(text.Length, textEndSelected.Length - text.Length);
                    }
                    else
                    {
                        textBox.Text = text;
                    }
                }
                else
                {
                    isFoundInDefault = true;
                }
                // Null when nothing was found, which clears the selection while leaving the typed
                // text alone.
                this.SelectedItem = foundRow;
                m_LockEdit.Unlocked = true;
            }
        }

        /// <summary>
        /// Overridable factory; ShowEditForm calls it only when IsUsualForm is false.
        /// </summary>
        protected virtual TzButtonEditForm CreateForm()
        {
            return this.CreateFormCore();
        }

        private TzButtonEditForm CreateFormCore()
        {
            return new TzButtonEditForm(this);
        }

        protected virtual void OnSelectedItemChanged()
        {
            // Muted while the dialog is open; order is text first, then SelectedItemChanged, then
            // ValueChanged.
            if (m_LockSelectedIndex.Unlocked)
            {
                SetText();
                if (SelectedItemChanged != null)
                    SelectedItemChanged(this, EventArgs.Empty);
                if (this.ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);
            }
        }

        protected virtual void InitControl()
        {
            // Virtual so a derived class can set state, such as FixedButton, before the parts are
            // built.
            this.searchNameColumns = new List<string>();
            this.tooltip = new ToolTip();

            this.m_Button = new TzButton();
            this.m_Button.Name = "Button";
            this.m_Button.TabStop = false;

            this.m_Edit = new TzButtonEditTextBox(this);
            this.m_Edit.Name = "Edit";
            this.m_Edit.AutoSize = false;

            // The grid is never added to Controls; it holds the rows and the selection.
            this.m_grid = new TzGrid();
            this.m_grid.ConfigActive = false;
            this.m_grid.Name = "Grid";
            this.m_grid.SelectedIndexChanged += new RowEventHandler(Grid_SelectedIndexChanged);
            this.m_grid.RowsCountChanged += new EventHandler(m_grid_RowsCountChanged);

            InitializeComponent();

            // This runs after InitializeComponent has set the size to 150 wide, so the button
            // starts at half the width, 75, and keeps that share when the control is resized.
            this.m_ButtonWidth = this.Width / 2;
            // With the 150 width from InitializeComponent: button 75, percentage 75 * 100 / 150 =
            // 50.
            CalcButtonWidthPercent();
            this.FlatStyle = FlatStyle.System;

            this.ResizeControls();

            // Handlers are attached after the first layout, so building the parts raises none of
            // them.
            this.m_Button.Click += new EventHandler(button_Click);
            this.m_Edit.TextChanged += new EventHandler(edit_TextChanged);
            this.m_Edit.DoubleClick += new EventHandler(edit_DoubleClick);
            this.m_Edit.GotFocus += new EventHandler(edit_GotFocus);
            this.m_Edit.LostFocus += new EventHandler(edit_LostFocus);
            this.m_Edit.KeyDown += new KeyEventHandler(m_Edit_KeyDown);

            this.Controls.Add(m_Button);
            this.Controls.Add(m_Edit);
            Name = "TzButtonEdit";
            // Changing the height raises OnResize, which recomputes the button width from the
            // percentage and lays the parts out again.
            this.Height = 23;
        }

        protected virtual void DoneControl()
        {
            // Locked first so text changes during teardown run no search.
            m_LockEdit.Lock();
            if (tooltip != null)
            {
                tooltip.Dispose();
                tooltip = null;
            }
            if (m_Button != null)
            {
                m_Button.Click -= new EventHandler(button_Click);
                m_Button.Dispose();
                m_Button = null;
            }
            if (m_Edit != null)
            {
                m_Edit.TextChanged -= new EventHandler(edit_TextChanged);
                m_Edit.DoubleClick -= new EventHandler(edit_DoubleClick);
                m_Edit.GotFocus -= new EventHandler(edit_GotFocus);
                m_Edit.LostFocus -= new EventHandler(edit_LostFocus);
                m_Edit.KeyDown -= new KeyEventHandler(m_Edit_KeyDown);

                m_Edit.Dispose();
                m_Edit = null;
            }
            // Each part is unhooked before disposal and its field nulled; edit_LostFocus checks
            // m_grid for this case.
            if (m_grid != null)
            {
                m_grid.RowsCountChanged -= new EventHandler(m_grid_RowsCountChanged);
                m_grid.SelectedIndexChanged -= new RowEventHandler(Grid_SelectedIndexChanged);
                m_grid.Dispose();
                m_grid = null;
            }
        }

        /// <summary>
        /// Sorts first only when auto-sort is on and the default column is not already ascending,
        /// then moves the grid selection one row forward or back without redrawing.
        /// </summary>
        protected virtual bool SelectItem(bool forward)
        {
            Grid.BeginUpdate();
            try
            {
                if (_isAutoSort)
                {
                    if (DefaultColumn != null && DefaultColumn.SortType != SortOrder.Ascending)
                        Sort();
                }
                Grid.SelectRow(forward);
            }
            finally
            {
                Grid.EndUpdate(TzGridRedrawObjectType.None);
            }
            // Returns false in every case.
            return false;
        }

        //выбор предыдущего
        public bool SelectPrevItem()
        {
            return SelectItem(false);
        }

        //выбор следующего
        public bool SelectNextItem()
        {
            return SelectItem(true);
        }

        public void ShowEditForm()
        {
            // IsUsualForm picks the base form directly or the overridable CreateForm.
            using (TzButtonEditForm form = isUsualForm ? CreateFormCore() : CreateForm())
            {
                form.Name = this.Name + "Form";
                form.Text = captionText;
                form.TextID = captionTextID;
                TzRow oldSelectedRow = SelectedItem;
                // From here until the dialog closes, selection changes inside the grid raise no
                // events.
                m_LockSelectedIndex.Lock();

                // Form and grid settings are loaded before showing and saved afterwards whatever
                // the result.
                form.Prepare();
                form.LoadConfig();
                Grid.LoadConfig(false);
                if (_isAutoSort)
                {
                    Sort();
                }

                DialogResult res = form.ShowDialog();

                form.SaveConfig();
                Grid.SaveConfig(false);
                m_LockSelectedIndex.Unlock();

                // On OK the choice is applied; otherwise the previous row is restored if it is
                // still among the rows.
                if (res == DialogResult.OK)
                {
                    // The grid selection already moved while events were muted, so they are raised
                    // once here.
                    if (isUsualForm)
                        OnSelectedItemChanged();
                    else
                    {
                        if (updateDataHandler != null) updateDataHandler();
                        TzDataRow selectedRow = form.SelectedRow;
                        if (selectedRow != null)
                        {
                            bool isfound = false;
                            foreach (TzRow row in Grid.Rows)
                            {
                                // Rows are matched by the ID of the TzDataRow in their Tag; each
                                // row's Tag is expected to be one.
                                if ((row.Tag as TzDataRow).ID == selectedRow.ID)
                                {
                                    FillRow(row, selectedRow);
                                    // Clearing first makes the assignment a real change even when
                                    // the same row was already selected, so the refreshed text and
                                    // events follow.
                                    SelectedItem = null;
                                    SelectedItem = row;
                                    isfound = true;
                                    break;
                                }
                            }
                            if (!isfound)
                            {
                                // An ID not yet among the rows becomes a new row added at the end
                                // and selected.
                                TzRow newrow = NewItem(selectedRow);
                                Items.Add(newrow);
                                SelectedItem = newrow;
                            }
                        }
                        else
                            SelectedItem = null;
                    }
                }
                else if (Grid.Rows.Contains(oldSelectedRow))
                    SelectedItem = oldSelectedRow;
                if (m_Edit != null)
                    m_Edit.Focus();
            }
        }

        public TzRow SetValue(object value)
        {
            // Indexes are rebuilt first so the search sees the current rows; text written through
            // EditText skips the automatic search, which then runs explicitly. In binding mode, an
            // ID such as 7 becomes the default column text of the row with ID 7 before the search.
            CreateSearchIndexes();
            EditText = TextValue(value);
            ProcessFoundText(m_Edit);
            SelectAll();
            return SelectedItem;
        }

        protected void CreateSearchIndexes()
        {
            // Each search column gets a list of (trimmed cell text, row) pairs sorted with
            // String.Compare, stored in the column's Tag for Find's binary search.
            foreach (string colname in this.searchNameColumns)
            {
                List<FindItem> items = new List<FindItem>();
                TzColumn col = this.Columns[colname];
                foreach (TzRow r in this.Items)
                {
                    items.Add(
                        new FindItem(r[colname].StringTrimValue, r)
                    );
                }
                items.Sort();
                col.Tag = items;
            }
        }

        private void SetText()
        {
            if (SelectedItem == null)
            {
                // No selection empties the text, unless m_LockEdit is held.
                EditText = "";
                return;
            }
            // With no default column the text stays as typed or completed.
            if (DefaultColumn != null)
                EditText = SelectedItem[DefaultColumn.Name].StringTrimValue;
        }

        private void ResizeControls()
        {
            // Example with width 150, button 75, ButtonRight: edit at x 0, width 74, inset 1 pixel
            // top and bottom; button at x 75 filling to 150. ButtonLeft mirrors this with the edit
            // at x 76. Any other style lays nothing out.
            if (EditStyle == TzButtonEditStyle.ButtonLeft)
            {
                m_Button.Location = new Point(0, 0);
                m_Button.Size = new Size(m_ButtonWidth, this.Height);
                m_Edit.Location = new Point(m_Button.Right + 1, 1);
                m_Edit.Size = new Size(this.Width - m_ButtonWidth - 1, this.Height - 2);
            }
            else if ((EditStyle == TzButtonEditStyle.ButtonRight))
            {
                m_Edit.Location = new Point(0, 1);
                m_Edit.Size = new Size(this.Width - m_ButtonWidth - 1, this.Height - 2);
                m_Button.Location = new Point(m_Edit.Right + 1, 0);
                m_Button.Size = new Size(m_ButtonWidth, this.Height);
            }
        }



        private void CalcButtonWidth()
        {
            // Integer arithmetic: 50 percent of width 200 gives 100 pixels.
            if (!FixedButton)
                m_ButtonWidth = ButtonWidthPercent * this.Width / 100;
        }

        private void CalcButtonWidthPercent()
        {
            // Truncates: a 40-pixel button at width 150 gives 26 percent, which yields 39 pixels
            // again at that width.
            m_ButtonWidthPercent = ButtonWidth * 100 / this.Width;
        }

        /// <summary>
        /// Entry of a column's search index, ordered by its text.
        /// </summary>
        internal class FindItem : IComparable<FindItem>
        {
            public string text;
            public TzRow row;

            public FindItem(string text, TzRow row)
            {
                this.text = text;
                this.row = row;
            }

            public int CompareTo(FindItem other)
            {
                return String.Compare(text, other.text);
            }
        }

        /// <summary>
        /// Items shorter than the typed text are dropped first because FindCore takes a prefix of
        /// the typed text's length from each item; the filtered list keeps its sorted order.
        /// </summary>
        bool Find(string text, List<FindItem> items, out FindItem item)
        {
            item = null;
            List<FindItem> lstNew = new List<FindItem>();
            //отсечение всех элементов, имеющих длину, меньшую длины образца
            foreach (FindItem aItem in items)
            {
                if (aItem.text.Length >= text.Length)
                    lstNew.Add(aItem);
            }
            //если искать нечего, то просто выходим
            if (lstNew.Count == 0) return false;
            //подготавливаем данные для бинарного поиска
            int startIndex = 0;
            int stopIndex = lstNew.Count - 1;

            // FindCore's return value is not used; a non-null item means success.
            FindCore(text, lstNew, startIndex, stopIndex, out item);
            return item != null;
        }


        /// <summary>
        /// Recursive binary search for the leftmost item whose lower-cased prefix equals the
        /// lower-cased text. Example over "Apple", "Apricot", "Banana" with "apr": range 0..2,
        /// middle 1 matches, range becomes 0..1; middle 0 "app" is less, range becomes 1..1; that
        /// item matches, giving "Apricot".
        /// </summary>
        bool FindCore(string text, List<FindItem> items, int startIndex, int stopIndex, out FindItem item)
        {
            item = null;
            int middleIndex = (startIndex + stopIndex) / 2;
            FindItem middleItem = items[middleIndex];
            int textLen = text.Length;
            string lowerText = text.ToLower();
            string middleLower = middleItem.text.Substring(0, textLen).ToLower();
            int res = String.Compare(lowerText, middleLower);
            //бинарный поиск
            if (startIndex == stopIndex)
                if (res == 0)
                {
                    item = middleItem;
                    return true;
                }
                else
                    return false;
            else
            {
                // On a match or a greater middle the upper bound moves to the middle, keeping
                // earlier candidates; each step shrinks the range, so the recursion ends.
                if (res <= 0) stopIndex = middleIndex;
                if (res > 0) startIndex = middleIndex + 1;
            }
            return FindCore(text, items, startIndex, stopIndex, out item);
        }

        protected override void OnEnter(EventArgs e)
        {
            base.OnEnter(e);
            // Indexes are rebuilt on each entry so typing searches the current rows.
            CreateSearchIndexes();
            // Mono raises Enter again while the edit is being selected; selecting only when
            // the edit is not active yet ends that recursion.
            if (ActiveControl != m_Edit)
                m_Edit.Select();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // The button's tooltip text is shown over the whole control and removed when the mouse
            // leaves.
            SetTooltip(m_Button.TooltipText);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            DelTooltip();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The percentage is kept and the pixel width follows it, unless FixedButton is set.
            CalcButtonWidth();
            ResizeControls();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (!ReadOnly)
            {
                // Every key outside read-only mode first re-enables completion.
                isAutoComplete = true;
                switch (keyData)
                {
                    case Keys.Delete:
                    case Keys.Back:
                        isAutoComplete = false;
                        // Returning false lets the text box handle the deletion itself, with
                        // completion off for the resulting text change.
                        return false;
                    case Keys.F5:
                        PerformClick();
                        return false;
                    default:
                        break;
                }
            }

            // In read-only mode, Delete, Backspace and F5 get no special handling.
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DoneControl();
            base.Dispose(disposing);
        }

        private void button_Click(object sender, EventArgs args)
        {
            ShowEditForm();
        }

        private void edit_TextChanged(object sender, EventArgs args)
        {
            // Searches and may complete the text before subscribers see the change.
            ProcessFoundText(m_Edit);
            if (EditTextChanged != null)
                EditTextChanged(sender, args);
        }

        private void edit_DoubleClick(object sender, EventArgs e)
        {
            // Opens the dialog only when editable.
            if (!ReadOnly) PerformClick();
        }

        private void edit_GotFocus(object sender, EventArgs e)
        {
        }

        private void edit_LostFocus(object sender, EventArgs e)
        {
            if (this.m_grid == null || this.m_grid.IsDisposed)
                return;
            // Runs when completion is on or the match came from another column: text left without
            // a selection gets one more search with fresh indexes, then SetText shows the default
            // column's value, or clears the text if nothing matched.
            if (AutoComplete || !isFoundInDefault)
            {

                if (SelectedItem == null && EditText != "") SetValue(EditText);
                SetText();
            }
            // Raises the control's own LostFocus after the text is settled.
            this.OnLostFocus(e);
        }

        private void Grid_SelectedIndexChanged(TzRow row)
        {
            // Grid selection events are dropped while the dialog is open; ShowEditForm raises them
            // once afterwards.
            if (m_LockSelectedIndex.Unlocked)
                OnSelectedItemChanged();
        }

        private void m_grid_RowsCountChanged(object sender, EventArgs e)
        {
            if (Columns.Count == 0) return;
            // This rebuilds only when a search column has already been indexed, as a quick check
            // that indexing has started.
            if (!searchNameColumns.Any(name => Columns[name].Tag != null)) return;
            CreateSearchIndexes();
        }

        private void m_Edit_KeyDown(object sender, KeyEventArgs e)
        {
            // Return raises EnterClicked, and EditKeyDown follows for every key, Return included.
            if (e.KeyData == Keys.Return)
                if (EnterClicked != null)
                    EnterClicked(this, EventArgs.Empty);
            if (EditKeyDown != null)
                EditKeyDown(this, EventArgs.Empty);
        }

        /// <summary>
        /// The name set here is replaced in InitControl; the 150 by 20 size is what the initial
        /// button width is derived from.
        /// </summary>
        private void InitializeComponent()
        {
            this.Name = "TzButtonEditBox";
            this.Size = new Size(150, 20);
        }

        public event EventHandler ValueChanged;
        public string ToolTipText
        {
            // Always empty.
            get { return string.Empty; }
        }

        private bool isBindingGrid = false;
        public bool IsBindingGrid
        {
            get
            {
                return this.isBindingGrid;
            }
            set
            {
                isBindingGrid = value;
                // Turning binding mode on sets DefaultValue to -1 and maps each row's TzDataRow ID
                // to its row; for a repeated ID the first row wins. Every row's Tag must be a
                // TzDataRow.
                if (isBindingGrid)
                {
                    m_DefaultValue = -1;
                    ht_Values.Clear();
                    foreach (TzRow row in this.Items)
                    {
                        TzDataRow dr = (TzDataRow)row.Tag;
                        if (!ht_Values.ContainsKey(dr.ID))
                            ht_Values.Add(dr.ID, row);
                    }
                }
            }
        }

        /// <summary>
        /// Splits filter text into flags and bounds. Leading "!" sets isInvert, then "=" sets
        /// isEqual; "&gt;" or "&lt;" gives minValue or maxValue, with a following "=" setting
        /// isEqual; text with the from-to separator inside gives both bounds; anything else becomes
        /// value. Example: "!=abc" gives isInvert, isEqual and value "abc"; "&gt;=5" gives isEqual
        /// and minValue "5".
        /// </summary>
        public bool ParseFilter(string text, ref object value,
                                  ref object minValue, ref object maxValue,
                                  ref bool isEqual, ref bool isInvert, ref bool isEmpty)
        {
            if (text.Length > 0)
            {
                if (text[0] == '!')
                {
                    isInvert = true;
                    text = text.Remove(0, 1);
                }
                else
                    isInvert = false;
                // "!" alone means an empty filter.
                if (text.Length == 0)
                {
                    isEmpty = true;
                    return true;
                }

                if (text[0] == '=')
                {
                    isEqual = true;
                    text = text.Remove(0, 1);
                }
                else
                    isEqual = false;
                if (text.Length == 0)
                {
                    isEmpty = true;
                    return true;
                }

                // Text that is only a pair of double quotes, spaces ignored, marks an empty value,
                // and parsing continues with that text.
                isEmpty = (text.Replace(" ", string.Empty) == "\"\"");
                if (text.Length == 0)
                {
                    isEmpty = true;
                    return true;
                }

                if (text[0] == '>')
                {
                    text = text.Substring(1).Trim();
                    if (text.Length > 0 && text[0] == '=')
                    {
                        isEqual = true;
                        text = text.Remove(0, 1);
                    }

                    minValue = text;
                    return true;
                }

                if (text[0] == '<')
                {
                    text = text.Substring(1).Trim();
                    if (text.Length > 0 && text[0] == '=')
                    {
                        isEqual = true;
                        text = text.Remove(0, 1);
                    }

                    maxValue = text;
                    return true;
                }

                int separatorIndex = text.IndexOf(TzTypesSettings.SeparatorFilterFromTo);
                int len = text.Length;
                // The separator must have text on both sides; at the first or last position, or
                // missing, the whole text becomes value.
                if (separatorIndex > 0 && separatorIndex < len - 1)
                {
                    minValue = text.Substring(0, separatorIndex).Trim();
                    maxValue = text.Substring(separatorIndex + 1).Trim();
                    if (minValue != null && maxValue != null)
                    {
                        isEqual = true;
                        return true;
                    }
                }
                else
                {
                    value = text;
                    return true;
                }
            }
            else
            {
                // Empty filter text yields an empty value string.
                value = String.Empty;
                return true;
            }
            return false;
        }

        protected TzButtonEditFilter filterControl;
        public TzFilterControl FilterControl
        {
            get
            {
                // Created on first access and kept for later calls.
                if (filterControl == null)
                {
                    filterControl = new TzButtonEditFilter(this);
                }

                return filterControl;
            }
        }

        public object Value
        {
            get
            {
                // Outside binding mode the value is the selected row's Tag, or DefaultValue with
                // no selection; in binding mode it is the TzDataRow ID, or -1.
                if (!IsBindingGrid)
                {
                    if (SelectedItem != null)
                        return SelectedItem.Tag;
                    return DefaultValue;
                }
                else
                {
                    if (SelectedItem == null)
                        return -1;
                    return ((TzDataRow)SelectedItem.Tag).ID;
                }
            }
            set
            {
                // Binding mode expects an int ID: -1 clears the selection, and an ID missing from
                // the lookup leaves the selection unchanged.
                if (!IsBindingGrid)
                {
                    if (value == null) SelectedItem = null;
                    else
                        SelectedItem = FindByTag(value);
                }
                else
                    if ((int)value == -1) SelectedItem = null;
                    else
                        if (ht_Values.ContainsKey((int)value))
                            SelectedItem = ht_Values[(int)value];
            }
        }

        /// <summary>
        /// Returned by Value when nothing is selected outside binding mode; set to -1 when binding
        /// mode is turned on.
        /// </summary>
        protected object m_DefaultValue;
        public object DefaultValue
        {
            get { return m_DefaultValue; }
            set { m_DefaultValue = value; }
        }

        public string TextValue(object value)
        {
            // Outside binding mode the value's trimmed string; in binding mode the text of the
            // DefaultColumnIndex cell of the row with that ID, or empty for -1 or an unknown ID.
            if (!IsBindingGrid)
                if (value == null) return string.Empty;
                else
                    return value.ToString().Trim();
            else
            {
                int val = (int)value;
                if (val == -1) return string.Empty;
                else
                    if (ht_Values.ContainsKey(val))
                        return ht_Values[val][DefaultColumnIndex].Value.ToString();
                    else
                        return string.Empty;
            }
        }

        public object IsCorrectValue(object value)
        {
            // Returns the value unchanged.
            return value;
        }

        public bool GenerateValueChangedOnLeaving
        {
            get { return true; }
        }

        public bool EmulateMouseClick
        {
            get { return false; }
        }

        public bool IsDefaultDrawing
        {
            get { return true; }
        }

        public void Draw(Graphics g, Rectangle DisplayRectangle, object value, Font font, Color foreColor, Color backColor, bool editable)
        {
        }

        public void Filtering(TzGrid grid, TzColumn column)
        {
        }
    }
}
