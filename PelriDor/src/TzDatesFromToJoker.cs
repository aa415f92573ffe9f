/*
 * Puts two TzDateTimeJoker pickers side by side with labels and passes their dates and jokers
 * straight through as properties. SetFiscalYear gives both pickers the same bounds through their
 * SetFYDates. The control's back colour follows its parent whenever the parent or the parent's
 * colour changes.
 */
using System;
using System.ComponentModel;

namespace PelriDor
{
    /// <summary>
    /// A pair of joker date pickers with labels, sharing one fiscal year range.
    /// </summary>
    public class TzDatesFromToJoker : System.Windows.Forms.UserControl
    {
        public DateTime DateFrom { get { return dtp_DateFrom.Value; } }
        public DateTime DateTo { get { return dtp_DateTo.Value; } }
        /// <summary>
        /// Setting a joker also moves the matching date.
        /// </summary>
        public string DateFromJoker { get { return dtp_DateFrom.Joker; } set { dtp_DateFrom.SetJoker(value); } }
        public string DateToJoker { get { return dtp_DateTo.Joker; } set { dtp_DateTo.SetJoker(value); } }

        /// <summary>
        /// Write only; sets the label text by text ID.
        /// </summary>
        public int DateFromLabelID { set { lbl_DateFrom.TextID = value; } }
        public int DateToLabelID { set { lbl_DateTo.TextID = value; } }

        private TzLabel lbl_DateFrom;
        private TzDateTimeJoker dtp_DateFrom;
        private TzDateTimeJoker dtp_DateTo;
        private TzLabel lbl_DateTo;
        private System.ComponentModel.Container components = null;

        DateTime date_FY_From = System.DateTime.MinValue;
        DateTime date_FY_To = System.DateTime.MaxValue;

        public TzDatesFromToJoker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both pickers get the same bounds. Each one clamps its own value.
        /// </summary>
        public void SetFiscalYear(DateTime dateFrom, DateTime dateTo)
        {
            // Each call sets MinValue, then MaxValue, then clamps its own date. For example, if
            // both pickers hold dates outside the new range and today is inside it, both end up on
            // today.
            dtp_DateFrom.SetFYDates(dateFrom, dateTo);
            dtp_DateTo.SetFYDates(dateFrom, dateTo);
        }

        #region Component Designer generated code

        protected override void Dispose(bool disposing)
        {
            if ( disposing )
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Lays out the From label at x=8 with its picker at 112, and the To label at 242 with its
        /// picker at 352, all at y=33 in a 472 by 64 control. The picker bounds and values set here
        /// stay until SetFiscalYear or SetJoker replaces them.
        /// </summary>
        private void InitializeComponent()
        {
            this.lbl_DateFrom = new TzLabel();
            this.dtp_DateFrom = new TzDateTimeJoker();
            this.dtp_DateTo = new TzDateTimeJoker();
            this.lbl_DateTo = new TzLabel();
            this.SuspendLayout();
            // 
            // lbl_DateFrom
            //
            this.lbl_DateFrom.Location = new System.Drawing.Point(8, 33);
            this.lbl_DateFrom.Name = "lbl_DateFrom";
            this.lbl_DateFrom.Size = new System.Drawing.Size(104, 23);
            this.lbl_DateFrom.TabIndex = 27;
            this.lbl_DateFrom.Text = "Date From";
            this.lbl_DateFrom.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbl_DateFrom.TooltipText = "";
            // 
            // dtp_DateFrom
            // 
            this.dtp_DateFrom.Location = new System.Drawing.Point(112, 33);
            this.dtp_DateFrom.MaxValue = new System.DateTime(9999, 12, 31, 23, 59, 59, 999);
            this.dtp_DateFrom.MinValue = new System.DateTime(1753, 1, 1, 0, 0, 0, 0);
            this.dtp_DateFrom.Name = "dtp_DateFrom";
            this.dtp_DateFrom.ReadOnly = (false);
            this.dtp_DateFrom.Size = new System.Drawing.Size(116, 20);
            this.dtp_DateFrom.TabIndex = 25;
            this.dtp_DateFrom.Value = new System.DateTime(2005, 3, 2, 11, 25, 47, 125);
            this.dtp_DateFrom.ValueChanged += new System.EventHandler(this.dtp_DateFrom_ValueChanged);
            // 
            // dtp_DateTo
            //
            this.dtp_DateTo.Location = new System.Drawing.Point(352, 33);
            this.dtp_DateTo.MaxValue = new System.DateTime(9999, 12, 31, 23, 59, 59, 999);
            this.dtp_DateTo.MinValue = new System.DateTime(1753, 1, 1, 0, 0, 0, 0);
            this.dtp_DateTo.Name = "dtp_DateTo";
            this.dtp_DateTo.ReadOnly = (false);
            this.dtp_DateTo.Size = new System.Drawing.Size(116, 20);
            this.dtp_DateTo.TabIndex = 26;
            this.dtp_DateTo.Value = new System.DateTime(2005, 3, 2, 11, 26, 9, 437);
            this.dtp_DateTo.ValueChanged += new System.EventHandler(this.dtp_DateTo_ValueChanged);
            // 
            // lbl_DateTo
            // 
            this.lbl_DateTo.Location = new System.Drawing.Point(242, 33);
            this.lbl_DateTo.Name = "lbl_DateTo";
            this.lbl_DateTo.Size = new System.Drawing.Size(104, 23);
            this.lbl_DateTo.TabIndex = 28;
            this.lbl_DateTo.Text = "Date To";
            this.lbl_DateTo.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lbl_DateTo.TooltipText = "";
            // 
            // DatesFromTo
            //
            this.Controls.Add(this.lbl_DateFrom);
            this.Controls.Add(this.dtp_DateFrom);
            this.Controls.Add(this.dtp_DateTo);
            this.Controls.Add(this.lbl_DateTo);
            this.Name = "TzDatesFromTo";
            this.Size = new System.Drawing.Size(472, 64);
            this.ResumeLayout(false);

        }
        #endregion

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnParentBackColorChanged(System.EventArgs e)
        {
            base.OnParentBackColorChanged(e);
            // When the control is removed, OnParentChanged calls this with Parent null, so the
            // colour it already has is kept.
            if (Parent != null)
                this.BackColor = Parent.BackColor;
        }
        /// <summary>
        /// Runs the back colour handler again so the control takes the new parent's colour when it
        /// is moved to another parent.
        /// </summary>
        protected override void OnParentChanged(System.EventArgs e)
        {
            base.OnParentChanged(e);
            OnParentBackColorChanged(e);
        }

        private void dtp_DateFrom_ValueChanged(object sender, EventArgs e)
        {
        }

        private void dtp_DateTo_ValueChanged(object sender, EventArgs e)
        {
        }
    }
}
