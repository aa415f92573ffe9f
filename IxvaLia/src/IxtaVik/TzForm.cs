using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxtaVik
{
    /// <summary>
    /// Base form: subclasses build their controls in InitForm and release them in DoneForm,
    /// which runs from Dispose before the child controls are disposed. Localization runs when
    /// the form loads. LoadConfig and SaveConfig keep the form's size by Name for the process.
    /// </summary>
    public class TzForm : Form
    {
        private static readonly Dictionary<string, Size> savedSizes = new Dictionary<string, Size>();
        private int textID = -1;

        private readonly bool isDialog;

        public TzForm(bool isMdiChild, bool isDialog)
        {
            this.isDialog = isDialog;
        }

        /// <summary>The text number of the caption; -1 keeps the caption as it is.</summary>
        public int TextID
        {
            get { return textID; }
            set
            {
                textID = value;
                if (value != -1)
                    Text = TzLocalization.GetText(value, Text);
            }
        }

        protected virtual void InitForm()
        {
            ShowInTaskbar = !isDialog;
        }

        protected virtual void DoneForm()
        {
        }

        protected virtual void Localization()
        {
            if (textID != -1)
                Text = TzLocalization.GetText(textID, Text);
        }

        public void LoadConfig()
        {
            Size size;
            if (!string.IsNullOrEmpty(Name) && savedSizes.TryGetValue(Name, out size))
                Size = size;
        }

        public void SaveConfig()
        {
            if (!string.IsNullOrEmpty(Name))
                savedSizes[Name] = Size;
        }

        protected override void OnLoad(EventArgs e)
        {
            Localization();
            base.OnLoad(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DoneForm();
            base.Dispose(disposing);
        }
    }
}
