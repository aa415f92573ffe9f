namespace IxtaVik
{
    /// <summary>
    /// Kinds of accounting transactions; the numbers are the transactionTypeFID values of a transaction.
    /// </summary>
    public enum TzTransactionType
    {
        Journal = 1,
        Invoice = 2,
        CreditNote = 3,
        Payment = 4
    }
}
