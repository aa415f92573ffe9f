namespace SelviRel
{
    /// <summary>
    /// Text fields of a payment that PublicSettings.TextFields selects.
    /// </summary>
    public enum TextField
    {
        PartyName,
        RemittanceInfo,
        ReferenceNumber
    }
}
