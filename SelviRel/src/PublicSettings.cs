/*
 * Groups user-level options: specification versions for pain.001 and camt messages, instant
 * payment options, a sync flag and text fields. EBICSServerManager reads Pain001Settings and
 * CamtSettings to pick message versions when auto-detection is on.
 */
using System.Xml.Serialization;
using OBBENIX_ISO20022;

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
        /// Defaults: synchronize on, both specifications at CHV3, default instant payment settings
        /// and an empty text field array.
        /// </summary>
        public PublicSettings() : this(true, new SpecificationSettings(), new SpecificationSettings(), new InstantPaymentSettings(), new TextField[] { })
        {
        }

        public PublicSettings(bool synchronize,
            SpecificationSettings pain001Settings,
            SpecificationSettings camtSettings,
            InstantPaymentSettings instantPaymentSettings,
            TextField[] textFields)
        {
            Synchronize = synchronize;
            Pain001Settings = pain001Settings;
            CamtSettings = camtSettings;
            InstantPaymentSettings = instantPaymentSettings;
            TextFields = textFields;
        }
    }

    public class InstantPaymentSettings
    {
        /// <summary>
        /// Defaults: supported, amount limit 20000, batch booking supported, UseItp off.
        /// </summary>
        public InstantPaymentSettings() : this(true, 20000, true, false)
        {
        }

        public InstantPaymentSettings(bool supported, decimal amountLimit, bool batchBookingSupported, bool useItp)
        {
            Supported = supported;
            AmountLimit = amountLimit;
            BatchBookingSupported = batchBookingSupported;
            UseItp = useItp;
        }
        
        public bool Supported { get; set; }

        public decimal AmountLimit { get; set; }
        
        public bool BatchBookingSupported { get; set; }

        public bool UseItp { get; set; }
    }

    public class SpecificationSettings
    {
        public SpecificationSettings() : this(SpecificationVersion.CHV3)
        {
        }
        public SpecificationSettings(SpecificationVersion specificationVersion)
        {
            SpecificationVersion = specificationVersion;
            // Every new instance starts with null here, a third state besides true and false.
            Synchronize = null;
        }

        public SpecificationVersion SpecificationVersion { get; set; }

        public bool? Synchronize { get; set; }
    }

    public static class DefaultTextFields
    {
        /// <summary>
        /// Builds a new array on each read, so changing one result does not affect later reads.
        /// </summary>
        public static TextField[] TextFields => new TextField[] { TextField.PartyName, TextField.RemittanceInfo, TextField.ReferenceNumber };
    }
}
