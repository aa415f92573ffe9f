/*
 * Shows a lookup dialog for a TzButtonEdit that borrows the parent's grid and adds a bottom bar
 * holding a Find text box and OK and Cancel buttons. Call Init (or the parent constructor) first
 * so m_Parent is set, then Prepare to copy the parent's text into the Find box. Typing in the Find
 * box is passed to m_Parent.ProcessFoundText, and moving the grid selection writes the row's
 * default-column value back into the box. m_LockEdit is shared by both paths so that text set by
 * code does not start a new search. DoneForm detaches the borrowed grid without disposing it, so
 * the parent keeps using it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    public class TzButtonEditForm : TzForm
    {
        private TzGrid _grid;

        protected TzButtonEdit m_Parent;

        private Panel panelGrid;
        private Panel3D panelButtons;

        /// <summary>
        /// Set in OnActivated and cleared in OnDeactivate; tbFind_LostFocus reads it so focus is
        /// only pulled back while this form is the active one.
        /// </summary>
        private bool activeForm;

        private TzButton btnOK;
        private TzButton btnCancel;
        private TzLabel lblFind;
        private TzTextBox tbFind;

        /// <summary>
        /// Reads and writes the Find box. The setter writes only when m_LockEdit reports Unlocked,
        /// and holds the locker during the write; tb_Find_TextChanged checks the same locker, so it
        /// skips ProcessFoundText for this write.
        /// </summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public string EditText
        {
            get
            {
                return tbFind.Text;
            }
            set
            {
                if (m_LockEdit.Unlocked)
                {
                    m_LockEdit.Lock();
                    tbFind.Text = value;
                    m_LockEdit.Unlock();
                }
            }
        }

        /// <summary>
        /// The grid row's Tag is expected to hold a TzDataRow; with no grid, no selected row, or a
        /// Tag of another type, this returns null.
        /// </summary>
        public virtual TzDataRow SelectedRow
        {
            get
            {
                return _grid?.SelectedRow?.Tag as TzDataRow;
            }
        }

        /// <summary>
        /// Read by InitForm, DoneForm and ProcessCmdKey; when false, none of the grid, panels,
        /// buttons or key handling are set up.
        /// </summary>
        protected bool isUsualForm = true;

        TzEventLocker m_LockEdit = new TzEventLocker(true);

        /// <summary>
        /// Leaves m_Parent unset; a derived class must call Init before the form is used.
        /// </summary>
        public TzButtonEditForm()
            : base(false, true)
        {
        }

        public TzButtonEditForm(TzButtonEdit parent)
            : base(false, true)
        {
            Init(parent);
        }

        protected void Init(TzButtonEdit parent)
        {
            m_Parent = parent;

            InitForm();
        }

        /// <summary>
        /// The locker is held only when the parent already has a selected item, so copying its text
        /// does not search again. With nothing selected, the text change runs ProcessFoundText as
        /// if the user had typed it.
        /// </summary>
        public virtual void Prepare()
        {
            bool lockEvents = m_Parent.SelectedItem != null;
            try
            {
                if (lockEvents)
                    m_LockEdit.Lock();

                if (tbFind != null)
                    tbFind.Text = m_Parent.EditText;
            }
            finally
            {
                if (lockEvents)
                    m_LockEdit.Unlock();
            }
        }

        /// <summary>
        /// Called on each grid selection change. With no selected row the box is cleared; otherwise
        /// it gets the trimmed value of the parent's DefaultColumn from that row.
        /// </summary>
        private void SetText()
        {
            if (_grid == null)
            {
                return;
            }

            TzRow row = _grid.SelectedRow;
            if (row == null)
            {
                EditText = "";
                return;
            }

            EditText = row[m_Parent.DefaultColumn.Name].StringTrimValue;
        }

        protected override void InitForm()
        {
            base.InitForm();

            this.Name = "TzButtonEditBoxForm";
            this.Size = new System.Drawing.Size(480, 400);
            // The minimum equals the starting size, so the dialog can grow but never shrink below
            // 480 by 400.
            this.MinimumSize = new Size(480, 400);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;

            if (isUsualForm)
            {
                this.panelGrid = new System.Windows.Forms.Panel();
                this.panelGrid.Dock = System.Windows.Forms.DockStyle.Fill;
                this.panelGrid.Location = new System.Drawing.Point(0, 0);
                this.panelGrid.Padding = new Padding(3);
                this.Controls.Add(panelGrid);

                // The grid belongs to the parent control; it is only reparented into panelGrid
                // here and is released again in DoneForm.
                _grid = m_Parent.Grid;
                if (_grid != null)
                {
                    _grid.BorderStyle = BorderStyle.FixedSingle;
                    _grid.BorderColor = SystemColors.ActiveBorder;
                    _grid.Location = new System.Drawing.Point(3, 3);
                    _grid.Size = new System.Drawing.Size(panelGrid.Width - 6, panelGrid.Height - 6);
                    _grid.Dock = System.Windows.Forms.DockStyle.Fill;
                    _grid.ReadOnly = true;
                    _grid.CanAddNewRow = false;
                    _grid.SelectedIndexChanged += Grid_SelectedIndexChanged;
                    _grid.MouseDoubleClicked += Grid_MouseDoubleClicked;
                    panelGrid.Controls.Add(_grid);
                }

                this.panelButtons = new Panel3D();
                this.panelButtons.Name = "PanelButtons";
                this.panelButtons.Dock = DockStyle.Bottom;
                this.panelButtons.Location = new System.Drawing.Point(0, ClientRectangle.Height - 40);
                this.panelButtons.Size = new System.Drawing.Size(ClientRectangle.Width, 40);

                this.lblFind = new TzLabel();
                this.lblFind.Name = "lblFind";
                this.lblFind.Location = new System.Drawing.Point(10, 10);
                this.lblFind.Size = new System.Drawing.Size(60, 20);
                this.lblFind.Text = "Find";
                this.lblFind.TextID = 520004;

                this.tbFind = new TzTextBox();
                this.tbFind.Text = "tbFind";
                this.tbFind.Location = new System.Drawing.Point(70, 10);
                // The widths line up from the right: with the panel width W, tbFind runs from 70
                // to W-190, OK covers W-180 to W-100 and Cancel covers W-90 to W-10, leaving
                // 10-pixel gaps. The anchors keep this spacing when the form is resized.
                this.tbFind.Size = new System.Drawing.Size(panelButtons.Width - 260, 20);
                this.tbFind.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                this.tbFind.TextChanged += new EventHandler(tb_Find_TextChanged);
                this.tbFind.LostFocus += new EventHandler(tbFind_LostFocus);
                this.tbFind.MouseWheel += new MouseEventHandler(tbFind_MouseWheel);

                this.btnOK = new TzButton();
                this.btnOK.Name = "btnOK";
                this.btnOK.Location = new System.Drawing.Point(panelButtons.Width - 180, 8);
                this.btnOK.Size = new System.Drawing.Size(80, 24);
                this.btnOK.Text = "OK";
                this.btnOK.FlatStyle = FlatStyle.System;
                this.btnOK.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
                this.btnOK.TextID = 520000;
                this.btnOK.Click += new EventHandler(btn_OK_Click);

                this.btnCancel = new TzButton();
                this.btnCancel.Name = "btnCancel";
                this.btnCancel.Location = new System.Drawing.Point(panelButtons.Width - 90, 8);
                this.btnCancel.Size = new System.Drawing.Size(80, 24);
                this.btnCancel.Text = "Cancel";
                this.btnCancel.FlatStyle = FlatStyle.System;
                this.btnCancel.Anchor = (AnchorStyles.Top | AnchorStyles.Right);
                this.btnCancel.TextID = 520001;
                this.btnCancel.Click += new EventHandler(btn_Cancel_Click);

                this.panelButtons.Controls.Add(lblFind);
                this.panelButtons.Controls.Add(tbFind);
                this.panelButtons.Controls.Add(btnOK);
                this.panelButtons.Controls.Add(btnCancel);

                // Enter and Escape are also handled directly in ProcessCmdKey.
                this.AcceptButton = btnOK;
                this.CancelButton = btnCancel;

                this.Controls.Add(this.panelButtons);
            }
        }

        /// <summary>
        /// Unhooks the grid events and sets the grid's Parent to null without disposing it, so the
        /// parent's grid outlives this form. The buttons, label and panel are disposed.
        /// </summary>
        protected override void DoneForm()
        {
            if (isUsualForm)
            {
                if (_grid != null)
                {
                    _grid.Parent = null;
                    _grid.SelectedIndexChanged -= Grid_SelectedIndexChanged;
                    _grid.MouseDoubleClicked -= Grid_MouseDoubleClicked;
                    Controls.Remove(_grid);
                    _grid = null;
                }
                if (btnOK != null)
                {
                    btnOK.Click -= btn_OK_Click;
                    btnOK.Dispose();
                    btnOK = null;
                }
                if (btnCancel != null)
                {
                    btnCancel.Click -= btn_Cancel_Click;
                    btnCancel.Dispose();
                    btnCancel = null;
                }
                if (lblFind != null)
                {
                    lblFind.Dispose();
                    lblFind = null;
                }
                if (tbFind != null)
                {
                    tbFind.TextChanged -= tb_Find_TextChanged;
                    tbFind.LostFocus -= tbFind_LostFocus;
                    tbFind.MouseWheel -= tbFind_MouseWheel;
                    tbFind = null;
                }
                if (panelButtons != null)
                {
                    panelButtons.Dispose();
                    panelButtons = null;
                }
            }
            base.DoneForm();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (isUsualForm)
            {
                // Every key turns the parent's auto-complete on, and Back or Delete turn it off
                // again, so deleting characters does not cause the removed text to be filled back
                // in.
                m_Parent.isAutoComplete = true;
                switch (keyData)
                {
                    case Keys.Return:
                        // A focused button is not clicked here; returning false lets normal key
                        // handling go on in either case.
                        if (!btnOK.Focused)
                            btnOK.PerformClick();
                        return false;
                    case Keys.Escape:
                        if (!btnCancel.Focused)
                            btnCancel.PerformClick();
                        return false;
                    case Keys.Back:
                    case Keys.Delete:
                        m_Parent.isAutoComplete = false;
                        break;
                }
                if (keyData == (Keys.Control | Keys.Home) ||
                    keyData == (Keys.Control | Keys.End) ||
                    keyData == Keys.Up || keyData == Keys.Down ||
                    keyData == Keys.PageDown || keyData == Keys.PageUp ||
                    keyData == Keys.Return)
                {
                    // Navigation keys are passed to the grid even though the focus stays in
                    // tbFind. When the grid uses the key, the focus returns to the Find box with
                    // its text selected, and HideSelection is false so the selection stays
                    // visible.
                    if (_grid != null && _grid.ProcessKeys(ref msg, keyData))
                    {
                        base.ProcessCmdKey(ref msg, keyData);
                        tbFind.Focus();
                        tbFind.SelectAll();
                        this.tbFind.HideSelection = false;
                        return true;
                    }
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            activeForm = true;
            if (tbFind != null)
            {
                tbFind.Focus();
                tbFind.SelectAll();
            }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            activeForm = false;
        }

        /// <summary>
        /// The row argument is not used; SetText reads the selection from the grid again.
        /// </summary>
        private void Grid_SelectedIndexChanged(TzRow row)
        {
            SetText();
        }

        /// <summary>
        /// A double-click accepts the dialog even when the parent has no selected item, unlike the
        /// OK button.
        /// </summary>
        private void Grid_MouseDoubleClicked(object sender, EventArgs e)
        {
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// OK only accepts when the parent has a SelectedItem; otherwise the dialog closes as
        /// Cancel.
        /// </summary>
        private void btn_OK_Click(object sender, EventArgs args)
        {
            if (m_Parent.SelectedItem != null)
                DialogResult = DialogResult.OK;
            else
                DialogResult = DialogResult.Cancel;
        }

        private void btn_Cancel_Click(object sender, EventArgs args)
        {
            DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// The locker is held while the parent searches, so any text ProcessFoundText writes back
        /// into tbFind does not start the search again.
        /// </summary>
        private void tb_Find_TextChanged(object sender, EventArgs args)
        {
            if (m_LockEdit.Unlocked)
            {
                m_LockEdit.Lock();
                m_Parent.ProcessFoundText(tbFind);
                m_LockEdit.Unlock();
            }
        }

        private void tbFind_LostFocus(object sender, EventArgs e)
        {
            // Keeps the typing focus in the Find box while the dialog is shown and active; after
            // deactivation, focus is left where it goes.
            if (Visible && activeForm)
                tbFind.Focus();
        }

        private void tbFind_MouseWheel(object sender, MouseEventArgs e)
        {
            // Scrolling over the Find box scrolls the grid instead.
            if (_grid != null)
                _grid.ProcessMouseWheel(e);
        }
    }
}
