using System;
using System.Globalization;

namespace IxtaVik
{
    /// <summary>
    /// A control that edits or filters a TzGrid column.
    /// </summary>
    public interface IControlsInfo
    {
        bool ParseFilter(string text, ref object value, ref object minValue, ref object maxValue,
                         ref bool isEqual, ref bool isInvert, ref bool isEmpty);

        /// <summary>Called by the grid before it filters the column with this control.</summary>
        void Filtering(TzGrid grid, TzColumn column);
    }

    /// <summary>
    /// The filter of a grid column: its text, parsed by the column's control, decides which
    /// values pass. A plain value matches as a prefix, "=x" exactly, "&gt;x", "&lt;x" and
    /// "a-b" as bounds (numbers as numbers, other text ignoring case), "!" inverts, and an
    /// empty quote ("") matches empty values.
    /// </summary>
    public class TzFilterControl
    {
        public IControlsInfo Control { get; private set; }

        public virtual string Text { get { return string.Empty; } }

        public TzFilterControl(IControlsInfo control)
        {
            Control = control;
        }

        public bool Matches(object cellValue)
        {
            object value = null, min = null, max = null;
            bool isEqual = false, isInvert = false, isEmpty = false;
            if (!Control.ParseFilter(Text ?? string.Empty, ref value, ref min, ref max, ref isEqual, ref isInvert, ref isEmpty))
                return true;
            string cell = (cellValue ?? string.Empty).ToString().Trim();
            bool result;
            if (isEmpty)
                result = cell.Length == 0;
            else if (min != null || max != null)
            {
                result = true;
                if (min != null)
                {
                    int c = Compare(cell, min.ToString());
                    result = isEqual ? c >= 0 : c > 0;
                }
                if (max != null && result)
                {
                    int c = Compare(cell, max.ToString());
                    result = isEqual ? c <= 0 : c < 0;
                }
            }
            else
            {
                string text = (value ?? string.Empty).ToString();
                result = isEqual ? Compare(cell, text) == 0
                                 : cell.StartsWith(text, StringComparison.CurrentCultureIgnoreCase);
            }
            return isInvert ? !result : result;
        }

        private static int Compare(string a, string b)
        {
            decimal da, db;
            if (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out da)
                && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out db))
                return da.CompareTo(db);
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
