/*
 * Compares source with target, returning an array of comparison errors.
 */
namespace Obbenix.Core.Common.Reconciliation.Interfaces
{
    public interface IEntityComparer<TSource,TTarget>
    {
        CompareError[] Compare(TSource source, TTarget target);
    }
}
