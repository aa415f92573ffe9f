using System;

namespace IxtaVik
{
    /// <summary>
    /// The fiscal year that date pickers and date jokers work in; the calendar year by default.
    /// </summary>
    public static class TzGridDatePicker
    {
        public static DateTime DateFYBegin { get; set; } = new DateTime(DateTime.Today.Year, 1, 1);
        public static DateTime DateFYEnd { get; set; } = new DateTime(DateTime.Today.Year, 12, 31);
    }
}
