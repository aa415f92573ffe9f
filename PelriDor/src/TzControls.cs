using System;
using System.Windows.Forms;
using IxtaVik;

namespace PelriDor
{
    // The library's thin Windows Forms controls: a TextID sets the text through TzLocalization
    // (-1 keeps the text as it is).

    public class TzButton : Button
    {
        private int textID = -1;

        public string TooltipText { get; set; } = string.Empty;

        public int TextID
        {
            get { return textID; }
            set { textID = value; if (value != -1) Text = TzLocalization.GetText(value, Text); }
        }
    }

    public class TzLabel : Label
    {
        private int textID = -1;

        public string TooltipText { get; set; } = string.Empty;

        public int TextID
        {
            get { return textID; }
            set { textID = value; if (value != -1) Text = TzLocalization.GetText(value, Text); }
        }
    }

    public class TzTextBox : TextBox
    {
    }

    public class TzContextMenuStrip : ContextMenuStrip
    {
    }

    public class TzToolStrip : ToolStrip
    {
    }

    public class TzStatusStrip : StatusStrip
    {
    }

    public class TzToolStripStatusLabel : ToolStripStatusLabel
    {
    }

    public class TzToolStripButton : ToolStripButton
    {
        private int textID = -1;

        public int TextID
        {
            get { return textID; }
            set { textID = value; if (value != -1) Text = TzLocalization.GetText(value, Text); }
        }
    }

    public class TzMenuItem : ToolStripMenuItem
    {
        private int textID = -1;

        public int TextID
        {
            get { return textID; }
            set { textID = value; if (value != -1) Text = TzLocalization.GetText(value, Text); }
        }
    }

    /// <summary>A panel with a sunken 3D border.</summary>
    public class Panel3D : Panel
    {
        public Panel3D()
        {
            BorderStyle = BorderStyle.Fixed3D;
        }
    }

    /// <summary>Where TzButtonEdit puts its button.</summary>
    public enum TzButtonEditStyle
    {
        ButtonRight,
        ButtonLeft
    }

    /// <summary>A value that a TableButtonEdit shows or hands on.</summary>
    public interface ITableButtonEditValue
    {
    }

    /// <summary>The filter of a grid column edited with a TzButtonEdit: its text is the edit's text.</summary>
    public class TzButtonEditFilter : TzFilterControl
    {
        public TzButtonEditFilter(TzButtonEdit edit)
            : base(edit)
        {
        }

        public override string Text
        {
            get { return ((TzButtonEdit)Control).EditText; }
        }
    }

    /// <summary>
    /// A short date picker with a range (MinValue, MaxValue) and a read-only state. A value
    /// outside the range is moved into it, unless AllowSetValueBeyondMinimumMaximumValues is
    /// set, in which case the range widens to take it.
    /// </summary>
    public class TzDateTimePicker : DateTimePicker
    {
        public TzDateTimePicker()
        {
            Format = DateTimePickerFormat.Short;
        }

        public bool AllowSetValueBeyondMinimumMaximumValues { get; set; }

        public bool ReadOnly
        {
            get { return !Enabled; }
            set { Enabled = !value; }
        }

        public DateTime MinValue
        {
            get { return MinDate; }
            set { MinDate = Fit(value); }
        }

        public DateTime MaxValue
        {
            get { return MaxDate; }
            set { MaxDate = Fit(value); }
        }

        public new DateTime Value
        {
            get { return base.Value; }
            set
            {
                DateTime date = Fit(value);
                if (AllowSetValueBeyondMinimumMaximumValues)
                {
                    if (date < MinDate) MinDate = date;
                    if (date > MaxDate) MaxDate = date;
                }
                else if (date < MinDate)
                    date = MinDate;
                else if (date > MaxDate)
                    date = MaxDate;
                base.Value = date;
            }
        }

        private static DateTime Fit(DateTime date)
        {
            if (date < MinimumDateTime) return MinimumDateTime;
            if (date > MaximumDateTime) return MaximumDateTime;
            return date;
        }
    }
}
