// Stand-in for iText 7's image data (iText.IO.Image): the bytes of a PNG or JPEG file.
using System.IO;

namespace iText.IO.Image
{
    public class ImageData
    {
        internal ImageData(byte[] bytes) { Bytes = bytes; }

        internal byte[] Bytes { get; }
    }

    public static class ImageDataFactory
    {
        /// <summary>Takes PNG or JPEG bytes; the format is read when the image is made an XObject.</summary>
        public static ImageData Create(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) throw new IOException("The image is empty.");
            return new ImageData(bytes);
        }
    }
}
