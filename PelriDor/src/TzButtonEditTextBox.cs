/*
 * A text box for a TzButtonEdit in which the Up and Down keys and the mouse wheel move the
 * parent's selection instead of the caret.
 */
using System.Windows.Forms;

namespace PelriDor
{
    public class TzButtonEditTextBox : TzTextBox
    {
        private TzButtonEdit m_parent;

        public TzButtonEditTextBox(TzButtonEdit parent)
        {
            this.m_parent = parent;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up:
                    m_parent.SelectPrevItem();
                    // Returning true marks the key as handled, so the text box does not also act
                    // on it.
                    return true;
                case Keys.Down:
                    m_parent.SelectNextItem();
                    return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // A positive delta (wheel turned away from the user) selects the previous item; zero
            // or negative selects the next one.
            if (e.Delta > 0)
                m_parent.SelectPrevItem();
            else
                m_parent.SelectNextItem();
        }
    }
}
