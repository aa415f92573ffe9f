using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PelriDor
{
    /// <summary>
    /// Resolves date jokers against the fiscal year. A joker is a fixed date "dd.MM.yyyy" or a
    /// base with an optional offset: T (today), FYB (fiscal year begin) or FYE (fiscal year end),
    /// then +n or -n with the unit D (days, the default), M (months) or Y (years); for example
    /// "T", "T-1", "FYB+1M", "FYE-1Y". Letters may be lower case; spaces are ignored.
    /// </summary>
    public class TzDateTimeJokerManager
    {
        private const string DateFormat = "dd.MM.yyyy";
        private static readonly Regex relative = new Regex(@"^(T|FYB|FYE)(?:([+-]\d+)([DMY]?))?$", RegexOptions.IgnoreCase);

        private readonly DateTime fyBegin;
        private readonly DateTime fyEnd;

        public TzDateTimeJokerManager(DateTime fyBegin, DateTime fyEnd)
        {
            this.fyBegin = fyBegin.Date;
            this.fyEnd = fyEnd.Date;
        }

        /// <summary>The joker's date; false (and today) when the joker is empty or not valid.</summary>
        public bool GetDate(string joker, out DateTime date)
        {
            date = DateTime.Today;
            string text = (joker ?? string.Empty).Replace(" ", string.Empty);
            if (DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return true;
            date = DateTime.Today;
            Match m = relative.Match(text);
            if (!m.Success)
                return false;
            int n;
            if (!int.TryParse(m.Groups[2].Value.TrimStart('+'), out n))
                n = 0;
            date = Shift(Base(m.Groups[1].Value), n, m.Groups[3].Value.ToUpperInvariant());
            return true;
        }

        /// <summary>
        /// Gives the joker of the same base and unit that yields the date, e.g. "T+2" for a date
        /// two days from today when the joker was "T-1"; false when the joker has no base or its
        /// unit cannot reach the date.
        /// </summary>
        public bool TryToChangeJoker(DateTime date, string joker, ref string newJoker)
        {
            Match m = relative.Match((joker ?? string.Empty).Replace(" ", string.Empty));
            if (!m.Success)
                return false;
            string baseName = m.Groups[1].Value.ToUpperInvariant();
            string unit = m.Groups[3].Value.ToUpperInvariant();
            DateTime start = Base(baseName);
            date = date.Date;
            int n = unit == "M" ? (date.Year - start.Year) * 12 + date.Month - start.Month
                  : unit == "Y" ? date.Year - start.Year
                  : (date - start).Days;
            if (Shift(start, n, unit) != date)
                return false;
            newJoker = n == 0 ? baseName : baseName + n.ToString("+0;-0", CultureInfo.InvariantCulture) + unit;
            return true;
        }

        /// <summary>The fixed-date joker of the date.</summary>
        public string GetString(DateTime date)
        {
            return date.ToString(DateFormat, CultureInfo.InvariantCulture);
        }

        private DateTime Base(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "FYB": return fyBegin;
                case "FYE": return fyEnd;
                default: return DateTime.Today;
            }
        }

        private static DateTime Shift(DateTime date, int n, string unit)
        {
            return unit == "M" ? date.AddMonths(n) : unit == "Y" ? date.AddYears(n) : date.AddDays(n);
        }
    }
}
