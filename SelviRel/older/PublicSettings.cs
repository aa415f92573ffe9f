/*
 * Holds payment-message specification settings, instant payment settings, a synchronize flag and
 * text fields as settable properties, filled by the full constructor or by its defaults.
 */
namespace SelviRel
{
    public class PublicSettings
    {
        public SpecificationSettings Pain001Settings { get; set; }
        public SpecificationSettings CamtSettings { get; set; }
        public InstantPaymentSettings InstantPaymentSettings { get; set; }
        public bool Synchronize { get; set; }
        public TextField[] TextFields { get; set; }

        /// <summary>
        /// Defaults chain to the full constructor: synchronization on, new settings objects, and a
        /// zero-length TextFields array rather than null.
        /// </summary>
        public PublicSettings() : this(true, new SpecificationSettings(), new SpecificationSettings(), new InstantPaymentSettings(), new TextField[0])
        {
        }

        /// <summary>
        /// Arguments are stored as given, without null checks.
        /// </summary>
        public PublicSettings(bool synchronize, SpecificationSettings pain001Settings, SpecificationSettings camtSettings, InstantPaymentSettings instantPaymentSettings, TextField[] textFields)
        {
            Synchronize = synchronize;
            Pain001Settings = pain001Settings;
            CamtSettings = camtSettings;
            InstantPaymentSettings = instantPaymentSettings;
            TextFields = textFields;
        }

    }
}
