/*
 * Enumerates two posting kinds: normal is zero, fee is one.
 */
namespace Obbenix.Core.Common.Reconciliation.Entities
{
    public enum CamtPostingType
    {
        normal,
        fee
    }
}
