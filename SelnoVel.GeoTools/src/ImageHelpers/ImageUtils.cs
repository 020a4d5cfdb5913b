using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace SelnoVel.ImageHelpers
{
    public class ImageUtils
    {
        /// <summary>
        /// The image redrawn in another, not indexed, pixel format, encoded as BMP (with the
        /// encoder parameters, if any) into the stream, which is left at its start for
        /// new Bitmap(stream).
        /// </summary>
        public static void changePixelFormat(Bitmap image, EncoderParameters encoderParameters, PixelFormat pixelFormat, out MemoryStream stream)
        {
            using (Bitmap converted = new Bitmap(image.Width, image.Height, pixelFormat))
            {
                using (Graphics graphics = Graphics.FromImage(converted))
                {
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                ImageCodecInfo bmpEncoder = ImageCodecInfo.GetImageEncoders().First(codec => codec.FormatID == ImageFormat.Bmp.Guid);
                stream = new MemoryStream();
                converted.Save(stream, bmpEncoder, encoderParameters);
                stream.Position = 0;
            }
        }

        /// <summary>
        /// Swaps the first and third byte of every 3-byte pixel of a 24bpp row: a bitmap holds blue,
        /// green, red, the raster files red, green, blue.
        /// </summary>
        public static void swapRedAndBlue(byte[] row)
        {
            for (int pixel = 0; pixel + 2 < row.Length; pixel += 3)
            {
                byte first = row[pixel];
                row[pixel] = row[pixel + 2];
                row[pixel + 2] = first;
            }
        }
    }
}
