using System;
using System.Drawing;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    /// <summary>
    /// Edits a date joker: the expression, the date it gives now, OK only while it is valid.
    /// </summary>
    public class TzDateTimeJokerForm : TzForm
    {
        public TzDateTimeJokerManager _jokerManager;

        private TzTextBox tbJoker;
        private TzLabel lblDate;
        private TzButton btnOK;

        public TzDateTimeJokerForm(TzDateTimeJokerManager manager)
            : base(false, true)
        {
            _jokerManager = manager;
            InitForm();
        }

        public string Joker
        {
            get { return tbJoker.Text.Trim(); }
            set { tbJoker.Text = value; }
        }

        public DateTime Value
        {
            get
            {
                DateTime date;
                _jokerManager.GetDate(Joker, out date);
                return date;
            }
        }

        protected override void InitForm()
        {
            base.InitForm();
            Text = "Date joker";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(330, 130);

            TzLabel lblJoker = new TzLabel { Text = "Joker", Location = new Point(10, 13), Size = new Size(60, 20) };
            tbJoker = new TzTextBox { Location = new Point(70, 10), Size = new Size(250, 20) };
            tbJoker.TextChanged += (s, e) => ShowDate();
            lblDate = new TzLabel { Location = new Point(70, 36), Size = new Size(250, 20) };
            TzLabel lblHelp = new TzLabel
            {
                Text = "T, FYB, FYE [+n|-n][D|M|Y] or dd.MM.yyyy",
                Location = new Point(10, 60), Size = new Size(310, 20), ForeColor = SystemColors.GrayText
            };
            btnOK = new TzButton { Text = "OK", Location = new Point(150, 96), Size = new Size(80, 24), DialogResult = DialogResult.OK };
            TzButton btnCancel = new TzButton { Text = "Cancel", Location = new Point(240, 96), Size = new Size(80, 24), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { lblJoker, tbJoker, lblDate, lblHelp, btnOK, btnCancel });
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ShowDate();
        }

        private void ShowDate()
        {
            DateTime date;
            bool valid = _jokerManager.GetDate(Joker, out date);
            btnOK.Enabled = valid;
            lblDate.Text = valid ? date.ToString("dddd, dd.MM.yyyy") : "(not a valid joker)";
        }
    }
}
