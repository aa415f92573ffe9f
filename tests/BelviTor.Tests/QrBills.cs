using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SkiaSharp;
using ZXing;
using ZXing.QrCode;

namespace BelviTor.Tests
{
    /// <summary>
    /// Writes a QR-bill's QR code into a PNG and into a one-page PDF.
    /// </summary>
    static class QrBills
    {
        public const string Iban = "CH4431999123000889012";
        public const string Reference = "210000000003139471430009017";
        public const string Payload = "SPC\n0200\n1\n" + Iban + "\nS\nRobert Schneider AG\nRue du Lac\n1268\n2501\nBiel\nCH\n"
            + "\n\n\n\n\n\n\n1949.75\nCHF\nS\nPia-Maria Rutschmann-Schnyder\nGrosse Marktgasse\n28\n9400\nRorschach\nCH\n"
            + "QRR\n" + Reference + "\nOrder of 15 June 2020\nEPD";

        public static string WritePng(string path, string payload = Payload)
        {
            var writer = new BarcodeWriter
            {
                Format = BarcodeFormat.QR_CODE,
                Options = new QrCodeEncodingOptions { Width = 300, Height = 300, CharacterSet = "UTF-8" }
            };
            using (var bitmap = writer.Write(payload))
            {
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static string WriteBlankPng(string path)
        {
            using (var bitmap = new Bitmap(300, 300))
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public const string CodingLine = "0100003949753>210000000003139471430009017+ 010001628>";

        /// <summary>A payment slip's coding line, for the OCR.</summary>
        public static string WriteSlipPng(string path)
        {
            using (var bitmap = new Bitmap(1400, 120))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans Mono", 20))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(CodingLine, font, Brushes.Black, 40, 40);
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>An A4 page with the QR code at its lower left, as on a payment part.</summary>
        public static string WritePdf(string path)
        {
            var png = WritePng(path + ".png");
            using (var image = SKBitmap.Decode(png))
            using (var stream = File.Create(path))
            using (var document = SKDocument.CreatePdf(stream))
            {
                var canvas = document.BeginPage(595, 842);
                canvas.DrawBitmap(image, new SKRect(190, 600, 330, 740));
                document.EndPage();
                document.Close();
            }
            File.Delete(png);
            return path;
        }
    }
}
