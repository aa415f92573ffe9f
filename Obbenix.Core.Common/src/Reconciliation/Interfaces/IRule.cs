/*
 * Verifies a source and target pair using an error array.
 */
namespace Obbenix.Core.Common.Reconciliation.Interfaces
{
    public interface IRule<TSource,TTarget>
    {
        bool Verify(TSource source, TTarget target, CompareError[] errors);
    }
}
