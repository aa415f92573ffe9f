/*
 * Declares retrieval of parsed DocumentManager objects for a date range from a settings string,
 * with a cancellation token passed by the caller.
 */
using System.Collections.Generic;
using System.Threading;
using OBBENIX_ISO20022;

namespace Obbenix.Core.Application.Services.CamtReports.Reports
{
    public interface IReportRetriever
    {
        System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<DocumentManager>> GetReports( string settings, System.DateTime dateFrom, System.DateTime dateUntil, System.Threading.CancellationToken cancellationToken);
    }
    
}
