using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PDFtoImage;
using TordaVo.Core.Adapters;

namespace TordaVo.Converters
{
    /// <summary>
    /// Renders each page of a PDF to a temporary PNG file (PDFium through PDFtoImage); other files
    /// are taken as images and passed on as they are.
    /// </summary>
    public class PdfToImageFileConverter : IConverter
    {
        public IList<string> Convert(string filePath, CancellationToken cancellationToken)
        {
            if (!".pdf".Equals(Path.GetExtension(filePath), StringComparison.OrdinalIgnoreCase))
            {
                return new[] { filePath };
            }

            var pdf = File.ReadAllBytes(filePath);
            var images = new List<string>();
            try
            {
                var pages = Conversion.GetPageCount(pdf, null);
                for (int page = 0; page < pages; page++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var image = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
                    images.Add(image);
                    Conversion.SavePng(image, pdf, page, null, new RenderOptions(Dpi: 200));
                }
                return images;
            }
            catch
            {
                images.ForEach(File.Delete);
                throw;
            }
        }
    }
}
