/*
 * Reads image sizes and writes resized copies with System.Drawing, opening the source file only
 * for the length of each call. CustomImage and GraphicsHelper turn IUrl values into file-system
 * paths and hand them to ImageUtility.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
    /// <summary>Image size and resized copies, on System.Drawing.</summary>
    public static partial class ImageUtility
    {
        public static Size GetImageSize(string path)
        {
            // Disposing the image releases the file, which Image.FromFile keeps locked while the
            // image is open.
            using (Image image = Image.FromFile(path))
            {
                return image.Size;
            }
        }

        public static void CopyAndResizeImage(string source, string destination, Size size)
        {
            using (Image image = Image.FromFile(source))
            using (Bitmap resized = new Bitmap(size.Width, size.Height))
            {
                using (Graphics g = Graphics.FromImage(resized))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // The image is stretched to exactly size, so its aspect ratio is kept only if
                    // the given size keeps it; a zero width or height makes the Bitmap constructor
                    // throw.
                    g.DrawImage(image, 0, 0, size.Width, size.Height);
                }
                // Creates any missing folders of the destination before saving.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
                // Saved inside the using block because the fallback format is read from the
                // still-open source image.
                resized.Save(destination, FormatOf(destination, image.RawFormat));
            }
        }

        private static ImageFormat FormatOf(string path, ImageFormat fallback)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png": return ImageFormat.Png;
                case ".jpg": case ".jpeg": case ".jpe": return ImageFormat.Jpeg;
                case ".gif": return ImageFormat.Gif;
                case ".bmp": return ImageFormat.Bmp;
                case ".tif": case ".tiff": return ImageFormat.Tiff;
                // Unknown or missing extensions reuse the source's format, except MemoryBmp, which
                // has no file encoder, so PNG is used instead.
                default: return fallback.Guid == ImageFormat.MemoryBmp.Guid ? ImageFormat.Png : fallback;
            }
        }
    }

    /// <summary>An image file opened for its size.</summary>
    public partial class CustomImage : IDisposable
    {
        public CustomImage(IUrl url, bool keepOpen)
        {
            // The size is read once here and the file is closed again at once, so Dispose has
            // nothing to release.
            Size = ImageUtility.GetImageSize(url.ToFileSystemPath());
        }

        public Size Size { get; }

        public void Dispose()
        {
        }
    }

    public static partial class GraphicsHelper
    {
        public static void CopyAndResizeImage(IUrl source, IUrl destination, Size size)
        {
            ImageUtility.CopyAndResizeImage(source.ToFileSystemPath(), destination.ToFileSystemPath(), size);
        }
    }
}
