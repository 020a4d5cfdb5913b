using System;
using System.IO;
using System.Runtime.InteropServices;
using OSGeo.GDAL;
using OSGeo.OSR;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.DotNetEcwLib
{
    /// <summary>
    /// Writes a raster file line by line from a delegate: a .jp2 file as JPEG 2000 (through GDAL's
    /// JP2OpenJPEG driver) and an .ecw file as GeoTIFF, as no ECW codec is served here.
    /// </summary>
    public class EcwFileWriter : EcwFileBase
    {
        public delegate void CopyLineDelegate(int lineNr, IntPtr linePtr);

        private CopyLineDelegate _copyLine;

        public ushort compressionRate { get; set; }

        private EcwFileWriter(string file)
        {
            fileName = file;
        }

        /// <summary>
        /// Null for a file that isn't .ecw or .jp2.
        /// </summary>
        public static EcwFileWriter Create(string file)
        {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            return extension == ".ecw" || extension == ".jp2" ? new EcwFileWriter(file) : null;
        }

        /// <summary>
        /// The delegate fills each line; null unregisters it.
        /// </summary>
        public void RegisterCopyLineDelegate(CopyLineDelegate copyLine)
        {
            _copyLine = copyLine;
        }

        /// <summary>
        /// Asks the delegate for lines 0 to sizeY - 1, each sizeX pixels of one byte per band
        /// (red, green, blue), and writes the file. The compression rate is the JPEG 2000 target
        /// ratio, 1 writing it lossless.
        /// </summary>
        public void CompressStart()
        {
            bool jp2 = Path.GetExtension(fileName).ToLowerInvariant() == ".jp2";
            string geoTiff = jp2 ? fileName + ".tif" : fileName;
            GDALProvider.getInstance(GDALProvider.GdalProviderType.GDAL_LIB_EMBEDDED_1_10_1);
            Gdal.AllRegister();
            Dataset dataset = Gdal.GetDriverByName("GTiff").Create(geoTiff, sizeX, sizeY, bands, DataType.GDT_Byte, new string[] { "COMPRESS=DEFLATE", "TILED=YES" });
            if (dataset == null)
            {
                throw new Exception(string.Format("CompressStart(): Can't create {0}", geoTiff));
            }
            dataset.SetGeoTransform(new double[] { originX, cellIncrementX, 0, originY, 0, cellIncrementY });
            if (epsg != 0)
            {
                SpatialReference srs = new SpatialReference("");
                srs.ImportFromEPSG(epsg == Proj4.EPSG_CODE_GOOGLE_MAPS ? Proj4.EPSG_CODE_WEB_MERCATOR : epsg);
                string wkt;
                srs.ExportToWkt(out wkt);
                dataset.SetProjection(wkt);
            }

            byte[] line = new byte[sizeX * bands];
            GCHandle handle = GCHandle.Alloc(line, GCHandleType.Pinned);
            try
            {
                for (int lineNr = 0; lineNr < sizeY; lineNr++)
                {
                    _copyLine(lineNr, handle.AddrOfPinnedObject());
                    for (int band = 0; band < bands; band++)
                    {
                        dataset.GetRasterBand(band + 1).WriteRaster(0, lineNr, sizeX, 1, handle.AddrOfPinnedObject() + band, sizeX, 1, DataType.GDT_Byte, bands, 0);
                    }
                }
            }
            finally
            {
                handle.Free();
                dataset.Dispose();
            }
            if (jp2)
            {
                Dataset source = Gdal.Open(geoTiff, Access.GA_ReadOnly);
                string[] options = compressionRate <= 1 ? new string[] { "REVERSIBLE=YES", "QUALITY=100" } : new string[] { "QUALITY=" + Math.Max(1, 100 / compressionRate) };
                Dataset target = Gdal.GetDriverByName("JP2OpenJPEG").CreateCopy(fileName, source, 0, options);
                source.Dispose();
                if (target == null)
                {
                    throw new Exception(string.Format("CompressStart(): Can't write {0}", fileName));
                }
                target.Dispose();
                File.Delete(geoTiff);
            }
        }

        public override void Dispose()
        {
            _copyLine = null;
        }
    }
}
