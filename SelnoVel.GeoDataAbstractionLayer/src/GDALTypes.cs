/*
 * Holds the enums that describe GDAL options, such as pixel type, geometry type, color table,
 * raster format, resampling and photometric interpretation. It also has static helpers that turn
 * three of these enums into the strings and file extensions used with GDAL. The helpers are
 * independent switches with no shared state. Each one throws System.Exception for a value it has
 * no case for, so callers must pass only members the helper supports.
 */
namespace SelnoVel.GeoDataAbstractionLayer
{
    public class GDALTypes
    {
        /// <summary>
        /// The exit code of a GDAL program that succeeded.
        /// </summary>
        public enum ErrorCode
        {
            ERROR_NONE = 0,
        }
        /// <summary>
        /// Undefined is the first member and so has value 0, which is what an unassigned OutputType
        /// field holds; the other names follow GDAL's pixel types, with the C prefix marking
        /// complex values.
        /// </summary>
        public enum OutputType
        {
            Undefined,
            Byte,
            Int16,
            UInt16,
            UInt32,
            Int32,
            Float32,
            Float64,
            CInt16,
            CInt32,
            CFloat32,
            CFloat64,
        }
        /// <summary>
        /// The numbers are explicit, so reordering the members keeps their values; NONE is 0 and is
        /// also what an unassigned field holds.
        /// </summary>
        public enum LayerType
        {
            NONE = 0,
            GEOMETRY = 1,
            POINT = 2,
            LINESTRING = 3,
            POLYGON = 4,
            GEOMETRYCOLLECTION = 5,
            MULTIPOINT = 6,
            MULTIPOLYGON = 7,
            MULTILINESTRING = 8,
        }
        /// <summary>
        /// DEFAULT has no case in getColorString, so passing it there throws.
        /// </summary>
        public enum ColorTable
        {
            DEFAULT,
            GRAY,
            RGB,
            RGBA,
        }
        public enum RasterFormat
        {
            GEOTIFF,
            ECW,
            HFA,
            VRT,
            PCIDSK,
            JP2ECW,
        }
        public enum ResamplingAlgorithm
        {
            NEAR,
            BILINEAR,
            CUBIC,
            CUBIC_SPLINE,
            LANCZOS,
            /// <summary>
            /// The third quartile (75 %) of the source pixels, gdalwarp's q3.
            /// </summary>
            Q75,
        }
        public enum Photometric
        {
            UNDEFINED,
            MINISBLACK,
            MINISWHITE,
            PALETTE,
            RGB,
            CMYK,
            YCBCR,
            CIELAB,
            ICCLAB,
            ITULAB,
        }

        /// <summary>
        /// Maps GRAY, RGB and RGBA to lower-case names, for example RGBA gives "rgba"; DEFAULT and
        /// any integer cast outside the enum fall to the default branch and throw.
        /// </summary>
        public static string getColorString(ColorTable colorTable)
        {
            switch (colorTable)
            {
                case ColorTable.GRAY:
                    return "gray";
                case ColorTable.RGB:
                    return "rgb";
                case ColorTable.RGBA:
                    return "rgba";
                default:
                    throw new System.Exception("getColorString(): Value not supported!");
            }
        }

        /// <summary>
        /// Returns GDAL driver short names, for example GEOTIFF gives "GTiff"; VRT has no case here
        /// and so throws, while getRasterFormatExtension does accept it.
        /// </summary>
        public static string getRasterFormatString(RasterFormat rasterFormat)
        {
            switch (rasterFormat)
            {
                case RasterFormat.GEOTIFF:
                    return "GTiff";
                case RasterFormat.ECW:
                    return "ECW";
                case RasterFormat.HFA:
                    return "HFA";
                case RasterFormat.PCIDSK:
                    return "PCIDSK";
                case RasterFormat.JP2ECW:
                    return "JP2ECW";
                default:
                    throw new System.Exception(string.Format("getRasterFormatString(): Not yet supported for format {0}!", rasterFormat.ToString()));
            }
        }

        /// <summary>
        /// Covers all six RasterFormat members and returns the extension without a leading dot, for
        /// example HFA gives "img" and JP2ECW gives "jp2".
        /// </summary>
        public static string getRasterFormatExtension(RasterFormat rasterFormat)
        {
            switch (rasterFormat)
            {
                case RasterFormat.GEOTIFF:
                    return "tif";
                case RasterFormat.ECW:
                    return "ecw";
                case RasterFormat.HFA:
                    return "img";
                case RasterFormat.VRT:
                    return "vrt";
                case RasterFormat.PCIDSK:
                    return "pci";
                case RasterFormat.JP2ECW:
                    return "jp2";
                default:
                    throw new System.Exception(string.Format("getRasterFormatExtension(): Not yet supported for format {0}!", rasterFormat.ToString()));
            }
        }

        /// <summary>
        /// Each string equals the member's own name, so for defined values the result matches
        /// photometric.ToString(); only integers cast outside the enum reach the throw.
        /// </summary>
        public static string getPhotometricString(Photometric photometric)
        {
            switch (photometric)
            {
                case Photometric.UNDEFINED:
                    return "UNDEFINED";
                case Photometric.MINISBLACK:
                    return "MINISBLACK";
                case Photometric.MINISWHITE:
                    return "MINISWHITE";
                case Photometric.PALETTE:
                    return "PALETTE";
                case Photometric.RGB:
                    return "RGB";
                case Photometric.CMYK:
                    return "CMYK";
                case Photometric.YCBCR:
                    return "YCBCR";
                case Photometric.CIELAB:
                    return "CIELAB";
                case Photometric.ICCLAB:
                    return "ICCLAB";
                case Photometric.ITULAB:
                    return "ITULAB";
                default:
                    throw new System.Exception(string.Format ("getPhotometricString(): Not yet supported for photometric {0}!", photometric.ToString()));
            }
        }

    }
}
