using System.Drawing;
using System.Text;
using TordaVo.Core.Adapters;
using TordaVo.Core.DTO;
using TordaVo.Core.Parsers;
using ZXing;
using ZXing.Common;

namespace TordaVo.Extractors
{
    /// <summary>
    /// Decodes the QR codes on a page (ZXing) and returns the first that is a QR-bill.
    /// </summary>
    public class QrBillExtractor : IExtractor
    {
        private readonly QrBillParser _parser;

        public QrBillExtractor(QrBillParser parser)
        {
            _parser = parser;
        }

        public Invoice Extract(Bitmap page, StringBuilder log)
        {
            var reader = new BarcodeReader
            {
                AutoRotate = true,
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    CharacterSet = "UTF-8",
                    PossibleFormats = new[] { BarcodeFormat.QR_CODE }
                }
            };
            var results = reader.DecodeMultiple(page);
            if (results == null)
            {
                log.AppendLine("No QR code found");
                return null;
            }
            foreach (var result in results)
            {
                try
                {
                    return _parser.Parse(result.Text);
                }
                catch (System.FormatException ex)
                {
                    log.AppendLine(ex.Message);
                }
            }
            return null;
        }
    }
}
