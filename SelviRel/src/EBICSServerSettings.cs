using System;
using System.IO;
using System.Xml.Serialization;
using ObbenixBCL.EBICS;
using ObbenixBCL.EBICS.Keys;

namespace SelviRel
{
    /// <summary>
    /// Per-bank EBICS settings; order types can be changed per bank, while file formats are
    /// read-only defaults.
    /// </summary>
    public class EBICSServerSettings : EBICSBankSettings, IBCServerSettings
    {
        #region Constants
        /// <summary>
        /// RSA key size in bits used when no other size is given.
        /// </summary>
        public const int DEFAULT_KEY_SIZE = 2048;
        public static int ID = -1;
        #endregion
        #region Properties
        public string BankName { get; set; }

        /// <summary>
        /// Key digests kept for comparison with the bank's published keys.
        /// </summary>
        public string AuthorizationPublicKeyDigest { get; set; }
        public string EncryptionPulbicKeyDigest { get; set; }

        public string AuthorizationPublicKeyDigest_V3 { get; set; }
        public string EncryptionPulbicKeyDigest_V3 { get; set; }
        #endregion
        #region Order types
        /// <summary>
        /// Banks can implement different Order Type for this case we need to possibility to use different order types.
        /// Default pain.001 order type is "XE2"
        /// </summary>
        public string pain001OrderType { get; set; } = "XE2";
        /// <summary>
        /// Banks can implement different Order Type for this case we need to possibility to use different order types.
        /// Default pain.008 order type is "XE3"
        /// </summary>
        public string pain008OrderType { get; set; } = "XE3";
        /// <summary>
        /// Banks can implement different Order Type for this case we need to possibility to use different order types.
        /// Default pain.002 order type is "Z01"
        /// </summary>
        public string pain002OrderType { get; set; } = "Z01";
        /// <summary>
        /// Banks can implement different Order Type for this case we need to possibility to use different order types.
        /// Default camt.53 order type is "Z53"
        /// </summary>
		public string camt53OrderType { get; set; } = "Z53";
        /// <summary>
        /// Banks can implement different Order Type for this case we need to possibility to use different order types.
        /// Default camt.54 order type is "Z54"
        /// </summary>
        public string camt54OrderType { get; set; } = "Z54";
        #endregion
        #region File formats
        /// <summary>
        /// Banks can implement different EBICS file format for particular pain.001 file type
        /// Default file format is "pain.001"
        /// </summary>
        public string pain001FileFormat { get; } = "pain.001";
        /// <summary>
        /// Banks can implement different EBICS file format for particular pain.008 file type
        /// Default file format is "pain.008"
        /// </summary>
        public string pain008FileFormat { get; } = "pain.008";
        /// <summary>
        /// Banks can implement different EBICS file format for particular pain.002 file type
        /// Default file format is "pain.002"
        /// </summary>
        public string pain002FileFormat { get; } = "pain.002";
        /// <summary>
        /// Banks can implement different EBICS file format for particular camt.053 file type
        /// Default file format is "camt.053"
        /// </summary>
        public string camt53FileFormat { get; } = "camt.053";
        /// <summary>
        /// Banks can implement different EBICS file format for particular camt.054 file type
        /// Default file format is "camt.054"
        /// </summary>
        public string camt54FileFormat { get; } = "camt.054";
        #endregion
        #region OrderParams
        /// <summary>
        /// Full set of params to work with banks implemented download order params in IBankOrderType(needs for V25)
        /// </summary>
        public ServiceParams Pain001ServiceParams { get; set; } = new ServiceParams("MCT" , "CH", string.Empty, "pain.001", "03", string.Empty);
        /// <summary>
        /// When true, the version "03" below is replaced by one derived from the pain.001
        /// specification setting.
        /// </summary>
        public bool AutoDetectPain001Params { get; set; } = true;

        /// <summary>
        /// Full set of params to work with banks implemented download order params in IBankOrderType(needs for V25)
        /// </summary>
        public ServiceParams Pain002ServiceParams { get; set; } = new ServiceParams("PSR", "CH", string.Empty, "pain.002", "03", "ZIP");
        /// <summary>
        /// When true, the version follows the pain.001 setting, not a pain.002 one.
        /// </summary>
        public bool AutoDetectPain002Params { get; set; } = true;

        /// <summary>
        /// Full set of params to work with banks implemented download order params in IBankOrderType(needs for V25)
        /// </summary>
        public ServiceParams Pain008ServiceParams { get; set; } = new ServiceParams("SDD", "CH", string.Empty, "pain.008", "02", string.Empty);
        /// <summary>
        /// When true, the version always becomes "08", whatever is configured.
        /// </summary>
        public bool AutoDetectPain008Params { get; set; } = true;

        /// <summary>
        /// Full set of params to work with banks implemented download order params in IBankOrderType(needs for V25)
        /// </summary>
        public ServiceParams Camt053ServiceParams { get; set; } = new ServiceParams("EOP", "CH", string.Empty, "camt.053", "04", "ZIP");
        /// <summary>
        /// When true, the version comes from the camt specification setting: "08" from CHV3_9 on,
        /// else "04".
        /// </summary>
        public bool AutoDetectCamt053Params { get; set; } = true;

        /// <summary>
        /// Full set of params to work with banks implemented download order params in IBankOrderType(needs for V25)
        /// </summary>
        public ServiceParams Camt054ServiceParams { get; set; } = new ServiceParams("REP", "CH", string.Empty, "camt.054", "04", "ZIP");
        /// <summary>
        /// Shares the camt setting with camt.053, so both always switch version together.
        /// </summary>
        public bool AutoDetectCamt054Params { get; set; } = true;
        #endregion
        #region Implementation
        /// <summary>
        /// Each call returns a new, unconnected manager.
        /// </summary>
        public IBCManager CreateManager()
        {
            return new EBICSServerManager();
        }
        #endregion
        #region Object overrides
        public override string ToString()
        {
            return "EBICS Bank Settings";
        }
        #endregion
    }
}
