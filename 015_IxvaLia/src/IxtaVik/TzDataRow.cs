using System.Collections.Generic;

namespace IxtaVik
{
    public delegate void NullEventHandler();

    /// <summary>A data record identified by its ID.</summary>
    public class TzDataRow
    {
        public int ID { get; set; }
    }

    /// <summary>A list of data records.</summary>
    public class TzDataTable : List<TzDataRow>
    {
    }
}
