/*
 * Shared gradient brushes used as window and panel backgrounds, for example the DMZWizard
 * background. Each getter builds its brush the first time it is read while its field is null, then
 * returns that same instance on later reads. A setter replaces the brush, and setting null makes
 * the next read build the default again. There are three colour schemes: a green one for host and
 * DMZ-client brushes, a yellow one for client and DMZ-auth brushes, and a black-to-grey one for
 * the detail and client-access brushes. These fields are static and shared without any locking.
 */
using System.Windows.Media;
using System.Drawing;
using Brush = System.Windows.Media.Brush;

namespace ZENRETIX.Conciliator.Configurator
{
    public static class SharedConfigInfos
    {
        /// <summary>
        /// A null field means the brush has not been built yet or was reset by its setter.
        /// </summary>
        private static Brush mHostBrush;
        private static Brush mClientBrush;
        private static Brush mDetailBrush;
        private static Brush mDMZClientBrush;
        private static Brush mDMZAuthBrush;
        private static Brush mDMZDetailBrush;
        private static Brush mClientAccessBrush;

        public static Brush HostBrush
        {
            get
            {
                if (mHostBrush == null)
                {
                    // The colours go from top (200,255,120) to bottom (215,255,190). An angle of
                    // 90 degrees in LinearGradientBrush runs the gradient vertically, from the
                    // start colour at the top to the end colour at the bottom.
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(200, 255, 120);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(215, 255, 190);

                    // The brush is built once and then reused, so every control reading HostBrush
                    // shares this instance until the setter replaces it.
                    mHostBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mHostBrush;
            }
            set
            {
                // Replacing the brush affects only later reads. Controls that already picked up
                // the old brush keep it.
                mHostBrush = value;
            }
        }

        public static Brush ClientBrush
        {
            get
            {
                if (mClientBrush == null)
                {
                    // Same construction as HostBrush but with a yellow pair, from (255,250,150) at
                    // the top to (255,250,200) at the bottom.
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(255, 250, 150);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(255, 250, 200);

                    mClientBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mClientBrush;
            }
            set
            {
                mClientBrush = value;
            }
        }

        public static Brush DetailBrush
        {
            get
            {
                if (mDetailBrush == null)
                {
                    // These HTML colour strings parse to R=G=B=0 and R=G=B=0x66, which is 102.
                    // FromRgb then makes both colours fully opaque, dropping the parsed alpha.
                    System.Drawing.Color wfColor1 = ColorTranslator.FromHtml("#ff000000");
                    System.Drawing.Color wfColor2 = ColorTranslator.FromHtml("#ff666666");
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(wfColor1.R, wfColor1.G, wfColor1.B);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(wfColor2.R, wfColor2.G, wfColor2.B);

                    // The result is a vertical gradient from black at the top to mid grey at the
                    // bottom.
                    mDetailBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mDetailBrush;
            }
            set
            {
                mDetailBrush = value;
            }
        }

        public static Brush DMZClientBrush
        {
            get
            {
                if (mDMZClientBrush == null)
                {
                    // These are the same colours as HostBrush but in a separate instance, so
                    // replacing one brush never changes the other.
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(200, 255, 120);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(215, 255, 190);

                    mDMZClientBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mDMZClientBrush;
            }
            set
            {
                mDMZClientBrush = value;
            }
        }

        public static Brush DMZAuthBrush
        {
            get
            {
                if (mDMZAuthBrush == null)
                {
                    // These are the same colours as ClientBrush, kept in their own field so the
                    // two can be replaced independently.
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(255, 250, 150);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(255, 250, 200);

                    mDMZAuthBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mDMZAuthBrush;
            }
            set
            {
                mDMZAuthBrush = value;
            }
        }

        public static Brush DMZDetailBrush
        {
            get
            {
                if (mDMZDetailBrush == null)
                {
                    // This is built the same way as DetailBrush, but as a separate instance with
                    // its own setter.
                    System.Drawing.Color wfColor1 = ColorTranslator.FromHtml("#ff000000");
                    System.Drawing.Color wfColor2 = ColorTranslator.FromHtml("#ff666666");
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(wfColor1.R, wfColor1.G, wfColor1.B);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(wfColor2.R, wfColor2.G, wfColor2.B);

                    mDMZDetailBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mDMZDetailBrush;
            }
            set
            {
                mDMZDetailBrush = value;
            }
        }

        public static Brush ClientAccessBrush
        {
            get
            {
                if (mClientAccessBrush == null)
                {
                    // This is a third copy of the black-to-grey gradient, again stored apart from
                    // the other two.
                    System.Drawing.Color wfColor1 = ColorTranslator.FromHtml("#ff000000");
                    System.Drawing.Color wfColor2 = ColorTranslator.FromHtml("#ff666666");
                    System.Windows.Media.Color topColor = System.Windows.Media.Color.FromRgb(wfColor1.R, wfColor1.G, wfColor1.B);
                    System.Windows.Media.Color bottomColor = System.Windows.Media.Color.FromRgb(wfColor2.R, wfColor2.G, wfColor2.B);

                    mClientAccessBrush = new LinearGradientBrush(topColor, bottomColor, 90);
                }

                return mClientAccessBrush;
            }
            set
            {
                mClientAccessBrush = value;
            }
        }
    }
}
