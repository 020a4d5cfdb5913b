using System;
using System.IO;
using OSGeo.GDAL;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.GeoTools;

namespace SelnoVel.AvalancheRisk
{
    /// <summary>
    /// The elevation model of Switzerland (EPSG 21781) with the slope and aspect rasters that
    /// gdaldem derives from it, in workingDir\DEM_SUBDIR. The latest one created is current.
    /// </summary>
    public class SwissDem
    {
        public const string DEM_SUBDIR = "Dem";
        public const string HILLSHADE_NAME = "Switzerland";

        public static SwissDem current { get; private set; }

        public string demFile { get; private set; }
        public string slopeFile { get; private set; }
        public string aspectFile { get; private set; }

        private SwissDem(string demFile, string slopeFile, string aspectFile)
        {
            this.demFile = demFile;
            this.slopeFile = slopeFile;
            this.aspectFile = aspectFile;
        }

        /// <summary>
        /// Derives the slope (degrees) and aspect (degrees clockwise from north, the direction
        /// the slope faces) rasters, unless they exist already.
        /// </summary>
        public static SwissDem create(string workingDir, string demFile, object[] settings)
        {
            string dir = Path.Combine(workingDir, DEM_SUBDIR);
            Directory.CreateDirectory(dir);
            string slopeFile = Path.Combine(dir, HILLSHADE_NAME + "_Slope.tif");
            string aspectFile = Path.Combine(dir, HILLSHADE_NAME + "_Aspect.tif");
            GDALInterface gdal = GDALProvider.getInstance(BaseTool.GDAL_DEFAULT_PROVIDER);
            if (!File.Exists(slopeFile) && gdal.gdaldemSlope(21781, demFile, GDALTypes.RasterFormat.GEOTIFF, slopeFile) != 0)
            {
                throw new Exception(string.Format("SwissDem.create(): Can't derive the slope of {0}", demFile));
            }
            if (!File.Exists(aspectFile) && gdal.gdaldemAspect(21781, demFile, GDALTypes.RasterFormat.GEOTIFF, aspectFile) != 0)
            {
                throw new Exception(string.Format("SwissDem.create(): Can't derive the aspect of {0}", demFile));
            }
            current = new SwissDem(demFile, slopeFile, aspectFile);
            return current;
        }

        public Dataset openDem()
        {
            return GdalHelper.createDataset(demFile, Access.GA_ReadOnly);
        }

        public Dataset openSlope()
        {
            return GdalHelper.createDataset(slopeFile, Access.GA_ReadOnly);
        }

        public Dataset openAspect()
        {
            return GdalHelper.createDataset(aspectFile, Access.GA_ReadOnly);
        }
    }
}
