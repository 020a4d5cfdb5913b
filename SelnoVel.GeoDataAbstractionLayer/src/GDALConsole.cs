/*
 * Runs command-line GDAL, OGR and MapServer tools as child processes, turning typed raster and
 * vector requests into argument arrays. The constructor picks one of five tool installations,
 * finds its folder, sets process environment variables such as PATH, GDAL_DATA and PROJ_LIB, and
 * stores the tool folder in _gdalDir. Every action method joins _gdalDir with an executable name.
 * Each action builds an ArrayList of arguments, often through the shared helpers for nodata
 * values, extents and output format options, copies it into a string array and passes it to
 * ProcessUtils.runProcess. It returns the exit code and logs any nonzero one. The PATH value from
 * before setup is kept so dispose can put it back.
 */
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using SelnoVel.Configuration;
using SelnoVel.DotNetProj4;
using SelnoVel.Utils;


namespace SelnoVel.GeoDataAbstractionLayer
{
    /// <summary>
    /// One instance works with one selected tool installation. A start method called from the
    /// constructor must set _gdalDir before any action runs. The environment changes those methods
    /// make are process-wide, and only PATH is restored by dispose.
    /// </summary>
    internal class GDALConsole : GDALInterface
    {
        #region Fields

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private GDALProvider.GdalProviderType _gdalProviderType;
        /// <summary>
        /// Folder holding the tool executables, in the short form returned by getShortName, so
        /// action methods can join it with names such as gdalwarp.exe. For QGIS and FWTools it is
        /// the bin subfolder; for the other providers it is the install root.
        /// </summary>
        private string _gdalDir;
        /// <summary>
        /// PATH as read before a start method added its own folders. dispose writes it back and
        /// sets this to null, so a second dispose changes nothing.
        /// </summary>
        private string _path;
       
        /// <summary>
        /// Win32 call that fills the buffer with the 8.3 short form of an existing path and returns
        /// its length in characters, or 0 on failure. Short forms let folders with spaces be
        /// written without quotes, as the wildcard case in gdalMerge_virtualRaster needs.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetShortPathName", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern uint GetShortPathName(string lpszLongPath, [Out] char[] lpszShortPath, int cchBuffer);
        /// <summary>
        /// Invariant culture (the empty culture name) used to format floating-point values for
        /// command lines, so 0.5 is written as "0.5" and not "0,5" under a locale with a comma
        /// decimal separator.
        /// </summary>
        protected readonly CultureInfo INVARIANT_CULTURE_INFO = new CultureInfo("");


        #endregion

        #region Constructor

        /// <summary>
        /// Dispatches on the provider type to one start method. That method locates the
        /// installation, rewrites environment variables and sets _gdalDir, and it can throw when
        /// the installation is missing. Any value outside the five listed cases throws, so no
        /// instance is built for an unlisted provider.
        /// </summary>
        public GDALConsole(GDALProvider.GdalProviderType gdalProviderType)
        {
            _gdalProviderType = gdalProviderType;
            switch (gdalProviderType)
            {
                case GDALProvider.GdalProviderType.GDAL_FWTOOLS_2_4_7:
                    startGdalProviderFWTools();
                    break;

                case GDALProvider.GdalProviderType.GDAL_QGIS_1_7_3:
                    startGdalProviderQGIS();
                    break;

                case GDALProvider.GdalProviderType.GDAL_STANDALONE_1_9_1:
                    startGdalProviderGdal();
                    break;

                case GDALProvider.GdalProviderType.GDAL_EMBEDDED_1_10_1:
                    startGdalProviderEmbeddedGdal();
                    break;

                case GDALProvider.GdalProviderType.GDAL_LIB_EMBEDDED_1_10_1:
                    startGdalProviderLib();
                    break;

                default:
                    throw new Exception("GDALConsole(): GDAL Provider not supported!");
            }

        }

        #endregion
        #region Interface Actions

        /// <summary>
        /// Builds a VRT mosaic with gdalbuildvrt. The output path is added before the inputs, which
        /// are given inline for one file or through a list file for several. It returns 3 without
        /// running anything when inputFiles is empty; otherwise it returns the tool's exit code.
        /// </summary>
        public int gdalMerge_virtualRaster(
            double resolution,
            bool intoSeparateBands,
            int sourceEpsg,
            double[] sourceNoDatas,
            string[] inputFiles,
            double minHorizontal,
            double maxHorizontal,
            double minVertical,
            double maxVertical,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile,
            bool large
            )
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();
            // A format other than VRT throws an exception instead of returning an error code,
            // unlike the empty-input case below.
            if (outputRasterFormat != GDALTypes.RasterFormat.VRT)
            {
                throw new Exception("gdalMerge_virtualRaster(): Only supported for format VRT");
            }

            addNoSourceData("-srcnodata", ref arguments, sourceNoDatas);

