/*
 * Declares three checks on postings: comparing a source posting with a target posting, analyzing a
 * result posting on its own, and checking a result posting's balance, each yielding posting
 * errors.
 */
using System.Collections.Generic;
using Obbenix.Core.Application.Services.Accounting.Synchronization.Entities;
using Obbenix.Core.Common.DTO.Accounting.Synchronization;

namespace Obbenix.Core.Application.Services.Accounting.Synchronization
{
    public interface IPostingAnalyzer
    {
        IEnumerable<IPostingError> Compare(ISourcePosting sourcePosting, ITargetPosting targetPosting);

        IEnumerable<IPostingError> AnalyzeResultPosting(IResultPosting resultPosting);

        IEnumerable<IPostingError> CompareBalance(IResultPosting resultPosting);
    }
}
