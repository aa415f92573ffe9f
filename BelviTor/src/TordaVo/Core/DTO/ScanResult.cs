namespace TordaVo.Core.DTO
{
    public class ScanResult
    {
        public ScanResult(string filePath, Invoice invoice, string log)
        {
            FilePath = filePath;
            Invoice = invoice;
            Log = log;
        }

        public string FilePath { get; }

        /// <summary>
        /// Null when nothing was recognized; Log then tells why.
        /// </summary>
        public Invoice Invoice { get; }

        public string Log { get; }

        public bool Recognized => Invoice != null;
    }
}
