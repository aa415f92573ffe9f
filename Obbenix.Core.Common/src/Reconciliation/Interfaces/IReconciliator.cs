/*
 * Reconciles source against target, producing an array of results.
 */
namespace Obbenix.Core.Common.Reconciliation.Interfaces
{
    public interface IReconciliator<TSource, TTarget,TResult>
    {
        TResult[] Reconcile(TSource source, TTarget target);
    }
}
