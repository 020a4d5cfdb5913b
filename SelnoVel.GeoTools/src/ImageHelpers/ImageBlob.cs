using System.Drawing;
using System.Drawing.Imaging;

namespace SelnoVel.ImageHelpers
{
    /// <summary>
    /// A bitmap that is assembled from smaller bitmaps of the same pixel format. A 24bpp blob
    /// holds red, green and blue in this byte order, as the raster files' bitmaps do
    /// (SelnoVel.DotNetEcwLib), so its lines go to a raster writer as they are.
    /// </summary>
    public class ImageBlob
    {
        private readonly Bitmap _bitmap;

        private ImageBlob(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        public static ImageBlob createNew(int width, int height, PixelFormat pixelFormat, int dpi)
        {
            Bitmap bitmap = new Bitmap(width, height, pixelFormat);
            bitmap.SetResolution(dpi, dpi);
            return new ImageBlob(bitmap);
        }

        /// <summary>
        /// Copies the bitmap's pixels into the rectangle at x/y; 24bpp pixels, which a bitmap holds
        /// as blue, green, red, are turned into red, green, blue.
        /// </summary>
        public void insertBitmap(int x, int y, int width, int height, Bitmap bitmap)
        {
            int bytesPerPixel = Image.GetPixelFormatSize(_bitmap.PixelFormat) / 8;
            BitmapData target = _bitmap.LockBits(new Rectangle(x, y, width, height), ImageLockMode.WriteOnly, _bitmap.PixelFormat);
            BitmapData source = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, _bitmap.PixelFormat);
            byte[] row = new byte[width * bytesPerPixel];
            for (int line = 0; line < height; line++)
            {
                System.Runtime.InteropServices.Marshal.Copy(source.Scan0 + line * source.Stride, row, 0, row.Length);
                if (_bitmap.PixelFormat == PixelFormat.Format24bppRgb)
                {
                    ImageUtils.swapRedAndBlue(row);
                }
                System.Runtime.InteropServices.Marshal.Copy(row, 0, target.Scan0 + line * target.Stride, row.Length);
            }
            bitmap.UnlockBits(source);
            _bitmap.UnlockBits(target);
        }

        public Bitmap getBitmap()
        {
            return _bitmap;
        }
    }
}
