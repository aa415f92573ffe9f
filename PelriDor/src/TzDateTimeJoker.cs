/*
 * Pairs a date picker with a "." button and keeps the Joker string and the picker's date in step.
 * When the date changes outside the locker, the manager either adjusts the current joker to the
 * new date or builds one from the date. SetJoker and the dialog result set the date with locker
 * held so that handler does not replace the joker just set. ValueChanged is raised on every picker
 * change, locked or not.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    /// <summary>
    /// A date picker that also holds Joker, a relative date expression resolved by
    /// TzDateTimeJokerManager. The manager uses the fiscal year dates from TzGridDatePicker. The
    /// button or F5 opens the joker editor.
    /// </summary>
    public class TzDateTimeJoker : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// True while code sets the picker from a joker; m_DateTime_ValueChanged then leaves Joker
        /// unchanged.
        /// </summary>
        private bool locker;

        private TzButton m_Button;
        private TzDateTimePicker m_DateTime;
        private TzDateTimeJokerManager _jokerManager;
        private System.ComponentModel.IContainer components;

        public event EventHandler ValueChanged;
        public bool ButtonVisible
        {
            get
            {
                return m_Button.Visible;
            }
            set
            {
                m_Button.Visible = value;
            }
        }
        public bool ReadOnly
        {
            get
            {
                return m_DateTime.ReadOnly;
            }
            set
            {
                m_DateTime.ReadOnly = value;
            }
        }

        public DateTime Value
        {
            get { return m_DateTime.Value; }
            set { m_DateTime.Value = value; }
        }
        public DateTime MinValue
        {
            get { return m_DateTime.MinValue; }
            set { m_DateTime.MinValue = value; }
        }
        public DateTime MaxValue
        {
            get { return m_DateTime.MaxValue; }
            set { m_DateTime.MaxValue = value; }
        }
        public bool AllowSetValueBeyondMinimumMaximumValues
        {
            get { return m_DateTime.AllowSetValueBeyondMinimumMaximumValues; }
            set { m_DateTime.AllowSetValueBeyondMinimumMaximumValues = value; }
        }

        public string Joker { get; private set; } = String.Empty;

        public TzDateTimeJoker()
        {
            InitializeComponent();

            m_Button = new TzButton();
            m_Button.Click += new EventHandler(m_Button_Click);
            m_Button.Location = new Point(96, 0);
            m_Button.Size = new Size(20, 20);
            m_Button.Name = "Button";
            m_Button.Text = ".";
            this.Controls.Add(m_Button);

            m_DateTime = new TzDateTimePicker();
            m_DateTime.Location = new Point(0, 0);
            m_DateTime.Size = new Size(95, 20);
            m_DateTime.ValueChanged += new EventHandler(m_DateTime_ValueChanged);
            m_DateTime.Name = "DateTime";
            this.Controls.Add(m_DateTime);

            // The picker covers 0 to 95 and the button 96 to 116, so a width of 118 fits both with
            // a 2-pixel margin.
            this.Width = 118;

            // Hooked on the control and both children, so F5 opens the editor whichever of them
            // has focus.
            this.KeyDown += new KeyEventHandler(TzDateTimeJoker_KeyDown);
            m_Button.KeyDown += new KeyEventHandler(TzDateTimeJoker_KeyDown);
            m_DateTime.KeyDown += new KeyEventHandler(TzDateTimeJoker_KeyDown);

            _jokerManager = new TzDateTimeJokerManager(TzGridDatePicker.DateFYBegin, TzGridDatePicker.DateFYEnd);
        }

        /// <summary>
        /// A date already inside the new range is kept. Otherwise today is clamped into the range:
        /// for a range from 1 January to 31 December of an earlier year, the value becomes 31
        /// December. Changing Value here is not locked, so the joker is recomputed from the new
        /// date.
        /// </summary>
        public void SetFYDates(DateTime fyBegin, DateTime fyEnd)
        {
            DateTime oldDate = this.Value;

            _jokerManager = new TzDateTimeJokerManager(TzGridDatePicker.DateFYBegin, TzGridDatePicker.DateFYEnd);

            MinValue = fyBegin;
            MaxValue = fyEnd;

            // MinValue and MaxValue are set first so the clamp compares against the new range.
            if (oldDate < MinValue || oldDate > MaxValue)
                if (DateTime.Today > MaxValue)
                    Value = MaxValue;
                else if (DateTime.Today < MinValue)
                    Value = MinValue;
                else
                    Value = DateTime.Today;
        }

        public void SetJoker(String joker)
        {
            Joker = joker;

            locker = true;

            DateTime date;
            // Only the out date is used; GetDate's return value is ignored.
            _jokerManager.GetDate(joker, out date);
            this.m_DateTime.Value = date;

            locker = false;
        }

        void TzDateTimeJoker_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
                m_Button.PerformClick();
        }

        void m_DateTime_ValueChanged(object sender, EventArgs e)
        {
            if (!locker)
            {
                String joker = String.Empty;
                // The manager first tries to fit the current joker to the new date; if that fails,
                // a joker is built from the date with GetString. SetJoker then sets the picker
                // again under the locker.
                bool isJokerCalculated = _jokerManager.TryToChangeJoker(this.Value, Joker, ref joker);
                SetJoker(isJokerCalculated ? joker : _jokerManager.GetString(this.Value));
            }
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        void m_Button_Click(object sender, EventArgs e)
        {
            // The dialog works on its own manager and a copy of Joker; this control changes only
            // when the result is OK.
            using (TzDateTimeJokerForm form = new TzDateTimeJokerForm(_jokerManager))
            {
                form._jokerManager = new TzDateTimeJokerManager(TzGridDatePicker.DateFYBegin, TzGridDatePicker.DateFYEnd);

                form.Joker = this.Joker;
                if (form.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    this.Joker = form.Joker;

                    locker = true;
                    // The locker keeps the change handler from replacing the joker just taken from
                    // the dialog; ValueChanged is still raised.
                    this.m_DateTime.Value = form.Value;
                    locker = false;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "TzDateTimeJoker";
            this.Size = new System.Drawing.Size(150, 20);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
