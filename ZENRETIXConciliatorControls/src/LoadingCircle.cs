using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ZENRETIX.Conciliator.Controls
{
    /// <summary>
    /// A busy indicator: NumberSpoke spokes between InnerCircleRadius and OuterCircleRadius around
    /// the centre, drawn in Color with fading strength; while Active, the brightest spoke moves on
    /// one place per timer tick.
    /// </summary>
    public class LoadingCircle : Control
    {
        private readonly Timer mTimer = new Timer();
        private int mOuterCircleRadius = 10;
        private int mInnerCircleRadius = 8;
        private int mNumberSpoke = 10;
        private int mSpokeThickness = 4;
        private Color mColor = Color.DarkGray;
        private int mProgress;

        public LoadingCircle()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            mTimer.Interval = 100;
            mTimer.Tick += delegate
            {
                mProgress = (mProgress + 1) % mNumberSpoke;
                Invalidate();
            };
        }

        public int OuterCircleRadius { get { return mOuterCircleRadius; } set { mOuterCircleRadius = value; Invalidate(); } }
        public int InnerCircleRadius { get { return mInnerCircleRadius; } set { mInnerCircleRadius = value; Invalidate(); } }
        public int NumberSpoke { get { return mNumberSpoke; } set { mNumberSpoke = Math.Max(1, value); mProgress = 0; Invalidate(); } }
        public int SpokeThickness { get { return mSpokeThickness; } set { mSpokeThickness = value; Invalidate(); } }
        public Color Color { get { return mColor; } set { mColor = value; Invalidate(); } }

        public bool Active
        {
            get { return mTimer.Enabled; }
            set { mTimer.Enabled = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
            PointF centre = new PointF(Width / 2f, Height / 2f);
            for (int i = 0; i < mNumberSpoke; i++)
            {
                // The spoke at mProgress is full strength; the ones behind it fade out.
                int age = (mProgress - i + mNumberSpoke) % mNumberSpoke;
                int alpha = Active ? 255 - age * 200 / mNumberSpoke : 60;
                double angle = 2 * Math.PI * i / mNumberSpoke;
                PointF from = new PointF(centre.X + (float)(mInnerCircleRadius * Math.Cos(angle)), centre.Y + (float)(mInnerCircleRadius * Math.Sin(angle)));
                PointF to = new PointF(centre.X + (float)(mOuterCircleRadius * Math.Cos(angle)), centre.Y + (float)(mOuterCircleRadius * Math.Sin(angle)));
                using (Pen pen = new Pen(Color.FromArgb(alpha, mColor), mSpokeThickness))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    e.Graphics.DrawLine(pen, from, to);
                }
            }
            base.OnPaint(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                mTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
