/*
 * Wraps common GDAL raster steps: opening a file as a Dataset, splitting its geo-transform into
 * origin and pixel size, and writing a dataset's description to the log. Opening first makes sure
 * the shared GDAL provider exists and registers all drivers, so callers need no set-up of their
 * own. A missing file yields null, while a file GDAL cannot open throws.
 */
using System;
using System.IO;
using System.Reflection;
using OSGeo.GDAL;

using log4net;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public class GdalHelper
    {
        #region Members
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// The geo-transform holds six coefficients: indices 0 and 3 are the top-left corner, 1 and
        /// 5 the pixel width and height, and 2 and 4 the rotation terms, which are not returned, so
        /// the four outputs describe the grid fully only when those are zero. For north-up data
        /// pixelSizeY is negative, e.g. -25 for 25 m pixels, because rows run southward.
        /// </summary>
        public static void readTransformationData(
            Dataset dataset,
            out double originX,
            out double originY,
            out double pixelSizeX,
            out double pixelSizeY)
        {
            double[] transformationParameters = new double[6];
            dataset.GetGeoTransform(transformationParameters);
            originX = transformationParameters[0];
            pixelSizeX = transformationParameters[1];
            originY = transformationParameters[3];
            pixelSizeY = transformationParameters[5];
        }

        public static Dataset createDataset(string fileName, Access access)
        {
            return createDataset(fileName, access, false);
        }

        /// <summary>
        /// Returns null when the file does not exist and throws when GDAL cannot open an existing
        /// file; with log set, the opened dataset is also written to the logger through logDataset.
        /// </summary>
        public static Dataset createDataset(string fileName, Access access, bool log)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            if (fileName == null)
            {
                return null;
            }

            // Init GDAL
            GDALProvider.getInstance(GDALProvider.GdalProviderType.GDAL_LIB_EMBEDDED_1_10_1);

            // Register driver for opening
            Gdal.AllRegister();

            // Read in data set
            Dataset dataset = Gdal.Open(fileName, access);
            // Gdal.Open yields null when it cannot open the file, and that case is turned into an
            // exception here.
            if (dataset == null)
            {
                throw new Exception("createDem(): Can't open data set");
            }

            if (log)
            {
                logDataset(dataset);
            }

            return dataset;
        }

        /// <summary>
        /// Writes the projection, sizes, metadata, the six geo-transform coefficients and, for each
        /// band, its type, overviews, block size and optional statistics to the Info log. GDAL
        /// numbers bands from 1, which is why the band loop starts at 1 and runs up to RasterCount
        /// inclusive.
        /// </summary>
        public static void logDataset(Dataset ds)
        {
            _logger.Info("logDataset():Raster dataset parameters:");
            _logger.Info("logDataset():  Projection: " + ds.GetProjectionRef());
            _logger.Info("logDataset():  RasterCount: " + ds.RasterCount);
            _logger.Info("logDataset():  RasterSize (" +
                ds.RasterXSize + "," + ds.RasterYSize +
                ")");

            Driver dsDriver = ds.GetDriver();
            if (dsDriver != null)
            {
                _logger.Info("logDataset():Using driver " + dsDriver.LongName);
            }

            // Display metadata
            string[] metadata = ds.GetMetadata("");
            // An empty domain asks for the default metadata domain, whose entries are KEY=VALUE
            // strings; the header is logged only when there is at least one entry.
            if (metadata.Length > 0)
            {
                _logger.Info("logDataset():  Metadata:");
                for (int iMeta = 0; iMeta < metadata.Length; iMeta++)
                {
                    _logger.Info("logDataset():    " + iMeta + ":  " + metadata[iMeta]);
                }
                _logger.Info("logDataset():");
            }

            // Display geo-transformation data
            _logger.Info("logDataset():  Geo Transformation Data:");
            double[] geoTransform = new double[6];
            ds.GetGeoTransform(geoTransform);
            foreach (double geoTransCoeff in geoTransform)
            {
                _logger.Info("logDataset():    " + geoTransCoeff);
            }

            // Display raster bands
            for (int iBand = 1; iBand <= ds.RasterCount; iBand++)
            {
                Band band = ds.GetRasterBand(iBand);

                _logger.Info("logDataset():Band " + iBand + " :");
                _logger.Info("logDataset():   DataType: " + band.DataType);
                _logger.Info("logDataset():   Size (" +
                    band.XSize + "," + band.YSize + ")");
                _logger.Info("logDataset():   PaletteInterp: " +
                    band.GetRasterColorInterpretation().ToString());

                // info for over views
                for (int iOver = 0; iOver < band.GetOverviewCount(); iOver++)
                {
                    // Overviews are reduced-resolution copies of the band and are indexed from 0,
                    // unlike bands.
                    Band over = band.GetOverview(iOver);
                    _logger.Info("logDataset():      OverView " + iOver + " :");
                    _logger.Info("logDataset():         DataType: " + over.DataType);
                    _logger.Info("logDataset():         Size (" +
                        over.XSize + "," + over.YSize + ")");
                    _logger.Info("logDataset():         PaletteInterp: " +
                        over.GetRasterColorInterpretation().ToString());
                }

                int band_blockxsize, band_blockysize;
                band.GetBlockSize(out band_blockxsize, out band_blockysize);
                _logger.Info("logDataset():   BlockSize (" +
                band_blockxsize + "," + band_blockysize + ")");

                double minMaxValue;
                int hasMinMaxValue;
                // Each getter sets its flag to nonzero only when the band actually stores that
                // value, so values with a zero flag are skipped rather than logged as defaults.
                band.GetMinimum(out minMaxValue, out hasMinMaxValue);
                if (hasMinMaxValue != 0)
                {
                    _logger.Info("logDataset():   Minimum: " + minMaxValue);
                }

                band.GetMaximum(out minMaxValue, out hasMinMaxValue);
                if (hasMinMaxValue != 0)
                {
                    _logger.Info("logDataset():   Maximum: " + minMaxValue);
                }

                band.GetNoDataValue(out minMaxValue, out hasMinMaxValue);
                if (hasMinMaxValue != 0)
                {
                    _logger.Info("logDataset():   NoDataValue: " + minMaxValue);
                }

                band.GetOffset(out minMaxValue, out hasMinMaxValue);
                if (hasMinMaxValue != 0)
                {
                    _logger.Info("logDataset():   Offset: " + minMaxValue);
                }

                band.GetScale(out minMaxValue, out hasMinMaxValue);
                if (hasMinMaxValue != 0)
                {
                    _logger.Info("logDataset():   Scale: " + minMaxValue);
                }

                double noDataValue;
                int hasNoData;
                band.GetNoDataValue(out noDataValue, out hasNoData);

                if (hasNoData != 0)
                {
                    _logger.InfoFormat("logDataset():   NoData-Value: {0}", noDataValue);
                }
            }
        }
    }
}
