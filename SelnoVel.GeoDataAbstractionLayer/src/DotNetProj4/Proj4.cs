using System;
using System.Runtime.InteropServices;

namespace SelnoVel.DotNetProj4
{
    /// <summary>
    /// The project's wrapper over the PROJ library: proj4 strings of EPSG codes and point
    /// transformations between them. EPSG 900913 is the spherical (web) Mercator of the map tiles.
    /// </summary>
    public class Proj4
    {
        public const int WORLD_GEODETIC_SYSTEM = 4326;

        // The web Mercator of the map tiles (Google, OpenStreetMap), known to PROJ and GDAL as 3857.
        public const int EPSG_CODE_GOOGLE_MAPS = 900913;
        public const int EPSG_CODE_WEB_MERCATOR = 3857;
        private const string GOOGLE_MAPS_PROJ4 = "+proj=merc +a=6378137 +b=6378137 +lat_ts=0 +lon_0=0 +x_0=0 +y_0=0 +k=1 +units=m +nadgrids=@null +wktext +no_defs";
        private const string PROJ_LIBRARY = "proj";
        // Debian's PROJ data (proj.db); the GDAL provider points PROJ_LIB at the Windows bundle.
        private const string PROJ_DATA_DIR = "/usr/share/proj";
        private const int PJ_FWD = 1;
        private const int PJ_PROJ_4 = 1;

        private static readonly object _lock = new object();
        private static IntPtr _context = IntPtr.Zero;

        [DllImport(PROJ_LIBRARY)]
        private static extern IntPtr proj_context_create();

        [DllImport(PROJ_LIBRARY)]
        private static extern void proj_context_set_search_paths(IntPtr context, int count, string[] paths);

        [DllImport(PROJ_LIBRARY)]
        private static extern IntPtr proj_create(IntPtr context, string definition);

        [DllImport(PROJ_LIBRARY)]
        private static extern IntPtr proj_crs_create_bound_crs_to_WGS84(IntPtr context, IntPtr crs, IntPtr options);

        [DllImport(PROJ_LIBRARY)]
        private static extern IntPtr proj_as_proj_string(IntPtr context, IntPtr pj, int type, IntPtr options);

        [DllImport(PROJ_LIBRARY)]
        private static extern IntPtr proj_create_crs_to_crs(IntPtr context, string sourceCrs, string targetCrs, IntPtr area);

        [DllImport(PROJ_LIBRARY)]
        private static extern UIntPtr proj_trans_generic(IntPtr pj, int direction, ref double x, UIntPtr sx, UIntPtr nx, ref double y, UIntPtr sy, UIntPtr ny, ref double z, UIntPtr sz, UIntPtr nz, IntPtr t, UIntPtr st, UIntPtr nt);

        [DllImport(PROJ_LIBRARY)]
        private static extern IntPtr proj_destroy(IntPtr pj);

        private static IntPtr context
        {
            get
            {
                if (_context == IntPtr.Zero)
                {
                    _context = proj_context_create();
                    proj_context_set_search_paths(_context, 1, new string[] { PROJ_DATA_DIR });
                }
                return _context;
            }
        }

        /// <summary>
        /// The proj4 definition of the EPSG code, with the datum shift to WGS84 where PROJ knows
        /// one. Geographic systems start with "+proj=longlat". Throws for an unknown code.
        /// </summary>
        public static string getProj4String(int epsg)
        {
            if (epsg == EPSG_CODE_GOOGLE_MAPS)
            {
                return GOOGLE_MAPS_PROJ4;
            }
            lock (_lock)
            {
                IntPtr crs = proj_create(context, "EPSG:" + epsg);
                if (crs == IntPtr.Zero)
                {
                    throw new Exception(string.Format("getProj4String(): Unknown EPSG code {0}", epsg));
                }
                IntPtr boundCrs = proj_crs_create_bound_crs_to_WGS84(context, crs, IntPtr.Zero);
                IntPtr proj4 = proj_as_proj_string(context, boundCrs != IntPtr.Zero ? boundCrs : crs, PJ_PROJ_4, IntPtr.Zero);
                string result = Marshal.PtrToStringAnsi(proj4);
                if (boundCrs != IntPtr.Zero)
                {
                    proj_destroy(boundCrs);
                }
                proj_destroy(crs);
                return result.Replace(" +type=crs", "");
            }
        }

        /// <summary>
        /// Transforms one point; geographic coordinates are in radians. False when it fails.
        /// </summary>
        public static bool transform(int sourceEpsg, int targetEpsg, ref double x, ref double y, ref double z)
        {
            double degreesPerRadian = 180 / Math.PI;
            bool sourceIsGeographic = isGeographic(sourceEpsg);
            if (sourceIsGeographic)
            {
                x *= degreesPerRadian;
                y *= degreesPerRadian;
            }
            bool result = transform_degree(sourceEpsg, targetEpsg, ref x, ref y, ref z);
            if (result ? isGeographic(targetEpsg) : sourceIsGeographic)
            {
                x /= degreesPerRadian;
                y /= degreesPerRadian;
            }
            return result;
        }

        /// <summary>
        /// Transforms one point; geographic coordinates are in degrees (longitude as x). False
        /// when it fails.
        /// </summary>
        public static bool transform_degree(int sourceEpsg, int targetEpsg, ref double x, ref double y, ref double z)
        {
            string source = getProj4String(sourceEpsg) + " +type=crs";
            string target = getProj4String(targetEpsg) + " +type=crs";
            lock (_lock)
            {
                IntPtr transformation = proj_create_crs_to_crs(context, source, target, IntPtr.Zero);
                if (transformation == IntPtr.Zero)
                {
                    return false;
                }
                double tx = x, ty = y, tz = z;
                UIntPtr one = new UIntPtr(1);
                UIntPtr stride = new UIntPtr(sizeof(double));
                proj_trans_generic(transformation, PJ_FWD, ref tx, stride, one, ref ty, stride, one, ref tz, stride, one, IntPtr.Zero, UIntPtr.Zero, UIntPtr.Zero);
                proj_destroy(transformation);
                if (double.IsInfinity(tx) || double.IsInfinity(ty) || double.IsNaN(tx) || double.IsNaN(ty))
                {
                    return false;
                }
                x = tx;
                y = ty;
                z = tz;
                return true;
            }
        }

        /// <summary>
        /// The datum and projection names an ECW file uses for the EPSG code: GEODETIC for WGS84
        /// longitude/latitude, NUTMzz/SUTMzz for the WGS84 UTM zones and RAW for any other.
        /// </summary>
        public static void getEcwDatumProj(int epsg, out string datum, out string proj)
        {
            datum = "WGS84";
            if (epsg == WORLD_GEODETIC_SYSTEM)
            {
                proj = "GEODETIC";
            }
            else if (epsg > 32600 && epsg <= 32660)
            {
                proj = string.Format("NUTM{0:00}", epsg - 32600);
            }
            else if (epsg > 32700 && epsg <= 32760)
            {
                proj = string.Format("SUTM{0:00}", epsg - 32700);
            }
            else
            {
                datum = "RAW";
                proj = "RAW";
            }
        }

        private static bool isGeographic(int epsg)
        {
            return getProj4String(epsg).Contains("+proj=longlat");
        }
    }
}
