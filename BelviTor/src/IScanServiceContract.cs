/*
 * Declares the operations a client calls on the duplex scan service: start a batch scan with
 * options, cancel by file name, and answer a one-way copy request. Results return through the
 * callback contract.
 */
using System.ServiceModel;
using TordaVo.Core.DTO;

namespace BelviTor
{
    [ServiceContract(CallbackContract = typeof(IScanServiceCallback))]
    public interface IScanServiceContract
    {
        [OperationContract]
        void ScanFiles(string[] filePaths, ScanOptions[] options);

        [OperationContract]
        void Cancel(string fileName);

        /// <summary>
        /// The client's answer to OnFileCopyRequestOneWay.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void FileCopied(string copyPath, bool copied);
    }
}
