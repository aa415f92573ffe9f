using System;
using System.Threading.Tasks;
using ObbenixBCL.EBICS;
using ObbenixBCL.EBICS.Keys;

namespace SelviRel
{
    /// <summary>
    /// Bank server communication manager
    /// </summary>
    public interface IBCManager : IDisposable
    {
        /// <summary>
        /// Connect to Bank Server
        /// </summary>
        IBCResult Connect(IBCServerSettings settings, PublicSettings publicSettings);
        /// <summary>
        /// Interface members below have no documentation of their own; see the implementing
        /// manager.
        /// </summary>
        IBCResult Disconnect();
        bool IsConnected { get; }
        /// <summary>
        /// Downloads one order per type in request.Managers.
        /// </summary>
        Task<IBCResponse> GetFilesRequestAsync(IBCRequest request);
        /// <summary>
        /// Uploads every file in request.RequestContent.
        /// </summary>
        Task<IBCResponse> SendFilesRequestAsync(IBCRequest request);
    }
}
