using System.Threading;
using System.Threading.Tasks;
using TordaVo.Core.DTO;

namespace TordaVo.Core
{
    public interface IScanService
    {
        Task<ScanResult> Recognize(string filePath, ScanOptions[] options, CancellationToken cancellationToken);
    }
}
