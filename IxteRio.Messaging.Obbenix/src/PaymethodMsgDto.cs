using System.ComponentModel.DataAnnotations;
using System.ComponentModel;

namespace IxteRio.Messaging.Obbenix
{
    /// <summary>
    /// Does not derive from IxteRioMsgDtoBase and is only used nested inside SupplierMsgDto.
    /// </summary>
    [Description("Value DTO (immutable) which represents a specific payment method in Obbenix.")]
    public class PaymethodMsgDto
    {
        [Required]
        [Description("Paymethod name, e.g. IBAN-CHF, MANUELL-CHF, etc")]
        public string Name { get; set; }
        
        [Required]
        [Description("The account code of the payment method used in the accounting application. " +
                     "(For debtors it is usually the Debitorensammelkonto [1100], for creditors " +
                     "usually the Kreditorensammelkonto [2000]. If you have multiple currencies, " +
                     "you may ONE of these accounts per currency.)")]
        public string SummaryAccountCode { get; set; }
        
        /// <summary>
        /// Marked Required yet empty for debtors, so an empty string must pass while null is
        /// rejected.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        [Description("The IBAN of the creditor. (Empty for debtors.)")]
        public string CreditorIban { get; set; }

        /// <summary>
        /// Usually Lsv or Manual for debtors and Esr or Iban for creditors; sent as its numeric
        /// value, so the values in the enum must not change.
        /// </summary>
        [Required]
        [Description("Obbenix paymenthod type. (usually for debtors this will be ObbenixPaymethodType.LSV " +
                     "or ObbenixPaymethodType.Manual, for creditors it is typically " +
                     "ObbenixPaymethodType.Esr or ObbenixPaymethodType.Iban)")]
        public ObbenixPaymethodType ObbenixPaymethodType { get; set; }
        
        /// <summary>
        /// Not Required, since the description allows null or an empty string when there is no
        /// clearing number.
        /// </summary>
        [Description("A country specific bank identification number, in CH it is the Clearing Number, in Germany BLZ " +
                     "etc. Required for some payment methods in Obbenix (Creditors only). NULL or empty if it is " +
                     "not used.")]
        public string ClearingNumber { get; set; }
        
        [Required]
        [Description("The NAME of the INTERNAL bank account used for this paymethod, e.g. 'My CHF KK UBS'")]
        public string InternalBankAccountName { get; set; }
    }

    /// <summary>
    /// The numbers are the codes used by Obbenix, not positions in the list; they must match its
    /// payment method types.
    /// </summary>
    [Description("OBBENIX Paymethod Type (usually for debtors this will be 5 or 6, for creditors it " +
                 "is typically 1 or 9).")]
    public enum ObbenixPaymethodType
    {
        Esr = 1, // Bezahlung über Post-ESR
        RoterEsBank = 2, // Bezahlung über roten-ES wird über REF-Nr. zugeordnet.
        RoterEsPost = 3, // Bezahlung über roten-ES wird über REF-Nr. zugeordnet.
        RoterEsTreuhand = 4, // Bezahlung über roten-ES wird über REF-Nr. zugeordnet.
        Lsv = 5, // Bezahlung durch Lastschriftverfahren
        Manual = 6, // Manuelle Zuordnung
        Postmandant = 7, // Bezahlung durch Bank (Postmandat)
        Fremdwaehrung = 8, // Bezahlung in Fremdwährung
        Iban = 9, // Bezahlung per IBAN
        Sepa = 10 // Bezahlung per SEPA
    }

    /// <summary>
    /// The values start at 2, so an unset field (0) is neither Debtor nor Creditor.
    /// </summary>
    [Description("OBBENIX Paymethod Person Role (usually debtor or creditor).")]
    public enum ObbenixPaymethodPersonRole
    {
        Debtor = 2,
        Creditor = 3
    }
}
