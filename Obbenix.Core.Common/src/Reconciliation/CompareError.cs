namespace Obbenix.Core.Common.Reconciliation
{
    /// <summary>
    /// One difference that an IEntityComparer or IRule finds between a source and a target.
    /// </summary>
    public class CompareError
    {
    }
}
