/*
 * Keeps one shared GDALInterface, created as a GDALConsole for a chosen provider type. Asking
 * again for the type already held returns the same object; asking for another type disposes the
 * old object first, so at most one instance exists at a time. The static fields are shared by
 * every caller in the process.
 */
using System.Reflection;

using log4net;

using SelnoVel.DotNetProj4;
using SelnoVel.Utils;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public class GDALProvider
    {
        #region Enums

        public enum GdalProviderType
        {
            GDAL_FWTOOLS_2_4_7,
            GDAL_QGIS_1_7_3,
            GDAL_STANDALONE_1_9_1,
            GDAL_EMBEDDED_1_10_1,
            GDAL_LIB_EMBEDDED_1_10_1,
        };
        #endregion

        #region Members
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static GDALInterface _instance = null;
        private static GDALProvider.GdalProviderType _currentGdalProviderType;
        #endregion

        /// <summary>
        /// Example: two calls with GDAL_LIB_EMBEDDED_1_10_1 return the same object; a following
        /// call with GDAL_STANDALONE_1_9_1 disposes it and builds a new one.
        /// </summary>
        public static GDALInterface getInstance(GDALProvider.GdalProviderType gdalProviderType)
        {
            if (GDALProvider._instance != null)
            {
                if (gdalProviderType == GDALProvider._currentGdalProviderType)
                {
                    return GDALProvider._instance;
                }
                else
                {
                    GDALProvider._instance.dispose();
                    GDALProvider._instance = null;
                }
            }

            GDALProvider._currentGdalProviderType = gdalProviderType;
            GDALProvider._instance = new GDALConsole(gdalProviderType);

            return GDALProvider._instance;
        }
    }
}
