// Replacement of the unserved System.Drawing.IconLib library: called members only, real work. It writes Windows .ico files:
// a SingleIcon holds images of several sizes (IconImage, kept as 32-bpp ARGB) and Save writes them as one icon, each image
// a 32-bpp DIB with its alpha channel plus a 1-bpp AND mask (set where the pixel is fully transparent). Both
// .NET Framework's and Mono's System.Drawing.Icon read this form (PNG-compressed images are not written).
namespace System.Drawing.IconLib
{
    using System.Collections.Generic;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>A set of named icons (an icon library).</summary>
    public class MultiIcon : List<SingleIcon>
    {
        /// <summary>Adds an empty icon with that name and returns it.</summary>
        public SingleIcon Add(string iconName)
        {
            if (iconName == null)
            {
                throw new ArgumentNullException(nameof(iconName));
            }

            if (this.Any(i => i.Name == iconName))
            {
                throw new ArgumentException("An icon named " + iconName + " exists already.", nameof(iconName));
            }

            var icon = new SingleIcon(iconName);
            Add(icon);
            return icon;
        }
    }

    /// <summary>One icon: images of the same picture in several sizes.</summary>
    public class SingleIcon
    {
        private readonly List<IconImage> images = new List<IconImage>();

        public SingleIcon(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        /// <summary>Adds a copy of the bitmap (at most 256 pixels each side, one image per size) as 32-bpp ARGB.</summary>
        public IconImage Add(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }

            if (bitmap.Width < 1 || bitmap.Height < 1 || bitmap.Width > 256 || bitmap.Height > 256)
            {
                throw new ArgumentException("An icon image is 1 to 256 pixels each side.", nameof(bitmap));
            }

            if (images.Any(i => i.Size == bitmap.Size))
            {
                throw new ArgumentException("The icon has an image of " + bitmap.Width + "x" + bitmap.Height + " already.", nameof(bitmap));
            }

            var image = new IconImage(bitmap);
            images.Add(image);
            return image;
        }

        /// <summary>Writes the icon in .ico form at the stream's position; the stream is left open.</summary>
        public void Save(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }

            if (images.Count == 0)
            {
                throw new InvalidOperationException("The icon has no image.");
            }

            var dibs = images.Select(i => i.ToDib()).ToList();
            using (var writer = new BinaryWriter(stream, Encoding.ASCII, true))
            {
                // ICONDIR
                writer.Write((ushort)0);
                writer.Write((ushort)1);
                writer.Write((ushort)images.Count);

                // ICONDIRENTRY per image; the data follows the directory.
                var offset = 6 + (16 * images.Count);
                for (var i = 0; i < images.Count; i++)
                {
                    var size = images[i].Size;
                    writer.Write((byte)(size.Width == 256 ? 0 : size.Width));
                    writer.Write((byte)(size.Height == 256 ? 0 : size.Height));
                    writer.Write((byte)0); // colour count: none, 32 bpp
                    writer.Write((byte)0);
                    writer.Write((ushort)1); // planes
                    writer.Write((ushort)32); // bits per pixel
                    writer.Write(dibs[i].Length);
                    writer.Write(offset);
                    offset += dibs[i].Length;
                }

                foreach (var dib in dibs)
                {
                    writer.Write(dib);
                }
            }
        }
    }

    /// <summary>One image of an icon.</summary>
    public class IconImage
    {
        internal IconImage(Bitmap source)
        {
            Image = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb);
            for (var y = 0; y < source.Height; y++)
            {
                for (var x = 0; x < source.Width; x++)
                {
                    Image.SetPixel(x, y, source.GetPixel(x, y));
                }
            }
        }

        /// <summary>The image (32-bpp ARGB).</summary>
        public Bitmap Image { get; }

        public Size Size => Image.Size;

        /// <summary>The image as an icon resource: BITMAPINFOHEADER, the BGRA pixels bottom-up, then the AND mask bottom-up.</summary>
        internal byte[] ToDib()
        {
            var width = Image.Width;
            var height = Image.Height;
            var maskStride = ((width + 31) / 32) * 4;
            var xorSize = width * height * 4;
            var andSize = maskStride * height;

            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(40); // biSize
                writer.Write(width);
                writer.Write(height * 2); // XOR and AND bitmaps together
                writer.Write((ushort)1); // biPlanes
                writer.Write((ushort)32); // biBitCount
                writer.Write(0); // BI_RGB
                writer.Write(xorSize + andSize);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);
                writer.Write(0);

                for (var y = height - 1; y >= 0; y--)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var color = Image.GetPixel(x, y);
                        writer.Write(color.B);
                        writer.Write(color.G);
                        writer.Write(color.R);
                        writer.Write(color.A);
                    }
                }

                for (var y = height - 1; y >= 0; y--)
                {
                    var row = new byte[maskStride];
                    for (var x = 0; x < width; x++)
                    {
                        if (Image.GetPixel(x, y).A == 0)
                        {
                            row[x / 8] |= (byte)(0x80 >> (x % 8));
                        }
                    }

                    writer.Write(row);
                }

                writer.Flush();
                return memory.ToArray();
            }
        }
    }
}
