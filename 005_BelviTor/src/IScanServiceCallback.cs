using System.ServiceModel;

namespace BelviTor
{
    public interface IScanServiceCallback
    {
        /// <summary>
        /// Sent once per scanned file; data and type are null when nothing was recognized.
        /// </summary>
        [OperationContract]
        void OnScan(string filePath, string invoiceData, string invoiceType, string logMessage);

        /// <summary>
        /// Returns true when the client copied the file to copyPath for the service to read.
        /// </summary>
        [OperationContract]
        bool OnFileCopyRequest(string filePath, string copyPath);

        [OperationContract]
        void OnScanFiles();
    }
}