            // A resolution of 0 means no -tr. Any other value is used for both axes: 25 gives
            // "-resolution user", "-tr", "25", "25".
            if (resolution != 0)
            {
                arguments.Add("-resolution user");
                arguments.Add("-tr");
                arguments.Add(Convert.ToString(resolution, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(resolution, INVARIANT_CULTURE_INFO));
            }
            // -separate and -hidenodata are always added together.
            if (intoSeparateBands)
            {
                arguments.Add("-separate");
                arguments.Add("-hidenodata");
            }

            // -te is added only when at least one bound is nonzero; see addExtent.
            addExtent(ref arguments, minHorizontal, maxHorizontal, minVertical, maxVertical);

            arguments.Add("\"" + outputFile + "\"");

            string strDir, shortDir, tmp;
            switch (inputFiles.Length)
            {
                // The code 3 is produced here, not by the tool, and no process is started.
                case 0:
                    _logger.ErrorFormat("gdalMerge_virtualRaster(): There are no files to be merged!");
                    return 3;

                case 1:
                    // A single name containing * or ? is passed as a pattern. Only the folder part
                    // is shortened, and the file pattern is joined to it without quotes. For
                    // example, "C:\My Data\*.tif" becomes the short form of "C:\My Data" followed
                    // by "\*.tif".
                    if (inputFiles[0].Contains("*") || inputFiles[0].Contains("?"))
                    {
                        strDir = Path.GetDirectoryName(inputFiles[0]);
                        // A folder part with wildcards cannot be converted by GetShortPathName, so
                        // it is rejected with an exception.
                        if (strDir.Contains("*") || strDir.Contains("?"))
                        {
                            throw new Exception("gdalMerge_virtualRaster(): Wildcard(s) must be contained in file and not in dir part");
                        }

                        shortDir = getShortName(strDir);
                        // getShortName returns an empty string when the Win32 call fails, for
                        // example for a folder that does not exist. That case throws.
                        if (shortDir == null || shortDir.Length == 0)
                        {
                            throw new Exception("gdalMerge_virtualRaster(): Can't convert dir to short name");
                        }
                        tmp = string.Format(@"{0}\{1}", shortDir, Path.GetFileName(inputFiles[0]));
                        arguments.Add(tmp);
                    }
                    else
                    {
                        arguments.Add("\"" + inputFiles[0] + "\"");
                    }
                    break;

                default:
                    // Two or more inputs go through a text file named InputFileList.txt in the
                    // output file's folder. createFileList replaces any existing file of that name
                    // and writes one short path per line.
                    string fileList = Path.Combine(Path.GetDirectoryName(outputFile), "InputFileList.txt");
                    createFileList(fileList, inputFiles);
                    arguments.Add("-input_file_list");
                    arguments.Add("\"" + fileList + "\"");
                    break;
            }

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute

            // The executable is taken from _gdalDir, the folder chosen by the constructor's start
            // method.
            string executable = Path.Combine(_gdalDir, "gdalbuildvrt.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            // A nonzero exit code is only logged here; the caller receives it and decides what to
            // do. All action methods below follow this pattern.
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalMerge_virtualRaster(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Maps the enum to the names used by gdalwarp -r. Q75 maps to "q3", and any unlisted value
        /// throws.
        /// </summary>
        private string getResamplingString(GDALTypes.ResamplingAlgorithm resampling)
        {
            switch (resampling)
            {
                case GDALTypes.ResamplingAlgorithm.NEAR: return "near";
                case GDALTypes.ResamplingAlgorithm.BILINEAR: return "bilinear";
                case GDALTypes.ResamplingAlgorithm.CUBIC: return "cubic";
                case GDALTypes.ResamplingAlgorithm.CUBIC_SPLINE: return "cubicspline";
                case GDALTypes.ResamplingAlgorithm.LANCZOS: return "lanczos";
                case GDALTypes.ResamplingAlgorithm.Q75: return "q3";
                default: throw new Exception("getResamplingString(): Unknown algorithm");
            }
        }

        /// <summary>
        /// Reprojects or resamples one raster with gdalwarp. Arguments go in this order: source and
        /// target SRS, nodata, transform options, resolution, resampling, format options, extent,
        /// then the input and output paths. The target SRS is always added, while the source SRS is
        /// left out when sourceEpsg is 0.
        /// </summary>
        public int gdalWarp(
            int sourceEpsg,
            int targetEpsg,
            double[] sourceNoDatas,
            double[] destinationNoDatas,
            int polynomialOrder,
            bool forceThinPlate,
            bool forceRpc,
            GDALTypes.ResamplingAlgorithm resampling,
            double minHorizontal,
            double maxHorizontal,
            double minVertical,
            double maxVertical,
            string inputFile,
            double xRes,
            double yRes,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile,
            bool large
            )
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();
            // EPSG codes are turned into PROJ.4 strings and wrapped in quotes, because such
            // strings hold several space-separated parameters.
            if (sourceEpsg != 0)
            {
                string sourceProj4 = Proj4.getProj4String(sourceEpsg);
                arguments.Add("-s_srs");
                arguments.Add("\"" + sourceProj4 + "\"");
            }

            // targetEpsg is converted unconditionally, even when it is 0, unlike sourceEpsg.
            string destProj4 = Proj4.getProj4String(targetEpsg);
            arguments.Add("-t_srs");
            arguments.Add("\"" + destProj4 + "\"");

            // Source and destination nodata share addNoSourceData. A null or empty array adds
            // nothing, one value is passed as is, and several values are joined into one quoted
            // string of integers.
            addNoSourceData("-srcnodata", ref arguments, sourceNoDatas);
            addNoSourceData("-dstnodata", ref arguments, destinationNoDatas);

            // -tps and -rpc are only added when polynomialOrder is above 0, so with order 0 the
            // two force flags have no effect.
            if (polynomialOrder > 0)
            {
                arguments.Add("-order");
                arguments.Add(Convert.ToString(polynomialOrder));
                if (forceThinPlate)
                {
                    arguments.Add("-tps");
                }
                if (forceRpc)
                {
                    arguments.Add("-rpc");
                }
            }



            // Both resolutions must be nonzero. If either one is 0, no -tr is passed.
            if (xRes != 0 && yRes != 0)
            {
                arguments.Add("-tr");
                arguments.Add(Convert.ToString(xRes, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(yRes, INVARIANT_CULTURE_INFO));
            }
            // Only enum values above zero add -r, so an enum member whose value is 0 never reaches
            // getResamplingString.
            if (resampling > 0)
            {
                arguments.Add("-r");
                arguments.Add(getResamplingString(resampling));
            }
         
            // targetEpsg is passed because the ECW formats need datum and projection names for the
            // output system.
            addOutputFormat(ref arguments, outputRasterFormat, targetEpsg, large);
            addExtent(ref arguments, minHorizontal, maxHorizontal, minVertical, maxVertical);
            
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdalwarp.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalWarp(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Copies a raster with gdal_translate while assigning an SRS and optional ground control
        /// points. The colour expansion option is added after the file names.
        /// </summary>
        public int gdalTranslate(
            int sourceEpsg,
            string inputFile,
            GroundControlPoint[] gcps,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile,
            bool large,
            GDALTypes.ColorTable colorTable
            )
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();
            if (sourceEpsg != 0)
            {
                string sourceProj4 = Proj4.getProj4String(sourceEpsg);
                arguments.Add("-a_srs");
                arguments.Add("\"" + sourceProj4 + "\"");
            }
            
            // Each control point adds five tokens: -gcp, pixel, line, x and y. Pixel and line are
            // made positive with Math.Abs. For example, a point at pixel (-120, 45.5) mapped to
            // (500000, 5400000) gives "-gcp 120 45.5 500000 5400000".
            if (gcps != null)
            {
                foreach (GroundControlPoint gcp in gcps)
                {
                    arguments.Add("-gcp");
                    arguments.Add(Convert.ToString(Math.Abs(gcp.xPixel), INVARIANT_CULTURE_INFO));
                    arguments.Add(Convert.ToString(Math.Abs(gcp.yPixel), INVARIANT_CULTURE_INFO));
                    arguments.Add(Convert.ToString(gcp.horizontal, INVARIANT_CULTURE_INFO));
                    arguments.Add(Convert.ToString(gcp.vertical, INVARIANT_CULTURE_INFO));
                }
            }

            // sourceEpsg also feeds the ECW datum and projection lookup in addOutputFormat.
            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, large);
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            // DEFAULT adds no option. Any other value adds -expand with the name returned by
            // GDALTypes.getColorString.
            if (colorTable != GDALTypes.ColorTable.DEFAULT)
            {
                arguments.Add("-expand");
                arguments.Add(GDALTypes.getColorString(colorTable));
            }

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdal_translate.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalTranslate(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Overload that cuts bands and a window out of one raster with gdal_translate, and can set
        /// or clear the nodata value of the copy.
        /// </summary>
        public int gdalTranslate(
            int sourceEpsg,
            string inputFile,
            int[] bands,
            double[] noDataValues,
            double minHorizontal,
            double maxHorizontal,
            double minVertical,
            double maxVertical,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile,
            bool large,
            GDALTypes.ColorTable colorTable
            )
        {
             #region Set Arguments
            ArrayList arguments = new ArrayList();
            if (sourceEpsg != 0)
            {
                string sourceProj4 = Proj4.getProj4String(sourceEpsg);
                arguments.Add("-a_srs");
                arguments.Add("\"" + sourceProj4 + "\"");
            }
            
            // Each band index becomes its own -b pair, in array order, so {3, 2, 1} lists band 3
            // first.
            if (bands != null)
            {
                foreach (int band in bands)
                {
                    arguments.Add("-b");
                    arguments.Add(Convert.ToString(band));
                }
            }
            
            // A null array leaves nodata alone, and an empty array passes "none". Otherwise only
            // the first element is used and any further ones are ignored.
            if (noDataValues != null)
            {
                arguments.Add("-a_nodata");
                if (noDataValues.Length == 0)
                {
                    arguments.Add("none");
                }
                else
                {
                    arguments.Add(Convert.ToString(noDataValues[0], INVARIANT_CULTURE_INFO));
                }
            }
            
            // The window uses -projwin, whose order is upper-left x, upper-left y, lower-right x,
            // lower-right y, which here is minH, maxV, maxH, minV. For example, x 0..100 and y
            // 200..300 give "-projwin 0 300 100 200". If all four bounds are 0, no window is
            // added.
            if (minHorizontal != 0 || maxHorizontal != 0 || minVertical != 0 || maxVertical != 0)
            {
                arguments.Add("-projwin");
                arguments.Add(Convert.ToString(minHorizontal, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(maxVertical, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(maxHorizontal, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(minVertical, INVARIANT_CULTURE_INFO));
            }

            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, large);
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            if (colorTable != GDALTypes.ColorTable.DEFAULT)
            {
                arguments.Add("-expand");
                arguments.Add(GDALTypes.getColorString(colorTable));
            }

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdal_translate.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalTranslate(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Runs gdaldem with the hillshade mode as the first token, followed by its numeric options
        /// and -compute_edges. large is fixed to false, so a GeoTIFF result gets DEFLATE
        /// compression and no BIGTIFF.
        /// </summary>
        public int gdaldemHillshade(
            int sourceEpsg,
            double zFactor,
            double scale,
            double azimuthLight,
            double altitudeLight,
            string inputFile,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile
            )
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();

            // The mode name must be the first token on the gdaldem command line, before any
            // option.
            arguments.Add("hillshade");
            arguments.Add("-z");
            arguments.Add(Convert.ToString(zFactor, INVARIANT_CULTURE_INFO));
            arguments.Add("-s");
            arguments.Add(Convert.ToString(scale, INVARIANT_CULTURE_INFO));
            arguments.Add("-az");
            arguments.Add(Convert.ToString(azimuthLight, INVARIANT_CULTURE_INFO));
            arguments.Add("-alt");
            arguments.Add(Convert.ToString(altitudeLight, INVARIANT_CULTURE_INFO));
            arguments.Add("-compute_edges");

            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, false);
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdaldem.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdaldemHillshade(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Same pattern as gdaldemHillshade with the slope mode and no tuning options; GeoTIFF
        /// output is likewise DEFLATE-compressed.
        /// </summary>
        public int gdaldemSlope(int sourceEpsg, string inputFile, GDALTypes.RasterFormat outputRasterFormat, string outputFile)
        {

             #region Set Arguments
            ArrayList arguments = new ArrayList();

            arguments.Add("slope");
            arguments.Add("-compute_edges");

            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, false);
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdaldem.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdaldemSlope(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Same pattern as gdaldemSlope with the aspect mode.
        /// </summary>
        public int gdaldemAspect(int sourceEpsg, string inputFile, GDALTypes.RasterFormat outputRasterFormat, string outputFile)
        {

             #region Set Arguments
            ArrayList arguments = new ArrayList();

            arguments.Add("aspect");
            arguments.Add("-compute_edges");

            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, false);
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdaldem.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdaldemHillshade(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }


        /// <summary>
        /// Rewrites a GeoTIFF through gdal_translate to assign an SRS and, optionally, a
        /// PHOTOMETRIC creation option. It returns -1 without running the tool when the requested
        /// format is not GeoTIFF.
        /// </summary>
        public int gdalManageGeotiff(
            int sourceEpsg,
            string inputFile,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile,
            GDALTypes.Photometric photometric)
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();
            if (outputRasterFormat != GDALTypes.RasterFormat.GEOTIFF)
            {
                _logger.ErrorFormat("gdalManageGeotiff(): OutputFile Format must be Geotiff");
                return -1;
            }
            if (sourceEpsg != 0)
            {
                string sourceProj4 = Proj4.getProj4String(sourceEpsg);
                arguments.Add("-a_srs");
                arguments.Add("\"" + sourceProj4 + "\"");
            }

            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, false);
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            // UNDEFINED adds nothing. Otherwise the -co pair is added after the file names,
            // alongside the creation options from addOutputFormat.
            if (photometric != GDALTypes.Photometric.UNDEFINED)
            {
                arguments.Add("-co");
                arguments.Add(string.Format("\"PHOTOMETRIC={0}\"", GDALTypes.getPhotometricString(photometric)));
            }

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "gdal_translate.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalManageGeotiff(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Converts an image to a paletted one through the rgb2pct.bat script in the tool folder.
        /// The format goes in as a bare -of, with none of the creation options addOutputFormat
        /// would add. A null paletteFile leaves out -pct.
        /// </summary>
        public int gdalRgbToPct(
            string paletteFile,
            string inputFile,
            GDALTypes.RasterFormat outputRasterFormat,
            string outputFile)
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();

            if (paletteFile != null)
            {
                arguments.Add("-pct");
                arguments.Add("\"" + paletteFile + "\"");
            }

            arguments.Add("-of");
            arguments.Add(GDALTypes.getRasterFormatString(outputRasterFormat));
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "rgb2pct.bat");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalRgbToPct(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Only the PNG, JPEG and GIF ImageFormat values are accepted; any other value throws.
        /// </summary>
        private string getImageFormatTag(ImageFormat imageFormat)
        {
            if (imageFormat == ImageFormat.Png)
            {
                return "PNG";
            }
            if (imageFormat == ImageFormat.Jpeg)
            {
                return "JPEG";
            }
            if (imageFormat == ImageFormat.Gif)
            {
                return "GIF";
            }
            throw new Exception("getImageFormatTag(): Unsupported tile imaging format");
        }

        /// <summary>
        /// Renders a MapServer map file to an image with shp2img. An unsupported ImageFormat throws
        /// in getImageFormatTag before any process starts.
        /// </summary>
        public int mapServerShpToImage(string mapServerFile, ImageFormat imageFormat, string outputImageFile)
        {
           #region Set Arguments
            ArrayList arguments = new ArrayList();

            arguments.Add("-m");
            arguments.Add("\"" + mapServerFile + "\"");
            arguments.Add("-i");
            arguments.Add(getImageFormatTag(imageFormat));
            arguments.Add("-o");
            arguments.Add("\"" + outputImageFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute
            string executable = Path.Combine(_gdalDir, "shp2img.exe");

            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("mapServerShpToImage(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Traces contour lines from one raster band with gdal_contour, storing each line's
        /// elevation in the named attribute. Interval and offset are always passed, even when they
        /// are 0. Nodata values and fixed levels are passed only when their arrays hold at least
        /// one element.
        /// </summary>
        public int gdalContour(
            int band,
            string elevationAttributeName,
            bool ignoreNoData,
            double[] noDataValues,
            double interval,
            double offset,
            double[] levels,
            string inputFile,
            string outputFile)
        {
            #region Set Arguments
            ArrayList arguments = new ArrayList();
            
            arguments.Add("-b");
            arguments.Add(Convert.ToString(band));
            arguments.Add("-a");
            arguments.Add(elevationAttributeName);
            
            if (ignoreNoData)
            {
                arguments.Add("-inodata");
            }
            // -snodata is written once, followed by all the values: {-9999, 0} gives "-snodata
            // -9999 0".
            if (noDataValues != null && noDataValues.Length >= 1)
            {
                arguments.Add("-snodata");
                foreach (double noDataValue in noDataValues)
                {
                    arguments.Add(Convert.ToString(noDataValue, INVARIANT_CULTURE_INFO));
                }
            }
            
            arguments.Add("-i");
            arguments.Add(Convert.ToString(interval, INVARIANT_CULTURE_INFO));
            arguments.Add("-off");
            arguments.Add(Convert.ToString(offset, INVARIANT_CULTURE_INFO));
            
            // -lv is written once, followed by every fixed level: {100, 200.5} gives "-lv 100
            // 200.5".
            if (levels != null && levels.Length >= 1)
            {
                arguments.Add("-lv");
                foreach (double level in levels)
                {
                    arguments.Add(Convert.ToString(level, INVARIANT_CULTURE_INFO));
                }
            }
            arguments.Add("\"" + inputFile + "\"");
            arguments.Add("\"" + outputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute

            string executable = Path.Combine(_gdalDir, "gdal_contour.exe");
            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalContour(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Converts, reprojects, filters or appends vector data with ogr2ogr. The destination is
        /// added before the source, and each SRS is set only when its EPSG code is nonzero.
        /// </summary>
        public int ogr2ogr(
            int sourceEpsg,
            int targetEpsg,
            bool clipSourceOrTarget,
            double minHorizontal,
            double maxHorizontal,
            double minVertical,
            double maxVertical,
            string where,
            GDALTypes.LayerType newLayerType,
            string inputFile,
            string outputFile,
            string appendLayer
            )
        {
            #region Set Arguments

            ArrayList arguments = new ArrayList();
            if (sourceEpsg != 0)
            {
                string sourceProj4 = Proj4.getProj4String(sourceEpsg);
                arguments.Add("-s_srs");
                arguments.Add("\"" + sourceProj4 + "\"");
            }
            if (targetEpsg != 0)
            {
                string destProj4 = Proj4.getProj4String(targetEpsg);
                arguments.Add("-t_srs");
                arguments.Add("\"" + destProj4 + "\"");
            }

            // When any bound is nonzero, clipSourceOrTarget true adds -spat and false adds
            // -clipdst. Both get the bounds in the order minH, maxV, maxH, minV, so x 10..20 and y
            // 30..40 give "10 40 20 30".
            if (minHorizontal != 0 || maxHorizontal != 0 || minVertical != 0 || maxVertical != 0)
            {
                if (clipSourceOrTarget)
                {
                    arguments.Add("-spat");
                }
                else
                {
                    arguments.Add("-clipdst");
                }
                arguments.Add(Convert.ToString(minHorizontal, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(maxVertical, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(maxHorizontal, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(minVertical, INVARIANT_CULTURE_INFO));
            }

            // The filter is wrapped in double quotes unless its first or last character is already
            // a quote. For example, name='A' is passed as "name='A'".
            if (where != null)
            {
                string tmp = where;
                if (where[0] != '\"' && where[where.Length-1] != '\"')
                {
                    tmp = "\"" + where + "\"";
                }
                arguments.Add("-where");
                arguments.Add(tmp);
            }
            // NONE skips the geometry option. Any other value passes its enum name unchanged to
            // -nlt, together with -skipfailures.
            if (newLayerType != GDALTypes.LayerType.NONE)
            {
                arguments.Add("-nlt");
                arguments.Add(newLayerType.ToString());
                arguments.Add("-skipfailures");
            }

            // A non-null appendLayer switches to update and append mode into the layer named by
            // -nln. An empty string names the layer after the output file: "C:\out\roads.shp"
            // gives "roads".
            if (appendLayer != null)
            {
                arguments.Add("-update");
                arguments.Add("-append");
                arguments.Add("-nln");
                if (appendLayer.Length == 0)
                {
                    arguments.Add("\"" + Path.GetFileNameWithoutExtension(outputFile) + "\"");
                }
                else
                {
                    arguments.Add("\"" + appendLayer + "\"");
                }
            }


            arguments.Add("\"" + outputFile + "\"");
            arguments.Add("\"" + inputFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute

            string executable = Path.Combine(_gdalDir, "ogr2ogr.exe");
            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("ogr2ogr(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }

        /// <summary>
        /// Burns vector features from inputShapeFile into a raster with gdal_rasterize. Burn and
        /// init values are truncated toward zero to integers, so 2.7 becomes 2 and -1.5 becomes -1,
        /// while nodata values keep their decimals.
        /// </summary>
        public int gdalRasterize(
            int sourceEpsg,
            int[] bands,
            bool allTouched,
            double[] burnValues,
            double[] noDataValues,
            double[] initValues,
            string targetLayerName,
            double xRes,
            double yRes,
            double minHorizontal,
            double maxHorizontal,
            double minVertical,
            double maxVertical,
            string inputShapeFile,
            GDALTypes.RasterFormat outputRasterFormat,
            GDALTypes.OutputType outputType,
            string outputRasterFile)
        {
           
            #region Set Arguments

            ArrayList arguments = new ArrayList();
            if (sourceEpsg != 0)
            {
                string sourceProj4 = Proj4.getProj4String(sourceEpsg);
                arguments.Add("-a_srs");
                arguments.Add("\"" + sourceProj4 + "\"");
            }
            // Each band index gets its own -b pair, in array order.
            if (bands != null)
            {
                foreach (int band in bands)
                {
                    arguments.Add("-b");
                    arguments.Add(Convert.ToString(band));
                }
            }
            if (allTouched)
            {
                arguments.Add("-at");
            }
            // One -burn pair is added for each value, in array order.
            if (burnValues != null)
            {
                foreach (double value in burnValues)
                {
                    int intValue = (int)value;
                    arguments.Add("-burn");
                    arguments.Add(Convert.ToString(intValue, INVARIANT_CULTURE_INFO));
                }
            }
            // Every nodata value gets its own -a_nodata flag, unlike gdalContour, which writes one
            // flag followed by all the values.
            if (noDataValues != null && noDataValues.Length >= 1)
            {
                foreach (double value in noDataValues)
                {
                    arguments.Add("-a_nodata");
                    arguments.Add(Convert.ToString(value, INVARIANT_CULTURE_INFO));
                }
            }
            if (initValues != null)
            {
                foreach (double value in initValues)
                {
                    int intValue = (int)value;
                    arguments.Add("-init");
                    arguments.Add(Convert.ToString(intValue, INVARIANT_CULTURE_INFO));
                }
            }
            // The layer name is added as given, without quotes.
            if (targetLayerName != null)
            {
                arguments.Add("-l");
                arguments.Add(targetLayerName);
            }
            if (xRes != 0 && yRes != 0)
            {
                arguments.Add("-tr");
                arguments.Add(Convert.ToString(xRes, INVARIANT_CULTURE_INFO));
                arguments.Add(Convert.ToString(yRes, INVARIANT_CULTURE_INFO));
            }
            // Extent and format options come before the output type and the file names. sourceEpsg
            // also drives the ECW datum and projection lookup.
            addExtent(ref arguments, minHorizontal, maxHorizontal, minVertical, maxVertical);
            addOutputFormat(ref arguments, outputRasterFormat, sourceEpsg, false);
            if (outputType != GDALTypes.OutputType.Undefined)
            {
                arguments.Add("-ot");
                arguments.Add(outputType.ToString());
            }
            arguments.Add("\"" + inputShapeFile + "\"");
            arguments.Add("\"" + outputRasterFile + "\"");

            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);

            #endregion
            #region Execute

            string executable = Path.Combine(_gdalDir, "gdal_rasterize.exe");
            int errorCode = ProcessUtils.runProcess(true, executable, argumentsArray);
            if (errorCode != 0)
            {
                _logger.ErrorFormat("gdalRasterize(): Returned with exit code {0}", errorCode);
            }

            return errorCode;
            #endregion
        }
        #endregion
        #region Helpers

        /// <summary>
        /// Returns the 8.3 short form of an existing path, using a 300-character buffer and exactly
        /// the number of characters the call reports. When the call fails it returns 0, a warning
        /// is logged and the result is an empty string, which some callers check for.
        /// </summary>
        private string getShortName(string longName)
        {
            char[] shortName = new char[300];
            uint returnLength = GetShortPathName(longName, shortName, shortName.Length);
            if (returnLength == 0)
            {
                _logger.WarnFormat("getShortName(): Returned 0 for file {0}", longName);
            }
            return new string(shortName, 0, (int)returnLength);
        }  

        /// <summary>
        /// Removes a trailing "\" + pathEnd only when it ends the string exactly; otherwise the
        /// path is returned unchanged. For "C:\QGIS\bin" with "bin", LastIndexOf finds 7 and 11 - 3
        /// - 1 = 7, so "C:\QGIS" is returned. For "C:\bin\x", the match at 2 is not at the end, so
        /// the path is kept. A match at index 0 is also kept.
        /// </summary>
        private string removePathEnd(string path, string pathEnd)
        {
            int index = path.LastIndexOf(@"\" + pathEnd);
            if (index <= 0)
            {
                return path;
            }
            if (path.Length - pathEnd.Length - 1 != index)
            {
                return path;
            }
            return path.Substring(0, index);

        }

        /// <summary>
        /// Sets up a standalone install: a GDAL folder under Program Files that holds gdalinfo.exe.
        /// On a 64-bit OS it searches the 64-bit Program Files; on a 32-bit OS it searches the
        /// folder from ProgramFilesX86.
        /// </summary>
        private void startGdalProviderGdal()
        {
            string gdalDir = getProgramPath("GDAL", "GDAL", "gdalinfo.exe", !Environment.Is64BitOperatingSystem);
            
            string shortGdalDir = getShortName(gdalDir);
            _logger.InfoFormat("startGdalProviderGdal(): path={0}", shortGdalDir);
            if (!Directory.Exists(shortGdalDir))
            {
                throw new Exception(string.Format("startGdalProviderGdal(): Dir {0} doesn't exist", shortGdalDir));
            }

            

            // PATH is saved in _path before the tool folder is added to its front, so dispose can
            // restore it. Putting the folder first makes its tools and DLLs resolve ahead of other
            // entries on PATH.
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            _path = pathEnv;
            //Adjust the PATH env variable
            pathEnv = shortGdalDir + ";" + pathEnv;
            Environment.SetEnvironmentVariable("PATH", pathEnv);
            

            // These variables point the tools at the data, plugin, PROJ and Python folders under
            // the same root. dispose does not reset them.
            Environment.SetEnvironmentVariable("GDAL_DATA", shortGdalDir + @"\data");
            Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH", shortGdalDir + @"\gdalplugins");
            Environment.SetEnvironmentVariable("PROJ_LIB", shortGdalDir + @"\projlib");
            Environment.SetEnvironmentVariable("PYTHONPATH", shortGdalDir + @"\python");

           
            _gdalDir = shortGdalDir;
        }

        /// <summary>
        /// Uses the GDAL copy that GDALInstaller placed beside the entry assembly, and throws when
        /// it is not installed. The environment setup matches the standalone provider, but there is
        /// no existence check on the short folder.
        /// </summary>
        private void startGdalProviderEmbeddedGdal()
        {
            string appDir = AssemblyUtils.getAssemblyDirectory(Assembly.GetEntryAssembly());
            GDALInstaller gi = new GDALInstaller(appDir, GDALInstaller.VersionType.GDAL1_10_1_MAPSERVER6_4_0);

            if (!gi.isInstalled(appDir))
            {
                throw new Exception("startGdalProviderEmbeddedGdal(): No embedded GDAL found");
            }
            string gdalDir = Path.Combine(appDir, GDALInstaller.GDAL_DIR);
            string shortgdalDir = getShortName(gdalDir);
            _logger.InfoFormat("startGdalProviderEmbeddedGdal(): path={0}", shortgdalDir);

            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            _path = pathEnv;
            //Adjust the PATH env variable
            pathEnv = shortgdalDir + ";" + pathEnv;
            Environment.SetEnvironmentVariable("PATH", pathEnv);

            Environment.SetEnvironmentVariable("GDAL_DATA", shortgdalDir + @"\data");
            Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH",   shortgdalDir + @"\gdalplugins");
            Environment.SetEnvironmentVariable("PROJ_LIB", shortgdalDir + @"\projlib");
            Environment.SetEnvironmentVariable("PYTHONPATH", shortgdalDir + @"\python");

           
            _gdalDir = shortgdalDir;
        }

        /// <summary>
        /// Finds a QGIS install whose bin folder holds gdalinfo.exe, searching the x86 Program
        /// Files because is32Bit is passed as true. It then strips the trailing bin to get the root
        /// that OSGEO4W_ROOT and the other variables are built from.
        /// </summary>
        private void startGdalProviderQGIS()
        {
            //"Quantum GIS Wroclaw/bin   1.7.3"
            string completeProgramName = Path.Combine("Quantum GIS Wroclaw", "bin");
            string qgisDir = getProgramPath(completeProgramName, "*Quantum*", "gdalinfo.exe", true);
            
            string shortQgisDir = getShortName(qgisDir);
            shortQgisDir = removePathEnd(shortQgisDir, "bin");
            _logger.InfoFormat("startGdalProviderQGIS(): path={0}", shortQgisDir);

            // The root after stripping bin must exist; the check uses the short form.
            if (!Directory.Exists(shortQgisDir))
            {
                throw new Exception(string.Format("startGdalProviderQGIS(): Dir {0} doesn't exist", shortQgisDir));
            }
            Environment.SetEnvironmentVariable("OSGEO4W_ROOT", shortQgisDir);


            // _path is captured before both PATH edits below, so dispose undoes the bin folder
            // added at the front and the msys folder added at the end together.
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            _path = pathEnv;
            pathEnv = shortQgisDir + @"\bin;" + pathEnv;
            Environment.SetEnvironmentVariable("PATH", pathEnv);

            Environment.SetEnvironmentVariable("GDAL_DATA", shortQgisDir + @"\share\gdal");
            Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH", shortQgisDir + @"\bin\gdalplugins\1.8");
            Environment.SetEnvironmentVariable("GDAL_DIR", shortQgisDir+ @"\bin");
            Environment.SetEnvironmentVariable("GEOTIFF_CSV", shortQgisDir + @"\share\epsg_csv");



            // The msys folder is added at the end, so it is searched after everything already on
            // PATH.
            pathEnv = Environment.GetEnvironmentVariable("PATH");
            pathEnv = pathEnv+";"+shortQgisDir + @"\apps\msys\bin";
            Environment.SetEnvironmentVariable("PATH", pathEnv);

            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            Environment.SetEnvironmentVariable("HOME", userProfile);

            Environment.SetEnvironmentVariable("PROJ_LIB", shortQgisDir + @"\share\proj");
            Environment.SetEnvironmentVariable("PYTHONHOME", shortQgisDir + @"\apps\Python25");
            Environment.SetEnvironmentVariable("QT_PLUGIN_PATH",shortQgisDir + @"\apps\Qt4\plugins");
            Environment.SetEnvironmentVariable("QT_RASTER_CLIP_LIMIT", "4096");

            // Tools run from the bin subfolder, while the variables above use the root.
            _gdalDir = shortQgisDir + @"\bin";
        }

        /// <summary>
        /// Same steps as the QGIS provider for an FWTools install: it locates bin by gdalinfo.exe,
        /// strips bin, checks that the root exists, adds bin and python to the front of PATH, and
        /// points the data variables at the root.
        /// </summary>
        private void startGdalProviderFWTools()
        {
            //"FWTools2.4.7/bin"
            string completeProgramName = Path.Combine("FWTools2.4.7", "bin");
            string fwDir = getProgramPath(completeProgramName, "*FWTools*", "gdalinfo.exe", true);

            string shortFwDir = getShortName(fwDir);
            shortFwDir = removePathEnd(shortFwDir, "bin");
            _logger.InfoFormat("startGdalProviderQGIS(): path={0}", shortFwDir);

            if (!Directory.Exists(shortFwDir))
            {
                throw new Exception(string.Format("startGdalProviderFWTools(): Dir {0} doesn't exist", shortFwDir));
            }

            // FWTOOLS_DIR is set to the root, not to bin.
            Environment.SetEnvironmentVariable("FWTOOLS_DIR", shortFwDir);
            
            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            _path = pathEnv;
            pathEnv = shortFwDir + @"\bin;" + shortFwDir + @"\python;" + pathEnv;
            Environment.SetEnvironmentVariable("PATH", pathEnv);

            Environment.SetEnvironmentVariable("PYTHONPATH", shortFwDir + @"\pymod");
            Environment.SetEnvironmentVariable("PROJ_LIB", shortFwDir + @"\proj_lib");
            Environment.SetEnvironmentVariable("GEOTIFF_CSV", shortFwDir + @"\data");
            Environment.SetEnvironmentVariable("GDAL_DATA", shortFwDir + @"\data");
            Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH", shortFwDir + @"\gdal_plugins");

            _gdalDir = shortFwDir + @"\bin";
        }

        /// <summary>
        /// Like the embedded provider, it uses the GDAL copy beside the entry assembly and throws
        /// when that copy is missing. It puts both the root and its csharp subfolder at the front
        /// of PATH, sets the data, plugin and PROJ variables, and sets no PYTHONPATH.
        /// </summary>
        private void startGdalProviderLib()
        {
            string appDir = AssemblyUtils.getAssemblyDirectory(Assembly.GetEntryAssembly());
            GDALInstaller gi = new GDALInstaller(appDir, GDALInstaller.VersionType.GDAL1_10_1_MAPSERVER6_4_0);

            if (!gi.isInstalled(appDir))
            {
                throw new Exception("startGdalProviderLib(): No embedded GDAL found");
            }
            string gdalDir = Path.Combine(appDir, GDALInstaller.GDAL_DIR);
            string shortgdalDir = getShortName(gdalDir);
            _logger.InfoFormat("startGdalProviderLib(): gdalRoot={0}", shortgdalDir);

            string pathEnv = Environment.GetEnvironmentVariable("PATH");
            _path = pathEnv;
            //Adjust the PATH env variable
            string newPathEnv = shortgdalDir +  @";";
            newPathEnv += shortgdalDir + @"\csharp" + @";";
            newPathEnv += pathEnv;
            Environment.SetEnvironmentVariable("PATH", newPathEnv);

            Environment.SetEnvironmentVariable("GDAL_DATA", shortgdalDir + @"\data");
            Environment.SetEnvironmentVariable("GDAL_DRIVER_PATH", shortgdalDir + @"\gdalplugins");
            Environment.SetEnvironmentVariable("PROJ_LIB", shortgdalDir + @"\projlib");
           
            _gdalDir = shortgdalDir;

        }
        #endregion
        #region Disposal

        /// <summary>
        /// Restores PATH from _path and then clears it; the other variables set by the start
        /// methods stay as they are. Calling it again does nothing, because _path is then null.
        /// </summary>
        public void dispose()
        {
            if (_path != null)
            {
                Environment.SetEnvironmentVariable("PATH", _path);
            }
            _path = null;
        }
        #endregion
        #region Get Actual Program Path

        /// <summary>
        /// Finds an install folder under Program Files in two passes. First it tries
        /// programFiles\completeProgramName and accepts it if checkExecutable is there. Otherwise
        /// it lists top-level folders matching the wildcard fragment and tries each one in place of
        /// the first path segment: "FWTools2.4.7\bin" with a match "...\FWTools2.5.0" tries
        /// "...\FWTools2.5.0\bin". The first candidate holding the executable wins; if none does,
        /// it throws.
        /// </summary>
        private string getProgramPath(string completeProgramName, string programNameFragment, string checkExecutable, bool is32Bit)
        {
            string programFiles = getProgramFiles(is32Bit);

            
            //Test if there is a complete match
            string programDir = Path.Combine(programFiles, completeProgramName);
            if (Directory.Exists(programDir))
            {
                string checkFile = Path.Combine(programDir, checkExecutable);
                if (File.Exists(checkFile))
                {
                    return programDir;
                }
            }
            
            //Get Versions of the program from the Program Files Dir
            string[] dirs = Directory.GetDirectories(programFiles, programNameFragment);
            foreach (string dir in dirs)
            {
                // The matched folder takes the place of the first folder of completeProgramName.
                int separator = completeProgramName.IndexOf(Path.DirectorySeparatorChar);
                programDir = separator < 0 ? dir : dir + completeProgramName.Substring(separator);
                if (Directory.Exists(programDir))
                {
                    string checkFile = Path.Combine(programDir, checkExecutable);
                    if (File.Exists(checkFile))
                    {
                        return programDir;
                    }
                }
            }
            throw new Exception(string.Format("getProgramPath(): Wasn't possible to find the program {0}", completeProgramName));
        }

        /// <summary>
        /// Chooses the Program Files root: the ProgramFilesX86 folder when is32Bit is set, else the
        /// ProgramW6432 variable when it is set, else the x86 path with " (x86)" removed, so
        /// "C:\Program Files (x86)" becomes "C:\Program Files".
        /// </summary>
        private string getProgramFiles(bool is32Bit)
        {
            string programFiles;
            programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

            //On 32-Bit OS People install in "C:\Program Files". On 64-Bit Os People may also install in "C:\Program Files", but it is actually a 32-Bit program in there
            if (is32Bit)
            {
                return programFiles;
            }
            string env64Bit = Environment.GetEnvironmentVariable("ProgramW6432");
            if (env64Bit != null)
            {
                //The 64-Bit env variable is set
                return env64Bit;
            }
            //No 64-Bit var is set. We are propably on a 32-Bit OS
            programFiles = programFiles.Replace(" (x86)", "");
            return programFiles;
        }
        #endregion
        #region Helpers Arguments

        /// <summary>
        /// Adds a nodata flag followed by its values. A null or empty array adds nothing, and a
        /// single value keeps its decimals. Two or more values are truncated to integers and joined
        /// into one quoted, space-separated token: {0, 255.9, -1} gives "0 255 -1" in quotes.
        /// </summary>
        private void addNoSourceData(string tag, ref ArrayList arguments, double[] noDatas)
        {
            if (noDatas == null || noDatas.Length == 0)
            {
                return;
            }
            arguments.Add(tag);
            //"-srcnodata", GDAL expect one or three values
            if (noDatas.Length == 1)
            {
                arguments.Add(Convert.ToString(noDatas[0], INVARIANT_CULTURE_INFO));
                return;
            }

            //Three  values

            string noDataString = "\"";
            foreach (double noDataValue in noDatas)
            {
                noDataString = noDataString + (int)noDataValue;
                noDataString = noDataString + " ";
            }
            // Removes the trailing space left by the loop before the closing quote is added.
            noDataString = noDataString.Substring(0, noDataString.Length - 1);
            noDataString = noDataString + "\"";
            arguments.Add(noDataString);

        }   

        /// <summary>
        /// Adds -te in xmin ymin xmax ymax order: minH 10, maxH 20, minV 30 and maxV 40 give "-te
        /// 10 30 20 40". All four bounds at 0 mean no extent, so that exact box can never be
        /// requested.
        /// </summary>
        private void addExtent(
            ref ArrayList arguments, 
            double minHorizontal, 
            double maxHorizontal, 
            double minVertical, 
            double maxVertical)
        {
            if (minHorizontal == 0 && minVertical == 0 && maxHorizontal == 0 && maxVertical == 0)
            {
                return;
            }
            arguments.Add("-te");
            arguments.Add(Convert.ToString(minHorizontal, INVARIANT_CULTURE_INFO));
            arguments.Add(Convert.ToString(minVertical, INVARIANT_CULTURE_INFO));
            arguments.Add(Convert.ToString(maxHorizontal, INVARIANT_CULTURE_INFO));
            arguments.Add(Convert.ToString(maxVertical, INVARIANT_CULTURE_INFO));

        }

        /// <summary>
        /// Always adds -of with the format name, then format-specific creation options. GeoTIFF
        /// gets BIGTIFF and TILED when large, DEFLATE compression otherwise, and TFW in both cases.
        /// ECW and JP2ECW get a TARGET value, LARGE_OK, and the datum and projection names looked
        /// up for epsg. HFA, VRT, PCIDSK and any other format get only -of.
        /// </summary>
        private void addOutputFormat(
            ref ArrayList arguments,
            GDALTypes.RasterFormat outputRasterFormat,
            int epsg,
            bool large) 
        {
            //We always want to know the worldfile
            //For Tif the world file option is supported everywhere
            arguments.Add("-of");
            arguments.Add(GDALTypes.getRasterFormatString(outputRasterFormat));
            switch (outputRasterFormat)
            {
                case GDALTypes.RasterFormat.GEOTIFF:
                    if (large)
                    {
                        arguments.Add("-co");
                        arguments.Add("\"BIGTIFF=YES\"");
                        arguments.Add("-co");
                        arguments.Add("\"TILED=true\"");
                    }
                    else
                    {
                        arguments.Add("-co");
                        arguments.Add("\"COMPRESS=DEFLATE\"");
                    }
                    arguments.Add("-co");
                    arguments.Add("\"TFW=true\"");
                    break;
                case GDALTypes.RasterFormat.ECW:
                case GDALTypes.RasterFormat.JP2ECW:
                    // The ECW TARGET comes from application configuration, while JP2ECW always
                    // uses 0.
                    int compressionFactor = AppConfigWrapper.ecwCompressionFactor;
                    if (outputRasterFormat == GDALTypes.RasterFormat.JP2ECW)
                    {
                        compressionFactor = 0; //ecw compression defaults to 20 for jp2
                    }
                    arguments.Add("-co");
                    arguments.Add(string.Format(INVARIANT_CULTURE_INFO, "\"TARGET={0}\"", compressionFactor));
                    arguments.Add("-co");
                    arguments.Add("\"LARGE_OK=true\"");

                    string ecwDatum;
                    string ecwProj;
                    // The lookup fills both names from the EPSG code, and each is then quoted into
                    // a DATUM= or PROJ= creation option.
                    Proj4.getEcwDatumProj(epsg, out ecwDatum, out ecwProj);

                    arguments.Add("-co");
                    arguments.Add(string.Format("\"DATUM={0}\"", ecwDatum));
                    arguments.Add("-co");
                    arguments.Add(string.Format("\"PROJ={0}\"", ecwProj));
                    break;

                case GDALTypes.RasterFormat.HFA:
                case GDALTypes.RasterFormat.VRT:
                case GDALTypes.RasterFormat.PCIDSK:
            	default:
                    break;
            }
        }
              
        /// <summary>
        /// Writes one short path per line to fileName, deleting any existing file first. An input
        /// whose short name comes back empty, such as a file that does not exist, is logged and
        /// skipped, so the list can hold fewer entries than fileList.
        /// </summary>
        private void createFileList(string fileName, string[] fileList)
        {
            //Delete a possible old version
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            using (StreamWriter file = new StreamWriter(fileName))
            {
                foreach (string inputFile in fileList)
                {
                    string shortname = getShortName(inputFile);
                    if (shortname == null || shortname == "")
                    {
                        _logger.Warn("createFileList(): A short name is empty");
                        continue; //Keep going with the next file
                    }
                    
                    file.WriteLine(shortname);
                }
            }
          
        }

        #endregion
    }
}
