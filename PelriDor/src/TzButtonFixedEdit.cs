/*
 * Variant that sets FixedButton before base setup, so the button keeps its pixel width when the
 * control resizes.
 */
using System.Drawing.Text;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    public class TzButtonFixedEdit : TzButtonEdit
    {
        protected override void InitControl()
        {
            FixedButton = true;
            base.InitControl();
        }
    }
    
}
