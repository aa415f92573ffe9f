/*
 * Makes a button that owns its own context menu and turns part of its face into a drop-down arrow.
 * The arrow is drawn and the menu can be opened only while the menu holds at least one item.
 * Adding or removing an item repaints the button, so the arrow appears or disappears with the
 * menu's contents. A left press inside a small area around the arrow opens the menu just below the
 * button; any other press goes to the normal button handling. The menu's opening and closing are
 * passed on through MenuOpening and MenuClosed.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelriDor
{
    public class TableButtonEditButton : TzButton
    {
        /// <summary>
        /// The four offsets set the arrow and its hit area, measured from the right edge and the
        /// vertical middle. For example, at Width 80 and Height 24, a press counts when X is
        /// strictly between 64 and 76 and Y is strictly between 6 and 18.
        /// </summary>
        private static int x1 = 14;
        private static int x2 = 6;
        private static int y1 = 4;
        private static int y2 = 4;
        private bool isVisibleMenu
        {
            get
            {
                return ContextMenuStrip != null && ContextMenuStrip.Items.Count > 0;
            }
        }
        /// <summary>
        /// This is a struct field whose Right value is rewritten on every read of DefaultPadding.
        /// </summary>
        private Padding padding;
        private Brush brush = Brushes.Black;

        protected override Padding DefaultPadding
        {
            get
            {
                // The right padding reserves room for the arrow whenever the menu holds an item,
                // as the arrow is drawn then.
                if (ContextMenuStrip != null && Items.Count > 0)
                    padding.Right = 5;
                else
                    padding.Right = 0;
                return padding;
            }
        }
        /// <summary>
        /// This reads ContextMenuStrip without a null check, so it relies on the menu that the
        /// constructor creates.
        /// </summary>
        public ToolStripItemCollection Items
        {
            get
            {
                return ContextMenuStrip.Items;
            }
        }

        public event CancelEventHandler MenuOpening;
        public event ToolStripDropDownClosedEventHandler MenuClosed;

        public TableButtonEditButton()
        {
            ContextMenuStrip = new TzContextMenuStrip();
            ContextMenuStrip.Opening += menu_Opening;
            ContextMenuStrip.Closed += menu_Closed;
            ContextMenuStrip.ItemAdded += menu_ItemAdded;
            ContextMenuStrip.ItemRemoved += menu_ItemRemoved;
            ContextMenuStrip.ItemClicked += menu_ItemClicked;
        }

        /// <summary>
        /// The hit test adds a 2-pixel margin around the arrow. Showing the menu at (1, Height - 1)
        /// places it along the button's bottom edge.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            if (isVisibleMenu
                && mevent.Button == MouseButtons.Left
                && mevent.X > (Width - x1 - 2)
                && mevent.X < (Width - x2 + 2)
                && mevent.Y > (Height / 2 - y1 - 2)
                && mevent.Y < (Height / 2 + y2 + 2)
                )
            {
                // A press while the menu is open does not show it again.
                if (!ContextMenuStrip.Visible)
                    ContextMenuStrip.Show(this, new Point(1, Height - 1));
            }
            else
                base.OnMouseDown(mevent);
        }

        /// <summary>
        /// The arrow is filled after the base paint so it sits on top. At 80x24 its corners are
        /// (68,11), (73,11) and (70,14).
        /// </summary>
        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            if (isVisibleMenu
                && Width > x1
                && Height > y1 + y2)
            {
                Point[] points = new Point[] {
                    new Point(Width - (x1 - 2), Height / 2 - 1),
                    new Point(Width - (x2 + 1), Height / 2 - 1),
                    new Point(Width - (x1 + x2) / 2, Height / 2 + 2),
                };
                pevent.Graphics.FillPolygon(brush, points);
            }
        }

        private void menu_Opening(object sender, CancelEventArgs e)
        {
            if (MenuOpening != null)
                MenuOpening.Invoke(sender, e);
        }

        private void menu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            if (MenuClosed != null)
                MenuClosed.Invoke(sender, e);
        }

        private void menu_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {
            // Clicking an item closes the menu with the ItemClicked reason.
            ContextMenuStrip.Close(ToolStripDropDownCloseReason.ItemClicked);
        }

        private void menu_ItemRemoved(object sender, ToolStripItemEventArgs e)
        {
            Invalidate();
        }

        /// <summary>
        /// The repaint lets OnPaint show or hide the arrow as the item count changes.
        /// </summary>
        private void menu_ItemAdded(object sender, ToolStripItemEventArgs e)
        {
            Invalidate();
        }
    }

}
