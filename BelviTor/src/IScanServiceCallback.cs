using System.ServiceModel;

namespace BelviTor
{
    public interface IScanServiceCallback
    {
        /// <summary>
        /// Sent once per scanned file; data and type are null when nothing was recognized.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnScan(string filePath, string invoiceData, string invoiceType, string logMessage);

        /// <summary>
        /// Returns true when the client copied the file to copyPath for the service to read.
        /// </summary>
        [OperationContract]
        bool OnFileCopyRequest(string filePath, string copyPath);

        /// <summary>
        /// Off Windows in place of OnFileCopyRequest, whose reply Mono's duplex NetTcp cannot
        /// carry: the client answers with IScanServiceContract.FileCopied(copyPath, copied).
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnFileCopyRequestOneWay(string filePath, string copyPath);

        [OperationContract(IsOneWay = true)]
        void OnScanFiles();
    }
}
