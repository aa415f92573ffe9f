using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using TordaVo.Core.DTO;

namespace TordaVo.Core.Adapters
{
    /// <summary>
    /// Finds an invoice on one page image; returns null and notes why in the log when there is none.
    /// </summary>
    public interface IExtractor
    {
        Invoice Extract(Bitmap page, StringBuilder log);
    }

    /// <summary>
    /// Turns a file into page image files; a file that already is an image is returned as it is.
    /// </summary>
    public interface IConverter
    {
        IList<string> Convert(string filePath, CancellationToken cancellationToken);
    }

    public interface IReader
    {
        Bitmap Read(string imagePath);
    }
}
