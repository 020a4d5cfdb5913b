/*
 * Builds a hillshade raster, plus contour-line shapefiles, for a longitude/latitude box by
 * downloading elevation tiles and running them through a chain of GDAL steps. execute stores its
 * arguments in fields, checks them and calls process, which derives every intermediate path from
 * the working directory and raster name. The stages call one another backwards:
 * translateHillshades first asks resampleHillshades for its input, which asks buildHillshades,
 * then warpDem, then mergeDem, so the work actually runs download, merge, warp, hillshade,
 * resample, translate. Each stage first checks whether its output file already exists; if it does,
 * the stage skips itself and every stage before it, so a failed run restarts from the last
 * finished file. Failures inside any stage are raised as exceptions, which execute turns into an
 * error code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Net;
using SelnoVel.Utils;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;
using static SelnoVel.GeoDataAbstractionLayer.GDALTypes;

namespace SelnoVel.GeoTools
{
    public class SrtmHillshadesTool : BaseTool
    {
        #region Constants
        private const string TOOL_COMMAND_LINE = "/createSrtmHillshades";
        /// <summary>
        /// Multiplied by the DemResolution value in warpDem to give the warp grid step, e.g.
        /// ARCSEC3_M90 gives 3 × 30.922… ≈ 92.77.
        /// </summary>
        private const double ONE_ARC_SECONDS = 30.922080775909325;
        #endregion

        #region Private Types
        /// <summary>
        /// Each value is also the multiplier warpDem applies to ONE_ARC_SECONDS; getDemCode, getUri
        /// and getDownloadSize switch on it and throw for any other value.
        /// </summary>
        public enum DemResolution
        {
            ARCSEC1_M30 = 1,
            ARCSEC3_M90 = 3,
        };
        #endregion

        #region Private Attributes
        /// <summary>
        /// Paths of the intermediate and final files. They are all set in process before any stage
        /// runs, because each stage tests its own path for existence and reads its predecessor's
        /// path.
        /// </summary>
        private string _virtualDem;
        private string _mergedDem; 
        private string _warpedMergedDem;
        private string _warpedMergedHillshades;
        private string _resampledWarpedMergedHillshades;
        private string _translatedResamledWarpedMergedHillshades;

        /// <summary>
        /// These defaults are overwritten by every execute call before any stage reads them.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Description = "A directory, where downloaded SRTM digital elevation data are cached.", GroupName = "Directory")]
        private string _demDir = @"D:\Map\Dem\VFP";
        
        [System.ComponentModel.DataAnnotations.Display(Description = "A directory, where all the output data will be placed.", GroupName = "Directory")]
        private string _workingDir = @"D:\Secure\GPS\Projekte\Italy\Elba";
        
        [System.ComponentModel.DataAnnotations.Display(Description = "A name for the resulting hillshade raster map.")]
        private string _rasterName = @"Elba_Hillshades";

        /// <summary>
        /// The four corners drive tile selection, merge clipping, the overlap test and the final
        /// resample; verifyArguments requires _lrx &gt; _ulx and _uly &gt; _lry.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Description = "Upper left longitude in WGS84 and decimal degree.")]
        private double _ulx = 10.09;
        [System.ComponentModel.DataAnnotations.Display(Description = "Upper left latitude in WGS84 and decimal degree.")]
        private double _uly = 42.88;
        [System.ComponentModel.DataAnnotations.Display(Description = "Lower right longitude in WGS84 and decimal degree.")]
        private double _lrx = 10.45;
        [System.ComponentModel.DataAnnotations.Display(Description = "Lower right latitude in WGS84 and decimal degree.")]
        private double _lry = 42.7;

        [System.ComponentModel.DataAnnotations.Display(Description = "The desired EPSG projection code for the hillshade map.")]
        private int _targetEpsg = EPSG_CODE_GOOGLE_MAPS; // Pseudo Mercator (Google, OpenStreetMap, Bing)
        [System.ComponentModel.DataAnnotations.Display(Description = "The desired pixel size in meters.")]
        private double _pixelSize = 2.388657133911;
        [System.ComponentModel.DataAnnotations.Display(Description = "The DEM  height values get multiplied with this factor before the hillshading is created.")]
        private double _verticalExageration = 2.0;
        /// <summary>
        /// Read only in warpDem: 0 and 1 leave the grid step unchanged, 2 doubles it, -2 halves it.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Description = "Horizontal resampling factor: Positive value lead to down-sampling of the DEM to ([30m, 90 m] * value). Negative values lead to up-sampling of the DEM to [30m, 90 m] / -value)")]
        private int _horizontalResampling = 1;
        [System.ComponentModel.DataAnnotations.Display(Description = "The resolution of the DEM to be downloaded and processed. Currently the following resolutions are supported: 1 Arc Sec (30 m), 3 Arc Sec (90 m)")]
        private DemResolution _demResolution = DemResolution.ARCSEC3_M90;

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Public Methods
        /// <summary>
        /// The command-line switch is handed to the base class through _toolCommandLine; all other
        /// settings arrive per call through execute.
        /// </summary>
        public SrtmHillshadesTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : base (onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        #region Run Types

        [System.ComponentModel.DataAnnotations.Display(Description = "The tool downloads SRTM digital elevation data from the internet and produces for the defined map extent a hillshade raster map and additionaly contour lines shape files.")]
        public int execute(string demDir, 
                           string workingDir, 
                           string rasterName, 
                           double ulx, 
                           double uly, 
                           double lrx, 
                           double lry,
                           int targetEpsg, 
                           double pixelSize, 
                           double verticalExageration, 
                           int horizontalResampling, 
                           DemResolution demResolution) 
            
            {
            executionStarted();

            _demDir = demDir; 
            _workingDir = workingDir; 
            _rasterName = rasterName; 
            _ulx = ulx; 
            _uly = uly; 
            _lrx = lrx; 
            _lry = lry; 
            _targetEpsg = targetEpsg; 
            _pixelSize = pixelSize; 
            _verticalExageration = verticalExageration; 
            _horizontalResampling = horizontalResampling;
            _demResolution = demResolution;

            // A rejected extent returns WRONG_ARGUMENTS before any download or GDAL call, though
            // verifyArguments may already have created the two directories.
            if (!verifyArguments())
            {
                return (int)ErrorCodes.WRONG_ARGUMENTS;
            }
            // Exceptions from any stage, including download and coordinate-transform failures, are
            // logged and reported only as EXECUTION_PROBLEM.
            try
            { 
                return process();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", e.ToString());
                return (int)ErrorCodes.EXECUTION_PROBLEM;
            }
        }
        #endregion

        #region Private Methods
        private int process()
        {
            // Every path joins the working directory and raster name with a backslash, e.g. C:\Out
            // and Map give C:\Out\Map_mergedDem.tif.
            _virtualDem = String.Format(@"{0}\{1}_virtualDem.vrt", _workingDir, _rasterName);
            _mergedDem = String.Format(@"{0}\{1}_mergedDem.tif", _workingDir, _rasterName);
            _warpedMergedDem = String.Format(@"{0}\{1}_warpedMergedDem.tif", _workingDir, _rasterName);
            _warpedMergedHillshades = String.Format(@"{0}\{1}_warpedMergedHillshades.tif", _workingDir, _rasterName);
            _resampledWarpedMergedHillshades = String.Format(@"{0}\{1}_resampledWarpedMergedHillshades.pci", _workingDir, _rasterName);
            _translatedResamledWarpedMergedHillshades = String.Format(@"{0}\{1}_translatedResamledWarpedMergedHillshades.ecw", _workingDir, _rasterName);

            // Four counted stages: warp, hillshade, resample and translate; downloading and
            // merging raise action texts but no step. A stage skipped because its file exists
            // bumps the count once and does not call the stages before it.
            _totalStepNumber = 4;
            _currentStepNumber = 0;
            raiseProgressIndicationEvent();

            // Calling only the last stage is enough, since each stage first pulls in the one
            // before it.
            translateHillshades();

            // Only the ECW file is registered as output; the intermediates and contour shapefiles
            // stay in the working directory.
            addOutputFile(_translatedResamledWarpedMergedHillshades);

            return (int)ErrorCodes.OK;
        }

        private void translateHillshades()
        {
            // An existing ECW ends the whole chain at once and is reused as is, whatever arguments
            // produced it.
            if (File.Exists(_translatedResamledWarpedMergedHillshades))
            {
                raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); // translate hillshades
                return;
            }
            
            // Runs first so the PCIDSK input exists; it throws on failure instead of returning.
            resampleHillshades();

            raiseActionIndicationEvent("About translating the warped, merged and resampled hillshades to the ECW format");


            int err;
            GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            // Converts the resampled PCIDSK raster to ECW with the target EPSG; any nonzero result
            // counts as failure.
            err = gdal.gdalTranslate(_targetEpsg, _resampledWarpedMergedHillshades, null, RasterFormat.ECW, _translatedResamledWarpedMergedHillshades, true, ColorTable.DEFAULT);
            if (err != 0)
            {
                throw new System.Exception(String.Format("translateHillshades(): Failed to generate file {0}", _translatedResamledWarpedMergedHillshades));
            }

            // clean error prone files
            string file = _translatedResamledWarpedMergedHillshades + ".aux.xml";
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
        }

        private void resampleHillshades()
        {
            // An existing PCIDSK file skips this stage and all earlier ones.
            if (File.Exists(_resampledWarpedMergedHillshades))
            {
                raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); 
                return;
            }

            buildHillshades();

            raiseActionIndicationEvent("About resampling the warped and merged hillshades");
            // Projects the upper-left and lower-right WGS84 corners into the target system; the
            // upper-left yields xmin and ymax, the lower-right xmax and ymin. z is reset each time
            // because transform_degree takes it by ref.
            double x, y, z;
            x = _ulx;
            y = _uly;
            z = 0;
            if (!Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, _targetEpsg, ref x, ref y, ref z))
            {
                throw new System.Exception (String.Format("resampleHillshades(): Can't transform coordinaters. Failed to generate file {0}", _resampledWarpedMergedHillshades));
            }
 
            double xmin = x;
            double ymax = y;
            x = _lrx;
            y = _lry;
            z = 0;
            if (!Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, _targetEpsg, ref x, ref y, ref z))
            {
                throw new System.Exception(String.Format("resampleHillshades(): Can't transform coordinaters. Failed to generate file {0}", _resampledWarpedMergedHillshades));
            }

            double xmax = x;
            double ymin = y;
            int err;
            GDALInterface gdal = GDALProvider.getInstance (GDAL_DEFAULT_PROVIDER);
            // Source and target EPSG are the same, so this warp only clips the hillshades to the
            // projected box and resamples them with cubic interpolation to square _pixelSize
            // pixels, written as PCIDSK.
            err = gdal.gdalWarp(_targetEpsg, _targetEpsg, null, null, 
                0, false, false, 
                ResamplingAlgorithm.CUBIC, 
                xmin, xmax, ymin, ymax, 
                _warpedMergedHillshades, _pixelSize, _pixelSize, 
                RasterFormat.PCIDSK, 
                _resampledWarpedMergedHillshades,
                false);

            if (err != 0)
            {
                throw new System.Exception(String.Format("resampleHillshades(): Failed to generate file {0}", _resampledWarpedMergedHillshades));
            }
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); // resample hillshades
        }

        private void buildHillshades()
        {
            // An existing hillshade GeoTIFF skips this stage and all earlier ones.
            if (File.Exists(_warpedMergedHillshades))
            {
                raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); 
                return;
            }
            
            warpDem();

            raiseActionIndicationEvent("About calculating the hillshades from the warped and merged Digital Elevation Model (DEM)");

            int err;
            GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            // The vertical exaggeration scales the heights before shading, so 2.0 deepens the
            // relief; the other numeric arguments are fixed for every run.
            err = gdal.gdaldemHillshade(_targetEpsg, _verticalExageration, 1.0, 315.0, 65.0, _warpedMergedDem, RasterFormat.GEOTIFF, _warpedMergedHillshades);
            if (err != 0)
            {
                throw new System.Exception(String.Format("buildHillshades(): Failed to generate file {0}", _warpedMergedHillshades));
            }
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); // build hillshades
        }

        private void warpDem()
        {
            // An existing warped DEM skips this stage, the merge and therefore contour generation
            // as well.
            if (File.Exists(_warpedMergedDem))
            {
                raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); 
                return;
            }

            // The merge also writes the contour shapefiles, so they are only produced when the
            // warped DEM is missing.
            mergeDem();
            
            raiseActionIndicationEvent("About warping the merged Digital Elevation Model (DEM) data");

            int err;
            GDALInterface gdal = GDALProvider.getInstance (GDAL_DEFAULT_PROVIDER);
            // Example: ARCSEC3_M90 gives 92.77; a resampling of 2 makes it 185.53, and -3 makes it
            // 30.92. Zero leaves the base step.
            double gridStep = ONE_ARC_SECONDS * ((int)_demResolution);
            if (_horizontalResampling != 0)
            {
                if (_horizontalResampling > 0)
                {
                    gridStep *= _horizontalResampling;
                }
                else
                {
                    gridStep /= -_horizontalResampling;
                }
            }
            // Reprojects the merged WGS84 DEM into the target system at gridStep with cubic
            // resampling; the four zeros take the place of the box that resampleHillshades passes.
            err = gdal.gdalWarp(
                Proj4.WORLD_GEODETIC_SYSTEM, _targetEpsg, 
                null, null, 
                0, false, false, 
                ResamplingAlgorithm.CUBIC, 
                0,0,0,0, 
                _mergedDem, gridStep, gridStep,
                RasterFormat.GEOTIFF, _warpedMergedDem, 
                false);

            if (err != 0)
            {
                throw new System.Exception(String.Format("warpDem(): Failed to generate file {0}", _warpedMergedDem));
            }
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber); // warp dem
        }

        private void mergeDem()
        {
            int err;
            GDALInterface gdal;

            // A merged DEM from an earlier run skips download and merge but still falls through to
            // contour generation below.
            if (!File.Exists(_mergedDem)) // ugly hack to have a restart in case of an error
            {
                gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

                // An existing virtual raster also skips downloading, so tiles are fetched only
                // when neither the VRT nor the merged TIFF exists.
                if (!File.Exists(_virtualDem))
                {
                    getDemFiles();
                    // Every .hgt left in the working directory goes into the VRT, after
                    // getDemFiles has removed those not overlapping the box. Bounds widen to whole
                    // degrees, e.g. 10.09–10.45 by 42.7–42.88 gives x 10..11 and y 42..43.
                    string[] files = Directory.GetFiles(_workingDir, "*.hgt");
                    int minX = (int)Math.Floor(_ulx);
                    int maxX = (int)Math.Ceiling(_lrx);
                    int minY = (int)Math.Floor(_lry);
                    int maxY = (int)Math.Ceiling(_uly);

                    err = gdal.gdalMerge_virtualRaster(0.0, false, Proj4.WORLD_GEODETIC_SYSTEM, null, files, minX, maxX, minY, maxY, RasterFormat.VRT, _virtualDem, true);
                    if (err != 0)
                    {
                        throw new System.Exception(String.Format("mergeDem(): Failed to generate file {0}", _virtualDem));
                    }
                }

                raiseActionIndicationEvent("About merging the Digital Elevation Model (DEM) data");

                // Cuts the virtual mosaic to the exact requested box as GeoTIFF, the input for
                // both warpDem and the contour lines.
                err = gdal.gdalTranslate(Proj4.WORLD_GEODETIC_SYSTEM, _virtualDem, null, null, _ulx, _lrx, _lry, _uly, RasterFormat.GEOTIFF, _mergedDem, false, ColorTable.DEFAULT);
                if (err != 0)
                {
                    throw new System.Exception(String.Format("mergeDem(): Failed to generate file {0}", _mergedDem));
                }
            }

            // Maps pixel size to a level by rounding its base-2 logarithm: 2.3887 gives log2 ≈
            // 1.26, rounded to 1, level 16; 76.4 gives ≈ 6.26, rounded to 6, level 11.
            // Convert.ToInt32 rounds halves to even.
            double pixelBase = Math.Log(_pixelSize) / Math.Log(2.0);
            int zoomLevel = 17 - Convert.ToInt32(pixelBase);
            int contourInterval = getRecommendedContourInterval (zoomLevel);
            createContourLines(contourInterval);
            // At level 11 a second contour set at 50 is written; if the recommended interval is
            // also 50, the existence check in createContourLines makes this call return at once.
            if (zoomLevel == 11)
            {
                createContourLines(50);
            }
        }

        private void createContourLines(int contourInterval)
        {
            int err;
            GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            // Named after the merged DEM plus the interval, e.g. Map_mergedDem_Contour50.shp
            // beside it, so each interval gets its own file and an existing one is never
            // regenerated.
            string contourFile = string.Format(@"{0}\{1}_Contour{2}.shp", Path.GetDirectoryName(_mergedDem), Path.GetFileNameWithoutExtension(_mergedDem), contourInterval);
            if (File.Exists (contourFile))
            {
                return;
            }

            raiseActionIndicationEvent(String.Format("About calculating contour lines with interval {0} meters from the Digital Elevation Model (DEM) Data", contourInterval));

            // Contours come from the clipped merged DEM, not from the warped one.
            err = gdal.gdalContour(1, "ele", 
                false, null, 
                contourInterval,
                0,
                null, 
                _mergedDem, contourFile);

            if (err != 0)
            {
                throw new System.Exception(String.Format("createContourLines(): Failed to contour generate shape file {0}", contourFile));
            }
        }
        
        /// <summary>
        /// Dispatches on _demResolution like getUri and getDownloadSize, so a new resolution needs
        /// a case in all three.
        /// </summary>
        private string getDemCode(int x, int y)
        {
            switch (_demResolution)
            {
                case DemResolution.ARCSEC1_M30: return getDemCode_1ArcSec(x, y);
                case DemResolution.ARCSEC3_M90: return getDemCode_3ArcSec(x, y);
                default: throw new System.Exception("getDemCode(): Dem resolution not supported");
            }
        }

        /// <summary>
        /// Builds the latitude/longitude tile name with two latitude and three longitude digits.
        /// Example: x = 10, y = 42 gives "N42E010"; negative values pick S or W with the absolute
        /// degrees, so x = -5, y = -1 gives "S01W005". The format takes y
        /// as argument 1 and x as argument 0.
        /// </summary>
        private string getDemCode_1ArcSec(int x, int y)
        {
            string code = (y >= 0 ? "N" : "S") + "{1:D2}" + (x >= 0 ? "E" : "W") + "{0:D3}";
            string demCode = String.Format(code, Math.Abs(x), Math.Abs(y));
            return demCode;
        }
        /// <summary>
        /// The row letter comes from the latitude band and the column from x + 31: (1, 10) gives
        /// "K32". For negative y the band shifts down by one and gets an S prefix, so y = -1 with x
        /// = 0 gives "SA31".
        /// </summary>
        private string getDemCode_3ArcSec(int x, int y)
        {
            string demCode = "";
            int absY = Math.Abs(y);
            if (y < 0)
            {
                demCode += "S";
                absY--;
            }
            demCode += (char)(absY + (int)'A');
            demCode += String.Format("{0:D2}", x + 31);
            return demCode;
        }
        /// <summary>
        /// The resolution picks the remote folder; fileName is appended unchanged.
        /// </summary>
        private Uri getUri(string fileName)
        {
            switch (_demResolution)
            {
                case DemResolution.ARCSEC1_M30: return new Uri(String.Format("http://www.viewfinderpanoramas.org/dem1/{0}", fileName));
                case DemResolution.ARCSEC3_M90: return new Uri(String.Format("http://www.viewfinderpanoramas.org/dem3/{0}", fileName));
                default: throw new System.Exception("getUri(): Dem resolution not supported");
            }
        }

        /// <summary>
        /// Returns true when the zip is already cached or downloads into _demDir, and false only
        /// when the server answered 404 or 300. Every other failure throws.
        /// </summary>
        private bool downloadZipFile(string fileName)
        {
            string localFileName = Path.Combine(_demDir, fileName);

            WebClient client = new WebClient();
            // Any existing file counts as cached and skips the download.
            if (File.Exists (localFileName))
            {
                return true;
            }
            Uri uri = getUri(fileName);

            try
            {
                client.DownloadFile(uri, localFileName);
                _logger.InfoFormat("downloadZipFile(): Downloaded successfully the file {0}", fileName);
                return true;
            }
            catch (WebException we) 
            {
                // A zero-length file left by the failed transfer is removed, so the cache check
                // does not take it for a finished download on the next attempt.
                if (File.Exists (localFileName))
                {
                    System.IO.FileInfo fileInfo = new System.IO.FileInfo(localFileName);
                    if (fileInfo.Length == 0) // file size = 0
                    {
                        _logger.WarnFormat("downloadZipFile(): A file {0} with size 0 got downloaded. Will delete it!", fileName);
                        File.Delete(localFileName);
                    }
                }
                // Without a response there is no status code, so such failures throw below.
                HttpWebResponse response = (HttpWebResponse)we.Response;
                HttpStatusCode httpStatusCode = 0;
                string httpStatusMessage = "\"Can't be figured out!\""; 
                if (response != null)
                {
                    httpStatusCode = response.StatusCode;
                    httpStatusMessage = httpStatusCode.ToString();
                }
                _logger.WarnFormat("downloadZipFile(): Problems to download file {0} from {1} because {2}: Status={3}", fileName, uri, we.Message, httpStatusMessage);
                // Only these two statuses mean the tile is absent and return false; other
                // statuses, and the missing-response case, fall through to the throw.
                if (httpStatusCode == HttpStatusCode.NotFound || httpStatusCode == HttpStatusCode.MultipleChoices)
                {
                    return false;
                }
            }
            catch (System.Exception exc)
            {
                // Non-web failures are only logged here before the common throw below.
                _logger.ErrorFormat("downloadZipFile(): Problems to download file {0}. Exception={1}", fileName, exc.ToString());
            }
            throw new System.Exception("downloadZipFile(): Can't get a file");
        }

        /// <summary>
        /// Calls the single attempt up to nrTrials times and stops at the first true. An exception
        /// from an attempt leaves the loop at once, and nrTrials of zero or less returns false
        /// without trying.
        /// </summary>
        private bool downloadZipFile(string fileName, int nrTrials)
        {
            for (int i=0; i < nrTrials; i++)
            {
                bool success = downloadZipFile(fileName);
                if (success)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Downloads and unzips the tiles, then deletes each .hgt in the working directory whose
        /// one-degree cell misses the box, so the merge sees only the tiles it needs. isOverlapping
        /// throws for a name outside the seven-character N/S–E/W pattern.
        /// </summary>
        private void getDemFiles()
        {
            downloadDem(); // besser am Anfang

            string[] fileEntries = Directory.GetFiles(_workingDir, "*.hgt");
            foreach (string fileName in fileEntries)
            {
                if (! isOverlapping (fileName))
                {
                    File.Delete (fileName); // not required
                }
            }
        }

        /// <summary>
        /// A tile whose download returns false is skipped without error; otherwise each non-empty
        /// entry of the zip is extracted into the working directory.
        /// </summary>
        private void downloadDem(int x, int y)
        {
            string demCode = getDemCode(x, y);
            string zipFileName = demCode + ".zip";

            if (downloadZipFile(zipFileName, NR_DOWNLOAD_TRIALS))
            {
                string zipFile = Path.Combine(_demDir, zipFileName);
                Unzip unzip = new Unzip(zipFile);
                string[] files = unzip.GetFiles();
                foreach (string file in files)
                {
                    if (file != "")
                    {
                        // Entries resolving outside the working directory are logged and not
                        // extracted.
                        if (!isInsideDirectory(_workingDir, file))
                        {
                            _logger.WarnFormat("downloadDem(): Skipping archive entry {0} of {1}, as it would be placed outside of {2}", file, zipFileName, _workingDir);
                            continue;
                        }
                        unzip.Extract(file, _workingDir);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the entry against the base and checks the prefix, case-insensitively: base
        /// D:\Work with entry ..\x.hgt resolves to D:\x.hgt and returns false.
        /// </summary>
        private bool isInsideDirectory(string baseDir, string entryName)
        {
            string basePath = Path.GetFullPath(String.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator keeps a sibling such as D:\Work2 from passing the prefix test
            // for D:\Work.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName));
            return targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Area one zip covers, in degrees, as divided into the box in downloadDem: 1×1 for one arc
        /// second, 6 wide by 4 high for three.
        /// </summary>
        private void getDownloadSize (out double downloadSizeX, out double downloadSizeY)
        {
            switch (_demResolution)
            {
                case DemResolution.ARCSEC1_M30: 
                    {
                        downloadSizeX = 1;
                        downloadSizeY = 1;
                        return;
                    }
                case DemResolution.ARCSEC3_M90: 
                    {
                        downloadSizeX = 6;
                        downloadSizeY = 4;
                        return;
                    }
                default: throw new System.Exception("getDownloadSize(): Download size not yet support");
            }
        }

        private void downloadDem()
        {
            double downloadSizeX, downloadSizeY;
            getDownloadSize(out downloadSizeX, out downloadSizeY);

            // All .hgt files are deleted first, so only tiles unzipped in this run reach the
            // merge.
            string[] fileEntries = Directory.GetFiles(_workingDir, "*.hgt");
            foreach (string fileName in fileEntries)
                File.Delete(fileName); // alte bereinigen

            // Example with the default box at three arc seconds: x floor(1.68)=1 to
            // ceil(1.74)-1=1, y floor(10.675)=10 to ceil(10.72)-1=10, so one zip at (1, 10). At
            // one arc second the same box gives the single cell (10, 42).
            int minX = (int)Math.Floor(_ulx / downloadSizeX);
            int maxX = (int)Math.Ceiling(_lrx / downloadSizeX) - 1;
            int minY = (int)Math.Floor(_lry / downloadSizeY);
            int maxY = (int)Math.Ceiling(_uly / downloadSizeY) - 1;
            int totalCode = (maxX - minX + 1) * (maxY - minY + 1);
            int it = 0;
            // Rows are the outer loop and columns the inner; it numbers the tiles 1..totalCode in
            // the action text.
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    raiseActionIndicationEvent(String.Format("About downloading a Digital Elevation Model (DEM) tile from SRTM90. This is the tile {0} of {1}", ++it, totalCode));
                    downloadDem(x, y);
                }
            }
        }

        private bool verifyArguments()
        {
            try
            {
                // Missing directories are created as a side effect, even when the extent checks
                // below then fail; an exception from creation returns false.
                if (!Directory.Exists(_demDir))
                {
                    Directory.CreateDirectory(_demDir);
                }
                if (!Directory.Exists(_workingDir))
                {
                    Directory.CreateDirectory(_workingDir);
                }
                // Equal values are rejected too, so a zero-width or zero-height box never reaches
                // the download.
                if (_lrx <= _ulx)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but lrx must be bigger then ulx");
                    return false;
                }
                if (_uly <= _lry)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but uly must be bigger then lry");
                    return false;
                }
                return true;
            }
            catch (System.Exception e) // bad programming
            {
                _logger.ErrorFormat("verifyArguments(): Problems to parse. Exception = {0}", e.ToString());
            }
            return false;
        }

        private void getLowerLeftCoordinates(out double x, out double y, string demFileName)
        {
            // Parses names like N42E010: characters 1–2 give y = 42 and 4–6 give x = 10; S and W
            // then negate them.
            string prefix = Path.GetFileNameWithoutExtension(demFileName);
            if (prefix.Length != 7)
            {
                throw new System.Exception(String.Format("getLowerLeftCoordinates(): Scheme {0} is not 7 char long", prefix));
            }
            string yPrefix = prefix.Substring(1,2);
            string xPrefix = prefix.Substring(4,3);
            try
            {
                x = Convert.ToDouble(xPrefix);
                y = Convert.ToDouble(yPrefix);
            }
            catch (System.Exception) // bad programming
            {
                throw new System.Exception(String.Format("getLowerLeftCoordinates(): Can't read x/y out of scheme {0}", prefix));
            }
            // The letters are checked only after the numbers parse, so a non-numeric name fails
            // above and a bad letter fails here.
            if (prefix[0] != 'N' && prefix[0] != 'S')
            {
                throw new System.Exception(String.Format("getLowerLeftCoordinates(): Neither N nor S in scheme {0}", prefix));
            }
            if (prefix[3] != 'W' && prefix[3] != 'E')
            {
                throw new System.Exception(String.Format("getLowerLeftCoordinates(): Neither W nor E in scheme {0}", prefix));
            }
            if (prefix[0] == 'S')
            {
                y = -y;
            }
            if (prefix[3] == 'W')
            {
                x = -x;
            }
        }

        /// <summary>
        /// Returns false only when the tile range lies wholly at or below minReference or wholly at
        /// or above maxReference, so touching edges count as no overlap. E.g. against 10.09–10.45,
        /// tile 10–11 overlaps and tile 9–10 does not.
        /// </summary>
        private bool isOverlapping(double minReference, double maxReference, double min, double max)
        {
            if (min < minReference && max <= minReference)
            {
                return false;
            }
            if (max > maxReference && min >= maxReference)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each .hgt is taken as a one-degree cell from its lower-left corner, e.g. N42E010 covers
        /// x 10–11 and y 42–43, and it must overlap the box on both axes.
        /// </summary>
        private bool isOverlapping(string demFileName)
        {
            double yLowerLeft, xLowerLeft;
            getLowerLeftCoordinates (out xLowerLeft, out yLowerLeft, demFileName);

            double xMin = xLowerLeft;
            double yMax = yLowerLeft + 1;
            double xMax = xLowerLeft + 1;
            double yMin = yLowerLeft;

            if (!isOverlapping(_ulx, _lrx, xMin, xMax)) return false;
            if (!isOverlapping(_lry, _uly, yMin, yMax)) return false;
            return true;
        }
        #endregion
        #endregion
    }
}
