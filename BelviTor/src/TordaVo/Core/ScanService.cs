using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TordaVo.Core.Adapters;
using TordaVo.Core.DTO;

namespace TordaVo.Core
{
    /// <summary>
    /// Converts a file to page images, reads each page and runs the extractors in order; the first
    /// invoice found wins.
    /// </summary>
    public class ScanService : IScanService
    {
        private readonly IConverter _converter;
        private readonly IExtractor[] _extractors;
        private readonly IReader _reader;

        public ScanService(IConverter converter, IExtractor[] extractors, IReader reader)
        {
            _converter = converter;
            _extractors = extractors;
            _reader = reader;
        }

        public Task<ScanResult> Recognize(string filePath, ScanOptions[] options, CancellationToken cancellationToken)
        {
            return Task.Run(() =>
            {
                var log = new StringBuilder();
                var images = _converter.Convert(filePath, cancellationToken);
                try
                {
                    for (int page = 0; page < images.Count; page++)
                    {
                        using (var bitmap = _reader.Read(images[page]))
                        {
                            foreach (var extractor in _extractors)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                var invoice = extractor.Extract(bitmap, log);
                                if (invoice != null)
                                {
                                    invoice.Metadata.MetaDataSource += ", page " + (page + 1);
                                    log.AppendLine("Recognized " + invoice.InvoiceType + " on page " + (page + 1));
                                    return new ScanResult(filePath, invoice, log.ToString());
                                }
                            }
                        }
                    }
                    log.AppendLine("No invoice recognized in " + images.Count + " page(s)");
                    return new ScanResult(filePath, null, log.ToString());
                }
                finally
                {
                    foreach (var image in images)
                    {
                        if (image != filePath)
                        {
                            File.Delete(image);
                        }
                    }
                }
            }, cancellationToken);
        }
    }
}
