using System.Drawing;
using System.IO;
using TordaVo.Core.Adapters;

namespace TordaVo.Readers
{
    public class BitmapReader : IReader
    {
        /// <summary>
        /// Loads the image into memory, so the file is not held open while the page is scanned.
        /// </summary>
        public Bitmap Read(string imagePath)
        {
            using (var stream = new MemoryStream(File.ReadAllBytes(imagePath)))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }
    }
}
