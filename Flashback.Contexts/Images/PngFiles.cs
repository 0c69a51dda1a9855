using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using Flashback.Common;

namespace Flashback.Contexts.Images
{
    public static class PngFiles
    {
        /// <summary>Stores the image as a PNG file and returns its hash.</summary>
        public static string Save(Image image, IFileDataStore dataStore, CancellationToken ct)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                // Rewound because Save leaves the position at the end, and the store reads the PNG
                // from the current position.
                stream.Position = 0;
                return dataStore.SaveFileAsync(stream, "png", ct).Result;
            }
        }
    }
}
