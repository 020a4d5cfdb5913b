using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using OSGeo.GDAL;
using OSGeo.OSR;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.DotNetEcwLib
{
    /// <summary>
    /// Reads a raster file that GDAL opens (JPEG 2000, and the .ecw files written here, which are
    /// GeoTIFF): its geometry, EPSG code and windows of its pixels as bitmaps.
    /// </summary>
    public class EcwFileReader : EcwFileBase
    {
        // Pixel size at zoom level 1 of the web map tiles: 20037508.34 m / 256.
        private const double ZOOM_LEVEL_1_PIXEL_SIZE = 20037508.342789244 / 256;
        private Dataset _dataset;

        private EcwFileReader(string file, Dataset dataset)
        {
            fileName = file;
            _dataset = dataset;
            sizeX = dataset.RasterXSize;
            sizeY = dataset.RasterYSize;
            bands = dataset.RasterCount;
            double pixelSizeX, pixelSizeY, x, y;
            GdalHelper.readTransformationData(dataset, out x, out y, out pixelSizeX, out pixelSizeY);
            originX = x;
            originY = y;
            cellIncrementX = pixelSizeX;
            cellIncrementY = pixelSizeY;

            string wkt = dataset.GetProjectionRef();
            SpatialReference srs = new SpatialReference(wkt);
            srs.AutoIdentifyEPSG();
            int code;
            epsg = int.TryParse(srs.GetAuthorityCode(null), out code) ? code : 0;
            // GDAL's programs write the web Mercator of a proj4 definition without its code.
            string proj4;
            srs.ExportToProj4(out proj4);
            if (epsg == Proj4.EPSG_CODE_WEB_MERCATOR || (epsg == 0 && proj4 == Proj4.getProj4String(Proj4.EPSG_CODE_GOOGLE_MAPS)))
            {
                epsg = Proj4.EPSG_CODE_GOOGLE_MAPS;
            }
            cellSizeUnits = wkt.StartsWith("GEOGCS") || wkt.StartsWith("GEOGCRS") ? CellSizeUnits.ECW_CELL_UNITS_DEGREES : CellSizeUnits.ECW_CELL_UNITS_METERS;
        }

        /// <summary>
        /// Null when GDAL can't open the file.
        /// </summary>
        public static EcwFileReader Create(string file)
        {
            Dataset dataset;
            try
            {
                dataset = GdalHelper.createDataset(file, Access.GA_ReadOnly);
            }
            catch (Exception)
            {
                // GdalHelper throws where GDAL can't open an existing file.
                return null;
            }
            return dataset == null ? null : new EcwFileReader(file, dataset);
        }

        public double leftX { get { return originX; } }
        public double upperY { get { return originY; } }
        public double rightX { get { return originX + sizeX * cellIncrementX; } }
        public double lowerY { get { return originY + sizeY * cellIncrementY; } }

        /// <summary>
        /// The common cell size, or 0 when the cells aren't square.
        /// </summary>
        public double cellIncrement
        {
            get
            {
                double x = Math.Abs(cellIncrementX);
                return Math.Abs(x - Math.Abs(cellIncrementY)) <= x * 1e-9 ? x : 0;
            }
        }

        /// <summary>
        /// The web map zoom level whose pixel size, 20037508.34 m / (2^(level-1) * 256), is the
        /// nearest to the cell size.
        /// </summary>
        public int GetZoomLevel()
        {
            return 1 + Convert.ToInt32(Math.Log(ZOOM_LEVEL_1_PIXEL_SIZE / cellIncrement, 2));
        }

        /// <summary>
        /// Whether the cell size is a web map zoom level's pixel size (within 0.1 %).
        /// </summary>
        public bool HasMobacZoomLevel()
        {
            double levelPixelSize = ZOOM_LEVEL_1_PIXEL_SIZE / Math.Pow(2, GetZoomLevel() - 1);
            return cellIncrement != 0 && Math.Abs(cellIncrement - levelPixelSize) <= levelPixelSize * 0.001;
        }

        public string toString()
        {
            return string.Format(CultureInfo.InvariantCulture, "File={0}, EPSG={1}, Size={2}x{3}, Bands={4}, Origin={5}/{6}, CellIncrement={7}/{8}",
                fileName, epsg, sizeX, sizeY, bands, originX, originY, cellIncrementX, cellIncrementY);
        }

        public bool isOverlapping(EcwFileReader other)
        {
            return leftX < other.rightX && other.leftX < rightX && lowerY < other.upperY && other.lowerY < upperY;
        }

        /// <summary>
        /// The common area of both rasters; false when they don't overlap.
        /// </summary>
        public bool getIntersection(EcwFileReader other, out double minX, out double maxX, out double minY, out double maxY)
        {
            minX = Math.Max(leftX, other.leftX);
            maxX = Math.Min(rightX, other.rightX);
            minY = Math.Max(lowerY, other.lowerY);
            maxY = Math.Min(upperY, other.upperY);
            return minX < maxX && minY < maxY;
        }

        /// <summary>
        /// Whether the pixel window lies inside the raster.
        /// </summary>
        public bool isContained(int posX, int posY, int windowSizeX, int windowSizeY)
        {
            return posX >= 0 && posY >= 0 && posX + windowSizeX <= sizeX && posY + windowSizeY <= sizeY;
        }

        /// <summary>
        /// The pixel window as a 24bpp bitmap holding red, green and blue in this byte order (three
        /// bands or more), or as an 8bpp grey bitmap (one band). Parts of the window outside the
        /// raster stay black.
        /// </summary>
        public Bitmap GetBitmap(int width, int height, int posX, int posY)
        {
            bool rgb = bands >= 3;
            Bitmap bitmap = new Bitmap(width, height, rgb ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);
            if (!rgb)
            {
                ColorPalette palette = bitmap.Palette;
                for (int i = 0; i < 256; i++)
                {
                    palette.Entries[i] = Color.FromArgb(i, i, i);
                }
                bitmap.Palette = palette;
            }
            int left = Math.Max(posX, 0);
            int top = Math.Max(posY, 0);
            int right = Math.Min(posX + width, sizeX);
            int bottom = Math.Min(posY + height, sizeY);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
            if (left < right && top < bottom)
            {
                int pixelSpace = rgb ? 3 : 1;
                for (int band = 0; band < pixelSpace; band++)
                {
                    IntPtr buffer = data.Scan0 + (top - posY) * data.Stride + (left - posX) * pixelSpace + band;
                    if (_dataset.GetRasterBand(band + 1).ReadRaster(left, top, right - left, bottom - top, buffer, right - left, bottom - top, DataType.GDT_Byte, pixelSpace, data.Stride) != 0)
                    {
                        bitmap.UnlockBits(data);
                        throw new Exception(string.Format("GetBitmap(): Can't read from {0}", fileName));
                    }
                }
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public override void Dispose()
        {
            if (_dataset != null)
            {
                _dataset.Dispose();
                _dataset = null;
            }
        }
    }
}
