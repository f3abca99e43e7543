/*
 * Returns the bytes of an icon embedded in this assembly, looked up by the given name plus ".svg".
 * Each call copies the resource stream afresh, and a name with no such resource throws
 * ArgumentException.
 */
using System;
using System.IO;

namespace PdfGraphicLayers.Resources
{
    /// <summary>
    /// The plug-in's own icons, embedded as "&lt;name&gt;.svg" from Resources/Icons.
    /// </summary>
    public sealed class ImageSources
    {
        public static ImageSources Instance { get; } = new ImageSources();

        public byte[] GetIcon(string name)
        {
            using (var stream = typeof(ImageSources).Assembly.GetManifestResourceStream(name + ".svg") ?? throw new ArgumentException("No icon " + name, nameof(name)))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
