using System.Collections.Generic;

namespace ObbenixRest.Models
{
    /// <summary>
    /// A view of a collection; a filter service leaves its result in items.
    /// </summary>
    public class DataView<T>
    {
        public IList<T> items { get; set; }
    }
}
