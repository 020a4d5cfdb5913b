using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SelnoVel.DotNetEcwLib;
using SelnoVel.ImageHelpers;
using SelnoVel.Interfaces;

namespace SelnoVel.TileCache
{
    /// <summary>
    /// The 256 x 256 pixel tiles of one raster file at one zoom level, cut at the tile grid of the
    /// map descriptor and encoded as PNG.
    /// </summary>
    public class EcwTileCache : ITileCache
    {
        private readonly EcwFileReader _ecwFileReader;
        private IZoomLevel _zoomLevel;
        private IMapSourceDescriptor _mapDescriptor;

        public EcwTileCache(EcwFileReader ecwFileReader)
        {
            _ecwFileReader = ecwFileReader;
        }

        public void setZoomLevel(IZoomLevel zoomLevel)
        {
            _zoomLevel = zoomLevel;
        }

        public void setMapDescriptor(IMapSourceDescriptor mapDescriptor)
        {
            _mapDescriptor = mapDescriptor;
        }

        public byte[] getTile(int xMapSeq, int yMapSeq)
        {
            int size = _mapDescriptor.xPixelIn;
            double left = _mapDescriptor.getXCoordByMapSeq(size, xMapSeq, _zoomLevel);
            double top = _mapDescriptor.getYCoordByMapSeq(size, yMapSeq + 1, _zoomLevel);
            int posX = Convert.ToInt32(Math.Round((left - _ecwFileReader.originX) / _ecwFileReader.cellIncrementX));
            int posY = Convert.ToInt32(Math.Round((top - _ecwFileReader.originY) / _ecwFileReader.cellIncrementY));
            using (Bitmap tile = _ecwFileReader.GetBitmap(size, size, posX, posY))
            using (MemoryStream png = new MemoryStream())
            {
                if (tile.PixelFormat == PixelFormat.Format24bppRgb)
                {
                    swapRedAndBlue(tile);
                }
                tile.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// The reader's bitmaps hold red, green, blue in this byte order; a bitmap to be encoded
        /// holds them the other way round.
        /// </summary>
        private static void swapRedAndBlue(Bitmap bitmap)
        {
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            byte[] row = new byte[bitmap.Width * 3];
            for (int y = 0; y < bitmap.Height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                ImageUtils.swapRedAndBlue(row);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bitmap.UnlockBits(data);
        }
    }
}
