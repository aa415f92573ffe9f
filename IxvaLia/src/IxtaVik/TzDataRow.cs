namespace IxtaVik
{
    public delegate void NullEventHandler();

    /// <summary>A data record identified by its ID.</summary>
    public class TzDataRow
    {
        public int ID { get; set; }
    }

    /// <summary>A table of data records; TzButtonEdit.ImportFromTable takes one.</summary>
    public class TzDataTable
    {
    }
}
