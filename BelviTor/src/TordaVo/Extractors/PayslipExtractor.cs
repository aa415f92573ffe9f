using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using TordaVo.Core.Adapters;
using TordaVo.Core.DTO;
using TordaVo.Core.Parsers;

namespace TordaVo.Extractors
{
    /// <summary>
    /// Reads the payment slip's coding line by OCR and parses it. The OCR is the "tesseract"
    /// program (Debian: tesseract-ocr); where it is not installed, no payment slip is recognized
    /// and the log says so.
    /// </summary>
    public class PayslipExtractor : IExtractor
    {
        private readonly PayslipParser _parser;

        public PayslipExtractor(PayslipParser parser)
        {
            _parser = parser;
        }

        public Invoice Extract(Bitmap page, StringBuilder log)
        {
            var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            try
            {
                page.Save(image, ImageFormat.Png);
                var start = new ProcessStartInfo("tesseract", "\"" + image + "\" stdout --psm 6")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var process = Process.Start(start))
                {
                    var text = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    foreach (var line in text.Split('\n'))
                    {
                        try
                        {
                            var invoice = _parser.Parse(line);
                            if (invoice != null)
                            {
                                return invoice;
                            }
                        }
                        catch (FormatException ex)
                        {
                            log.AppendLine(ex.Message);
                        }
                    }
                    log.AppendLine("No payment slip coding line found");
                }
            }
            catch (Win32Exception)
            {
                log.AppendLine("No payment slip OCR: tesseract is not installed");
            }
            finally
            {
                File.Delete(image);
            }
            return null;
        }
    }
}
