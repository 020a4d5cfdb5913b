/*
 * Builds a forest raster for a WGS84 bounding box and writes a GRASS shell script that turns that
 * raster into a forest shape file. execute stores its arguments in fields, checks them and runs
 * process. process uses CORINE land cover when both requested corners lie inside the CORINE
 * extent, and MODIS otherwise. The chosen data is downloaded into a cache directory, cut to the
 * extent, then warped and translated into the target EPSG in the working directory; for CORINE,
 * the forest, rock and ice vector classes are also clipped, reprojected and merged. Most steps
 * return an existing output file instead of redoing work, and the data type and percent bounds are
 * fields that process must set before warp, translate and the script writer read them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using SelnoVel.Configuration;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.Utils;
namespace SelnoVel.GeoTools
{
    /// <summary>
    /// Holds one request in fields that execute overwrites on every call, and the pipeline methods
    /// read those fields rather than taking parameters, so each run depends on the values of the
    /// latest execute.
    /// </summary>
    public class ForestDownloadTool : BaseTool
    {
        #region Constants, Members, Constructor

        /// <summary>
        /// Assigned to the base class command-line field in the constructor.
        /// </summary>
        private const string TOOL_COMMAND_LINE = "/forestDownload";
        /// <summary>
        /// Base name of both the cached CORINE raster zip and the GeoTIFF extracted from it under
        /// Corine_100 in the forest directory.
        /// </summary>
        private const string CORINE_RASTER_NAME = "g100_06";
        /// <summary>
        /// Layer names of the three merged CORINE shape files in the working directory;
        /// getCorineVector passes each one to mergeCorineVector, which appends .shp.
        /// </summary>
        public const string CORINE_SHAPE_FORESTS = "Corine_Forests_900913";
        public const string CORINE_SHAPE_ROCK = "Corine_Rock_900913";
        public const string CORINE_SHAPE_ICE = "Corine_Ice_900913";

        /// <summary>
        /// The values are explicit, so a field of this type that has not been assigned yet holds
        /// MODIS_500.
        /// </summary>
        public enum LandCoverDataType
        {
            MODIS_500 = 0,
            CORINE_100 = 1
        }

        /// <summary>
        /// Set by process through figureOutLandCoverDataType and read afterwards by warp and
        /// translate to choose the source projection, resampling, nodata values and output format.
        /// </summary>
        LandCoverDataType _landCoverDataType;

        /// <summary>
        /// Maps each CORINE class code either to a plain description or to a full download address;
        /// downloadCorineVector treats values containing "http" as addresses and builds candidate
        /// addresses from the others.
        /// </summary>
        Dictionary<int, string> _corineVectorUri;

        /// <summary>
        /// These initial values only hold until execute, which assigns every one of these fields
        /// from its arguments.
        /// </summary>
        [Display(Description = "The directory, where the Modis and Corine satellite images are cached for future use.", GroupName = "Directory")]
        string _forestDir = @"D:\Map\LandCover";
        [Display(Description = " The working directory, where the final raster maps gets placed.", GroupName = "Directory")]
        string _workingDir = @"D:\Secure\GPS\Projekte\Switzerland\Forest";
        [Display(Description = "Name of the final raster output file without extension.")]
        string _rasterName = "Switzerland";
        /// <summary>
        /// The four bounds form the requested extent; verifyArguments requires lrx greater than ulx
        /// and uly greater than lry.
        /// </summary>
        [Display(Description = "Upper left longitude in WGS84 and decimal degree.")]
        double _ulx = 5.90;
        [Display(Description = "Upper left latitude in WGS84 and decimal degree.")]
        double _uly = 47.90;
        [Display(Description = "Lower right longitude in WGS84 and decimal degree.")]
        double _lrx = 10.52;
        [Display(Description = "Lower right latitude in WGS84 and decimal degree.")]
        double _lry = 45.80;
        [Display(Description = "The EPSG code to which the forest data shall be translated to.")]
        int _targetEpsg = EPSG_CODE_GOOGLE_MAPS;
        /// <summary>
        /// Also sets the small-area threshold of the script, which calculateDeletebleForests
        /// derives as the area of a 2 by 2 pixel block.
        /// </summary>
        [Display(Description = "The pixel size (in meters), where to the raster shall be resampled.")]
        double _pixelSize = 19.109257071294063;
        /// <summary>
        /// Inclusive lower bound written into the r.mapcalc test of the script; process replaces
        /// both bounds with 23 and 25 when CORINE is chosen.
        /// </summary>
        [Display(Description = "Lower limit of percentage to be considered as forest.")]
        int _fromForestPercent = 50;
        [Display(Description = "Upper limit of percentage to be considered as forest.")]
        int _toForestPercent = 100;

        /// <summary>
        /// Tile codes that calculateModisCode accepts; a computed code that is not in this list is
        /// logged and its tile skipped.
        /// </summary>
        readonly string[] VALID_MODIS_CODES = {"FE1718", "FE1920", "FE2122", "HG1718", "HG1920", "HG2122", "HG3334", "HG3536", "HG4950", "HG5152", "HG5354", "HG5556", "HG5758", "HG5960", "KJ1718", "KJ1920", "KJ2122", "KJ2324", "KJ3132", "KJ3334", "KJ3536", "KJ3738", "KJ3940", "KJ4950", "KJ5152", "KJ5354", "KJ5556", "KJ5758", "KJ5960", "ML1516", "ML1718", "ML1920", "ML2122", "ML2324", "ML2526", "ML3132", "ML3334", "ML3536", "ML3738", "ML3940", "ML4748", "ML4950", "ML5152", "ML5354", "ML5556", "ML5758", "PN1314", "PN1516", "PN1718", "PN1920", "PN2122", "PN2526", "PN2728", "PN2930", "PN3132", "PN3334", "PN3536", "PN3738", "PN3940", "PN4344", "PN4546", "PN4748", "PN4950", "PN5152", "RQ0304", "RQ0506", "RQ1112", "RQ1314", "RQ1516", "RQ1718", "RQ1920", "RQ2526", "RQ2728", "RQ2930", "RQ3132", "RQ3334", "RQ3536", "RQ3738", "RQ3940", "RQ4142", "RQ4344", "RQ4546", "RQ4748", "RQ4950", "RQ5152", "TS0910", "TS1112", "TS1314", "TS1516", "TS1718", "TS1920", "TS2122", "TS2526", "TS2728", "TS2930", "TS3132", "TS3334", "TS3536", "TS3738", "TS3940", "TS4142", "TS4344", "TS4546", "TS4748", "TS4950", "TS5152", "TS5354", "TS5556", "VU0102", "VU0304", "VU0506", "VU0708", "VU0910", "VU1112", "VU1314", "VU1516", "VU1718", "VU1920", "VU2122", "VU2324", "VU2728", "VU2930", "VU3132", "VU3334", "VU3536", "VU3738", "VU3940", "VU4142", "VU4344", "VU4546", "VU4748", "VU4950", "VU5152", "VU5354", "VU5556", "VU5758", "VU5960", "XW0102", "XW0304", "XW0506", "XW0708", "XW0910", "XW1112", "XW1314", "XW1516", "XW1718", "XW1920", "XW2122", "XW2324", "XW2526", "XW2728", "XW3132", "XW3334", "XW3536", "XW3738", "XW3940", "XW4142", "XW4344", "XW4546", "XW4748", "XW4950", "XW5152", "XW5354", "XW5556", "XW5758", "XW5960"};

        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The CORINE class table is built here, so downloadCorineVector can look up codes on any
        /// later run of the instance.
        /// </summary>
        public ForestDownloadTool(ActionIndicationDelegate onActionIndicationHandler,
                                  ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
            initCorineVectorUri();
        }

        #endregion
        #region Public method:  

        /// <summary>
        /// Returns ERROR_PARAMETER_VERIFICATION when verifyArguments fails, ERROR_EXCEPTION after
        /// logging any exception thrown by the pipeline, and otherwise the result of process, which
        /// is 0. The fields are assigned before verification, so the properties reflect the last
        /// call even when it fails.
        /// </summary>
        [Display(Description = "Downloads forest coverage data from the internet.")]
        public int execute(string forestDir,
                           string workingDir,
                           string rasterName,
                           double ulx,
                           double uly,
                           double lrx,
                           double lry,
                           int targetEpsg,
                           double pixelSize,
                           int fromForestPercent,
                           int toForestPercent)
        {
            executionStarted();

            _forestDir = forestDir;
            _workingDir = workingDir;
            _rasterName = rasterName;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;
            _targetEpsg = targetEpsg;
            _pixelSize = pixelSize;
            _fromForestPercent = fromForestPercent;
            _toForestPercent = toForestPercent;

            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }

            try
            {
                // Every download, GDAL or file failure below surfaces as an exception that is
                // caught here.
                return process();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", e.ToString());
                return ERROR_EXCEPTION;
            }
        }
        #endregion
        #region Private methods:  

        private int process()
        {
            // All outputs below are written into the working directory.
            if (!Directory.Exists(_workingDir))
            {
                Directory.CreateDirectory(_workingDir);
            }

            // Must run before warp and translate, because both branch on the stored type.
            _landCoverDataType = figureOutLandCoverDataType(_ulx, _uly, _lrx, _lry);

            string inputFile = "";

            switch (_landCoverDataType)
            {
                case LandCoverDataType.MODIS_500:
                    inputFile = getExtentModis();
                    break;

                case LandCoverDataType.CORINE_100:
                    inputFile = getExtentCorine();
                    // For CORINE the raster holds class codes, not percentages. The mapcalc test
                    // ">= 23 and <= 25" in the shell script then selects classes 23 to 25 and
                    // overrides the caller's percent range; the properties expose these overridden
                    // values.
                    _fromForestPercent = 23;
                    _toForestPercent = 25;
                    getCorineVector();
                    break;
            }

            // warp reads the extracted raster and writes the PCIDSK file; the script imports that
            // warped file, not the translated one.
            string outputFile = warp(inputFile);

            inputFile = translate(outputFile);

            // Runs after the switch, so the CORINE override of the percent bounds reaches the
            // r.mapcalc line of the script.
            createShellScript(outputFile);



            return 0;
        }

        #region Methods to load MODIS data

        /// <summary>
        /// Downloads and unpacks every tile that covers the extent into the working directory,
        /// merges the tiles into a virtual raster and cuts the extent out of it as a GeoTIFF. Each
        /// step reads files that the previous step wrote.
        /// </summary>
        string getExtentModis()
        {
            downloadModis();
            string virtualRaster = mergeModis();
            string raster = extractModis(virtualRaster);
            return raster;
        }

        /// <summary>
        /// Turns tile indices into a code. y in -4..4 picks a letter pair at index y+4, and x gives
        /// two column numbers, b = 31 + 2x and b + 1, each written with at least two digits.
        /// Example: x=0, y=2 gives letters[6] "TS" and b=31, so "TS3132", which is in
        /// VALID_MODIS_CODES. Indices outside the ranges, or codes missing from the list, return
        /// null.
        /// </summary>
        string calculateModisCode(int x,
                                  int y)
        {
            if ((x < -30) || (x > 29))
            {
                return null;
            }

            if ((y < -4) || (y > 4))
            {
                return null;
            }

            string[] letters = new string[9];
            letters[0] = "FE";
            letters[1] = "HG";
            letters[2] = "KJ";
            letters[3] = "ML";
            letters[4] = "PN";
            letters[5] = "RQ";
            letters[6] = "TS";
            letters[7] = "VU";
            letters[8] = "XW";

            int b = 31 + ((2 * x));
            string code = string.Format("{0}{1:D2}{2:D2}", letters[y + 4], b, b + 1);
            foreach (string vcode in VALID_MODIS_CODES)
            {
                if (code == vcode)
                {
                    return code;
                }
            }

            _logger.WarnFormat("calculateModisCode(): Sorry, there are no data for the requested tile {0}", code);
            return null;
        }

        /// <summary>
        /// Returns the cached .tif.gz path when it exists; otherwise it fetches the file over FTP
        /// into the cache. Returns null when the tile has no valid code or the server reports the
        /// file as unavailable; any other failure ends in an exception.
        /// </summary>
        string downloadModis(int x,
                             int y)
        {
            string modisCode = calculateModisCode(x, y);
            if (modisCode == null)
            {
                return null;
            }

            // The cache path carries the tile code, so a tile already present under the forest
            // directory is reused without contacting the server.
            string file = string.Format(@"{0}\Modis_500\VCF_COL5_2010_MOD44B\MOD44B_V5_TRE.2010.{1}.tif.gz", _forestDir, modisCode);
            if (File.Exists(file))
            {
                return file;
            }

            string directory = Path.GetDirectoryName(file);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // GetFileNameWithoutExtension drops ".gz" and the Replace drops ".tif". For tile
            // TS3132 this leaves MOD44B_V5_TRE.2010.TS3132, which serves as both folder and file
            // name in the FTP path on the configured modisServer.
            string onlyFile = Path.GetFileNameWithoutExtension(file);
            onlyFile = onlyFile.Replace(".tif", "");
            Uri uri = new Uri(string.Format(@"ftp://{1}/modis/VCF/Collection_5/2010/{0}/{0}.tif.gz", onlyFile, AppConfigWrapper.modisServer));
            FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(uri);
            // Binary mode transfers the compressed bytes unchanged.
            ftpRequest.UseBinary = true;
            ftpRequest.Method = WebRequestMethods.Ftp.DownloadFile;
            try
            {
                FtpWebResponse ftpResponse = (FtpWebResponse)ftpRequest.GetResponse();
                Stream responseStream = ftpResponse.GetResponseStream();
                using (FileStream fs = File.Create(file))
                {
                    responseStream.CopyTo(fs);
                }
                ftpResponse.Close();
                return file;
            }
            catch (System.Net.WebException we)
            {
                FtpWebResponse response = (FtpWebResponse)we.Response;
                FtpStatusCode errorCode = response != null ? response.StatusCode : FtpStatusCode.Undefined;
                _logger.WarnFormat("downloadModis(): Problems to download file {0} because {1}. Status={2}", file, we.Message, errorCode.ToString());
                // A file-unavailable status means the tile does not exist on the server and is
                // skipped by returning null. Every other failure falls through to the exception
                // below, as does a failure without a reply.
                if (errorCode == FtpStatusCode.ActionNotTakenFileUnavailable)
                {
                    return null;
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("downloadZipFile(): Problems to download file {0}. Exception={1}", file, e.ToString());
            }
            throw new Exception(string.Format("downloadModis(): Can't get the file {0}", file));
        }

        /// <summary>
        /// Extracts only the archive entries whose extension is tif, compared without regard to
        /// case, into the working directory, and deletes any existing copy first. A failed
        /// extraction is logged and does not throw. mergeModis later finds these extracted files by
        /// name pattern.
        /// </summary>
        void extractFromZipFile(string zipFile)
        {
            Unzip u = new Unzip(zipFile);
            string[] files = null;
            files = u.GetFiles();
            if ((files == null) || (files.Length == 0))
            {
                _logger.WarnFormat("extractFromZipFile(): Zip file doesn't contain files {0}", zipFile);
                return;
            }

            foreach (string file in files)
            {
                string extension = Path.GetExtension(file);
                // Example: ".TIF" becomes "tif".
                extension = extension.Replace(".", "").ToLower();
                if (extension == "tif")
                {
                    string destination = string.Format(@"{0}\{1}", _workingDir, file);
                    if (File.Exists(destination))
                    {
                        File.Delete(destination);
                    }
                    bool b = u.Extract(file, Path.GetDirectoryName(destination));
                    if (!b)
                    {
                        _logger.WarnFormat("extractFromZipFile(): Problems to extract {0} from {1}", file, zipFile);
                    }
                }
            }
        }

        /// <summary>
        /// Converts the extent into tile index ranges. Longitudes are divided by 12 and latitudes
        /// by 16; the lower bound is floored and the upper bound ceiled. With the default extent,
        /// ulx 5.90 gives 0, lrx 10.52 gives 1, lry 45.80 gives 2 and uly 47.90 gives 3, so only
        /// tile x=0, y=2 is fetched.
        /// </summary>
        void downloadModis()
        {
            int xMin = Convert.ToInt32(Math.Floor(_ulx / 12.0));
            int xMax = Convert.ToInt32(Math.Ceiling(_lrx / 12.0));
            int yMin = Convert.ToInt32(Math.Floor(_lry / 16.0));
            int yMax = Convert.ToInt32(Math.Ceiling(_uly / 16.0));
            // The upper bounds are exclusive, so the last index visited is one below the ceiled
            // value; for example, uly 48 gives yMax 3 and the loop stops at y=2. Tiles that return
            // null are skipped.
            for (int y = yMin; y < yMax; y++)
            {
                for (int x = xMin; x < xMax; x++)
                {
                    string zipFile = downloadModis(x, y);
                    if (zipFile != null)
                    {
                        extractFromZipFile(zipFile);
                    }
                }
            }
        }

        /// <summary>
        /// Builds &lt;raster&gt;.vrt from every MOD44B 2010 tif in the working directory, treating
        /// 200 and 253 as nodata. Because of the wildcard, any matching file present in the
        /// directory is included, whichever run extracted it. An existing VRT is returned
        /// unchanged.
        /// </summary>
        string mergeModis()
        {
            string outputFile = string.Format(@"{0}\{1}.vrt", _workingDir, _rasterName);
            if (File.Exists(outputFile))
            {
                return outputFile;
            }
            int exit;

            string[] inputFiles = Directory.GetFiles(_workingDir, @"MOD44B_V5_TRE.2010.*.tif");
            // The provider instance comes from GDAL_DEFAULT_PROVIDER, and any non-zero exit code
            // counts as failure.
            GDALInterface g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            exit = g.gdalMerge_virtualRaster(0.0,
                                             false,
                                             Proj4.WORLD_GEODETIC_SYSTEM,
                                             new double[] { 200, 253 },
                                             inputFiles,
                                             0, 0, 0, 0,
                                             GDALTypes.RasterFormat.VRT,
                                             outputFile,
                                             true);
            if (exit != 0)
            {
                throw new Exception(string.Format("mergeModis(): Failed to generate file {0}", outputFile));
            }

            return outputFile;
        }

        /// <summary>
        /// Cuts band 1 of the virtual raster to the requested WGS84 bounds into
        /// &lt;raster&gt;_Merged.tif. extractCorine uses the same name, so a file with that name
        /// from either source is returned as is.
        /// </summary>
        string extractModis(string inputFile)
        {
            string outputFile = string.Format(@"{0}\{1}_Merged.tif", _workingDir, _rasterName);
            if (File.Exists(outputFile))
            {
                return outputFile;
            }
            int exit;

            GDALInterface g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            exit = g.gdalTranslate(Proj4.WORLD_GEODETIC_SYSTEM,
                                   inputFile,
                                   new int[] { 1 },
                                   null,
                                   _ulx,
                                   _lrx,
                                   _lry,
                                   _uly,
                                   GDALTypes.RasterFormat.GEOTIFF,
                                   outputFile,
                                   true,
                                   GDALTypes.ColorTable.DEFAULT);
            if (exit != 0)
            {
                throw new Exception(string.Format("extractModis(): Failed to generate file {0}", outputFile));
            }

            return outputFile;
        }
        #endregion
        #region Methods to load Corine data

        /// <summary>
        /// Makes sure the CORINE GeoTIFF is in the cache, then cuts the requested extent out of it.
        /// </summary>
        string getExtentCorine()
        {
            string inputFile = downloadCorine();
            string outputFile = extractCorine(inputFile);
            return outputFile;
        }

        /// <summary>
        /// Calls the single-attempt overload up to nrTrials times and throws when no attempt
        /// returns a path; with nrTrials 0 it throws at once.
        /// </summary>
        string downloadCorineZipFile(int nrTrials)
        {
            for (int i = 0; i < nrTrials; i++)
            {
                string zipFile = downloadCorineZipFile();
                if (zipFile != null)
                {
                    return zipFile;
                }
            }
            throw new Exception("downnloadCorineZipFile(): Problems to download corine raster data");
        }

        /// <summary>
        /// Returns the cached zip path when it exists; otherwise it downloads from a fixed address
        /// and returns null on any failure, so the retry loop can try again.
        /// </summary>
        string downloadCorineZipFile()
        {
            string file = string.Format(@"{0}\Corine_100\{1}.zip", _forestDir, CORINE_RASTER_NAME);
            if (File.Exists(file))
            {
                return file;
            }

            string directory = Path.GetDirectoryName(file);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            WebClient client = new WebClient();
            Uri uri = new Uri("http://www.eea.europa.eu/data-and-maps/data/corine-land-cover-2006-raster-2/clc-2006-100m/g100_06.zip/at_download/file");
            try
            {
                client.DownloadFile(uri, file);
                return file;
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("downnloadCorineZipFile(): Exception = {0}", e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Holds 44 classes. Only 311, 312, 313, 332 and 335, the five classes that getCorineVector
        /// requests, carry full addresses; all others carry descriptions.
        /// </summary>
        void initCorineVectorUri()
        {
            _corineVectorUri = new Dictionary<int, string>();
            _corineVectorUri.Add(111, "Continuous urban fabric");
            _corineVectorUri.Add(112, "Discontinuous urban fabric");
            _corineVectorUri.Add(121, "Industrial or commercial units");
            _corineVectorUri.Add(122, "Road and rail networks and associated land");
            _corineVectorUri.Add(123, "Port areas");
            _corineVectorUri.Add(124, "Airports");
            _corineVectorUri.Add(131, "Mineral extraction sites");
            _corineVectorUri.Add(132, "Dump sites");
            _corineVectorUri.Add(133, "Construction sites");
            _corineVectorUri.Add(141, "Green urban areas");
            _corineVectorUri.Add(142, "Sport and leisure facilities");
            _corineVectorUri.Add(211, "Non-irrigated arable land");
            _corineVectorUri.Add(212, "Permanently irrigated land");
            _corineVectorUri.Add(213, "Rice fields");
            _corineVectorUri.Add(221, "Vineyards");
            _corineVectorUri.Add(222, "Fruit trees and berry plantations");
            _corineVectorUri.Add(223, "Olive groves");
            _corineVectorUri.Add(231, "Pastures");
            _corineVectorUri.Add(241, "Annual crops associated with permanent crops");
            _corineVectorUri.Add(242, "Complex cultivation patterns");
            _corineVectorUri.Add(243, "Land principally occupied by agriculture, with significant areas of natural vegetation");
            _corineVectorUri.Add(244, "Agro-forestry areas");
            _corineVectorUri.Add(311, "http://ftp.eea.europa.eu/www/eea-data/clc06_c311.1.zip");
            _corineVectorUri.Add(312, "http://ftp.eea.europa.eu/www/eea-data/clc06_c312.1.zip");
            _corineVectorUri.Add(313, "http://ftp.eea.europa.eu/www/eea-data/clc06_c313.1.zip");
            _corineVectorUri.Add(321, "Natural grasslands");
            _corineVectorUri.Add(322, "Moors and heathland");
            _corineVectorUri.Add(323, "Sclerophyllous vegetation");
            _corineVectorUri.Add(324, "Transitional woodland-shrub");
            _corineVectorUri.Add(331, "Beaches, dunes, sands");
            _corineVectorUri.Add(332, "http://www.eea.europa.eu/data-and-maps/data/clc-2006-vector-data-version-2/332-bare-rocks/clc06_c332.zip/download");
            _corineVectorUri.Add(333, "Sparsely vegetated areas");
            _corineVectorUri.Add(334, "Burnt areas");
            _corineVectorUri.Add(335, "http://www.eea.europa.eu/data-and-maps/data/clc-2006-vector-data-version-2/335-glaciers-and-perpetual-snow/clc06_c335.zip-1/download");
            _corineVectorUri.Add(411, "Inland marshes");
            _corineVectorUri.Add(412, "Peat bogs");
            _corineVectorUri.Add(421, "Salt marshes");
            _corineVectorUri.Add(422, "Salines");
            _corineVectorUri.Add(423, "Intertidal flats");
            _corineVectorUri.Add(511, "Water courses");
            _corineVectorUri.Add(512, "Water bodies");
            _corineVectorUri.Add(521, "Coastal lagoons");
            _corineVectorUri.Add(522, "Estuaries");
            _corineVectorUri.Add(523, "Sea and ocean");
        }

        /// <summary>
        /// Returns the cached clc06_c&lt;code&gt;.shp when it exists. Otherwise it takes the zip
        /// from the cache or downloads it, extracts every entry into the Vector folder and checks
        /// that the shape file appeared. A code missing from _corineVectorUri throws at the
        /// dictionary lookup, and a failed download, unzip or missing file throws with a message.
        /// </summary>
        string downloadCorineVector(int code)
        {
            string pureFileName = string.Format("clc06_c{0}", code);
            string shapeFile = string.Format(@"{0}\Corine_100\Vector\{1}.shp", _forestDir, pureFileName);
            if (File.Exists(shapeFile))
            {
                return shapeFile;
            }

            string[] uris;
            string uri = _corineVectorUri[code];
            // Example: code 324 with "Transitional woodland-shrub" gives the slug
            // transitional-woodland-shrub. Three candidate addresses are built from the code, the
            // slug and the file name, and they are tried in that order.
            if (!uri.Contains("http"))
            {
                string description = _corineVectorUri[code];
                description = description.ToLower();
                description = description.Replace(' ', '-');
                string uri1 = string.Format("http://www.eea.europa.eu/data-and-maps/data/clc-2006-vector-data-version-2/{0}-{1}/{2}.zip/download", code, description, pureFileName);
                string uri2 = string.Format("http://www.eea.europa.eu/data-and-maps/data/clc-2006-vector-data-version-2/{0}-{1}/{2}.zip-1/download", code, description, pureFileName);
                string uri3 = string.Format("http://ftp.eea.europa.eu/www/eea-data/{2}.1.zip", code, description, pureFileName);
                uris = new string[3] { uri1, uri2, uri3 };
            }
            else
            {
                uris = new string[1] { uri };
            }

            string onlyFile = string.Format("{0}.zip", pureFileName);
            string fullFile = string.Format(@"{0}\Corine_100\Vector\{1}", _forestDir, onlyFile); 
            // An existing zip skips the download but is still extracted again below.
            if (!File.Exists(fullFile))
            {
                fullFile = downloadCorineVector(uris, fullFile, NR_DOWNLOAD_TRIALS);
                if(fullFile == null)
                {
                    throw new Exception(string.Format("downloadCorineVector(): Can't download the file {0}", onlyFile));
                }
            }

            Unzip un = new Unzip(fullFile);
            foreach (string file in un.GetFiles())
            {
                string outputDir = string.Format(@"{0}\Corine_100\Vector", _forestDir);
                if (!un.Extract(file, outputDir))
                {
                    throw new Exception(string.Format("downloadCorineVector(): Can't unzip the file {0}", file));
                }
            }
            if (!File.Exists(shapeFile))
            {
                throw new Exception(string.Format("downloadCorineVector(): Can't find the file {0}", shapeFile));
            }

            return shapeFile;
        }

        /// <summary>
        /// Repeats the full pass over all candidate addresses up to nrTrials times and returns null
        /// when every pass fails.
        /// </summary>
        string downloadCorineVector(string[] uris, string fullFile, int nrTrials)
        {
            for (int i = 0; i < nrTrials; i++)
            {
                string outputFile = downloadCorineVector(uris, fullFile);
                if (outputFile != null)
                {
                    return outputFile;
                }
            }
            return null;
        }

        /// <summary>
        /// Tries each address once, in order, and returns on the first success; failures are logged
        /// as warnings. Every address downloads to the same target file name.
        /// </summary>
        string downloadCorineVector(string[] uris, string fullFile)
        {
            if (File.Exists(fullFile))
            {
                return fullFile;
            }

            string directory = Path.GetDirectoryName(fullFile);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            foreach (string uri in uris)
            {
                WebClient client = new WebClient();
                try
                {
                    client.DownloadFile(uri, fullFile);
                    _logger.InfoFormat("downloadCorineShape(): Successfully downloaded the file with uri={0}", uri);
                    return fullFile;
                }
                catch (Exception e)
                {
                    _logger.WarnFormat("downloadCorineShape(): Problems to download the file with uri={0}. Message={1}", uri, e.Message);
                    continue;
                }
            }

            return null;
        }

        /// <summary>
        /// Every download finishes before any extraction starts. Each path is then replaced in
        /// place by its clipped, reprojected extract before merging. The forest classes 311 to 313
        /// form one layer, rock and ice each get their own, and all three results are registered
        /// through addOutputFile.
        /// </summary>
        void getCorineVector()
        {
            /*
                    The codes used to extract forest areas are:
                    311	Broad-leaved forest
                    312	Coniferous forest
                    313	Mixed forest
                    332	Bare rocks
                    335	Glaciers and perpetual snow
             */

            string[] inputShapeFiles = new string[5];
            inputShapeFiles[0] = downloadCorineVector(311);
            inputShapeFiles[1] = downloadCorineVector(312);
            inputShapeFiles[2] = downloadCorineVector(313);
            inputShapeFiles[3] = downloadCorineVector(332);
            inputShapeFiles[4] = downloadCorineVector(335);

            _logger.InfoFormat("getCorineVector(): Start of extraction and reprojection of Corine Vector data");
            for (int i = 0; i < inputShapeFiles.Length; i++)
            {
                inputShapeFiles[i] = getExtractCorineVector(inputShapeFiles[i]);
            }
            _logger.InfoFormat("getCorineVector(): Stop of extraction and reprojection of Corine Vector data");

            string outputFile = null;
            outputFile = mergeCorineVector(new string[3] { inputShapeFiles[0], inputShapeFiles[1], inputShapeFiles[2] }, CORINE_SHAPE_FORESTS);
            addOutputFile(outputFile);

            outputFile = mergeCorineVector(new string[1] { inputShapeFiles[3] }, CORINE_SHAPE_ROCK);
            addOutputFile(outputFile);

            outputFile = mergeCorineVector(new string[1] { inputShapeFiles[4] }, CORINE_SHAPE_ICE);
            addOutputFile(outputFile);
        }

        /// <summary>
        /// Copies the component files of the first input to the target name, then appends each
        /// further input into that layer with ogr2ogr and throws on a non-zero exit. A single input
        /// is only copied. An existing target is returned before the inputs are checked.
        /// </summary>
        string mergeCorineVector(string[] inputShapeFiles, string outputName)
        {
            string outputShape = string.Format(@"{0}\{1}.shp", _workingDir, outputName);
            if (File.Exists(outputShape))
            {
                return outputShape;
            }
            if ((inputShapeFiles == null) || (inputShapeFiles.Length == 0))
            {
                throw new Exception("mergeCorineVector(): inputShapeFiles are empty!");
            }

            // The copy creates the layer that the ogr2ogr calls append to, so it must come first.
            copyShape(inputShapeFiles[0], outputShape);
            if (inputShapeFiles.Length == 1)
            {
                return outputShape;
            }

            string layerName = Path.GetFileNameWithoutExtension(outputShape);
            var g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            for (int i = 1; i < inputShapeFiles.Length; i++)
            {
                int exit = g.ogr2ogr(0,
                                     0,
                                     false,
                                     0.0, 0.0, 0.0, 0.0,
                                     null,
                                     GDALTypes.LayerType.NONE,
                                     inputShapeFiles[i],
                                     outputShape,
                                     layerName);
                if (exit != 0)
                {
                    throw new Exception("mergeCorineVector(): Problems to merge shape files");
                }
            }

            return outputShape;
        }

        /// <summary>
        /// Transforms the upper-left and lower-right corners from WGS84 to EPSG 3035, which ogr2ogr
        /// then gets as the source system. It clips the shape with those corners and reprojects it
        /// to the target EPSG in the same call. The output is the input name plus _Extract in the
        /// working directory and is reused when present.
        /// </summary>
        string getExtractCorineVector(string shapeFile)
        {
            if (shapeFile == null)
            {
                throw new Exception("getExtractCorineVector(): shapeFile=null!");
            }

            var g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            string extractedShape = string.Format(@"{0}\{1}_Extract.shp", _workingDir, Path.GetFileNameWithoutExtension(shapeFile));
            if (File.Exists(extractedShape))
            {
                return extractedShape;
            }

            double ulxTransf = _ulx;
            double lrxTransf = _lrx;
            double lryTransf = _lry;
            double ulyTransf = _uly;
            // z is passed by reference, so it is set to 0 before each transform and the second
            // call does not start from a value left by the first.
            double z = 0;
            if (!Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, 3035, ref ulxTransf, ref ulyTransf, ref z))
            {
                throw new Exception("getExtractCorineVector(): Problems to convert upper left corner");
            }
            z = 0;
            if (!Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, 3035, ref lrxTransf, ref lryTransf, ref z))
            {
                throw new Exception("getExtractCorineVector(): Problems to convert lower right corner");
            }

            raiseActionIndicationEvent(string.Format("About extracting CORINE data {0}", Path.GetFileNameWithoutExtension(shapeFile)));
            int exit;
            exit = g.ogr2ogr(3035, _targetEpsg, true, ulxTransf, lrxTransf, lryTransf, ulyTransf, null, GDALTypes.LayerType.NONE, shapeFile, extractedShape, null);
            if (exit != 0)
            {
                throw new Exception(string.Format("getExtractCorineVector(): Problems to create an extract from {0}", shapeFile));
            }

            return extractedShape;
        }

        #endregion
        #region Methods to load the raster of forests 

        /// <summary>
        /// Returns the cached g100_06.tif path when it exists. Otherwise it downloads the zip with
        /// retries, extracts all of its entries into Corine_100 and returns the same path.
        /// </summary>
        string downloadCorine()
        {
            string file = string.Format(@"{0}\Corine_100\{1}.tif", _forestDir, CORINE_RASTER_NAME);
            if (File.Exists(file))
            {
                return file;
            }

            string zipFile = downloadCorineZipFile(NR_DOWNLOAD_TRIALS);
            Unzip u = new Unzip(zipFile);
            foreach (string f in u.GetFiles())
            {
                string outputDir = string.Format(@"{0}\Corine_100", _forestDir);
                u.Extract(f, outputDir);
            }
            return file;
        }

        /// <summary>
        /// Converts the bounds to EPSG 3035 before cutting, since warp treats the CORINE raster as
        /// an EPSG 3035 source. Writes &lt;raster&gt;_Merged.tif, the same name that extractModis
        /// uses.
        /// </summary>
        string extractCorine(string inputFile)
        {
            string outputFile = string.Format(@"{0}\{1}_Merged.tif", _workingDir, _rasterName);
            if (File.Exists(outputFile))
            {
                return outputFile;
            }

            double ulx = _ulx;
            double lrx = _lrx;
            double lry = _lry;
            double uly = _uly;
            // The call receives the pairs (ulx, lry) and (lrx, uly), so the lower-left and
            // upper-right corners are transformed and written back into these four locals.
            if (!convertExtentFrom4326to3035(ref ulx, ref lrx, ref lry, ref uly))
            {
                throw new Exception(string.Format("extractCorine(): Can't calculate extract in EPSG 3035 coordinates"));
            }

            int exit;

            GDALInterface g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            exit = g.gdalTranslate(Proj4.WORLD_GEODETIC_SYSTEM,
                                   inputFile,
                                   new int[] { 1 },
                                   null,
                                   ulx, 
                                   lrx, 
                                   lry, 
                                   uly,
                                   GDALTypes.RasterFormat.GEOTIFF,
                                   outputFile,
                                   true,
                                   GDALTypes.ColorTable.DEFAULT);
            if (exit != 0)
            {
                throw new Exception(string.Format("extractModis(): Failed to generate file {0}", outputFile));
            }

            return outputFile;
        }
        #endregion
        #region Generic methods

        /// <summary>
        /// Reprojects to the target EPSG at _pixelSize in both axes and writes
        /// &lt;raster&gt;_Warped.pci, which is reused if present. CORINE comes from EPSG 3035 with
        /// nearest-neighbour resampling, which keeps class codes whole, and with no nodata list.
        /// MODIS comes from WGS84 with Q75 resampling and 200 and 253 as nodata.
        /// </summary>
        string warp(string inputFile)
        {
            string outputFile = string.Format(@"{0}\{1}_Warped.pci", _workingDir, _rasterName);
            if (File.Exists(outputFile))
            {
                return outputFile;
            }

            int exit;
            GDALInterface g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            GDALTypes.ResamplingAlgorithm algorithm = (_landCoverDataType == LandCoverDataType.CORINE_100) ?
                GDALTypes.ResamplingAlgorithm.NEAR :
                GDALTypes.ResamplingAlgorithm.Q75;
            double[] nodataSet = (_landCoverDataType != LandCoverDataType.CORINE_100) ? new double[] { 200, 253 } : null;
            int sourceEpsg = (_landCoverDataType == LandCoverDataType.CORINE_100) ? 3035 : Proj4.WORLD_GEODETIC_SYSTEM;
            exit = g.gdalWarp(sourceEpsg,
                              _targetEpsg,
                              nodataSet,
                              null,
                              0,
                              false,
                              false,
                              algorithm,
                              0.0, 0.0, 0.0, 0.0,
                              inputFile,
                              _pixelSize, _pixelSize,
                              GDALTypes.RasterFormat.PCIDSK,
                              outputFile,
                              true);
            if (exit != 0)
            {
                throw new Exception(string.Format("warp(): Failed to generate file {0}", outputFile));
            }
            return outputFile;
        }

        /// <summary>
        /// Converts the warped file to its final format: for MODIS ECW when the configured
        /// compression factor is above 1 and JPEG 2000 when it is 1, otherwise HFA. The cached
        /// output is keyed by extension.
        /// </summary>
        string translate(string inputFile)
        {
            GDALTypes.RasterFormat rasterFormat = GDALTypes.RasterFormat.HFA;
            if (_landCoverDataType == LandCoverDataType.MODIS_500)
            {
                int factor = AppConfigWrapper.ecwCompressionFactor;
                if (factor > 1)
                {
                    rasterFormat = GDALTypes.RasterFormat.ECW;
                }
                else if (factor == 1)
                {
                    rasterFormat = GDALTypes.RasterFormat.JP2ECW;
                }
            }
            string extension = GDALTypes.getRasterFormatExtension(rasterFormat);

            string outputFile = string.Format(@"{0}\{1}_Warped.{2}", _workingDir, _rasterName, extension);
            if (File.Exists(outputFile))
            {
                return outputFile;
            }

            int exit;
            GDALInterface g = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            exit = g.gdalTranslate(_targetEpsg,
                                   inputFile,
                                   null,
                                   null,
                                   0.0, 0.0, 0.0, 0.0,
                                   rasterFormat,
                                   outputFile,
                                   true,
                                   GDALTypes.ColorTable.DEFAULT);
            if (exit != 0)
            {
                throw new Exception(string.Format("extractModis(): Failed to generate file {0}", outputFile));
            }

            // After a successful ECW translate the .aux.xml file next to the output is deleted;
            // the other formats keep theirs.
            if (rasterFormat == GDALTypes.RasterFormat.ECW)
            {
                string auxOutput = outputFile + ".aux.xml";
                if (File.Exists(auxOutput))
                {
                    File.Delete(auxOutput);
                }
            }

            return outputFile;
        }

        /// <summary>
        /// Copies root.ext to the target root and overwrites any existing file. A missing source
        /// component is skipped without error, so optional shape components may be absent.
        /// </summary>
        void copyFile(string sourceRoot,
                      string targetRoot,
                      string extension)
        {
            string source = sourceRoot + "." + extension;
            string target = targetRoot + "." + extension;
            if (!File.Exists(source))
            {
                return;
            }
            File.Copy(source, target, true);
        }

        /// <summary>
        /// Splits both paths into directory and base name, then copies the shp, shx, dbf, prj and
        /// qpj files that share the base name.
        /// </summary>
        void copyShape(string sourceShape,
                       string targetShape)
        {
            string root1 = Path.Combine(Path.GetDirectoryName(sourceShape), Path.GetFileNameWithoutExtension(sourceShape));
            string root2 = Path.Combine(Path.GetDirectoryName(targetShape), Path.GetFileNameWithoutExtension(targetShape));
            copyFile(root1, root2, "shp");
            copyFile(root1, root2, "shx");
            copyFile(root1, root2, "dbf");
            copyFile(root1, root2, "prj");
            copyFile(root1, root2, "qpj");
        }

        /// <summary>
        /// Rewrites &lt;raster&gt;_ConvertToVector.sh on every run, unlike the cached rasters. The
        /// script removes earlier GRASS maps, imports the given raster, turns it into a 0/1 map,
        /// smooths it three times with 3x3 neighbourhoods, vectorizes it, keeps the areas of value
        /// 1, drops small areas, simplifies and smooths them, and exports &lt;raster&gt;.shp. The
        /// path of that shape file is returned.
        /// </summary>
        string createShellScript(string inputFile)
        {
            string outputFile = Path.Combine(_workingDir, _rasterName) + "_ConvertToVector.sh";
            if (File.Exists(outputFile))
            {
                File.Delete(outputFile);
            }

            string shapeFile = Path.Combine(_workingDir, _rasterName) + ".shp";

            bool shp = File.Exists(shapeFile);

            using (StreamWriter sw = new StreamWriter(outputFile))
            {
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "####################################################"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Script to create a forest shape file"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "####################################################"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# How to create a forest shape file using Grass?"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "#"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# 1. Create within a location based on EPSG=900913 a mapset named \"ForestVectorization\""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# 2. Open the mapset \"ForestVectorization\""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# 3. Run the script with the following command line"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "#    sh \"{0}\"", outputFile));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# 4. The script will create a new shape file: {0}", shapeFile));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "#"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Recommended Pixel-Size:"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# - MODIS:  76.437028285  (Mobac-Zoom-Level: 11)"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# - CORINE: 38.2185141425 (Mobac-Zoom-Level: 12)"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Remove old results"));
                // These removals clear maps from an earlier run in the same mapset before the new
                // ones are built.
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "g.remove rast=Raw@ForestVectorization"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "g.remove rast=Raw_Bin@ForestVectorization,"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "g.remove rast=Raw_Bin_Neigbour1@ForestVectorization,Raw_Bin_Neigbour2@ForestVectorization,Raw_Bin_Neigbour3@ForestVectorization"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "g.remove vect=Vector@ForestVectorization,Vector_Filtered@ForestVectorization,Vector_Filtered_Cleaned@ForestVectorization,Vector_Filtered_Cleaned_Generalized@ForestVectorization,Vector_Filtered_Cleaned_Generalized_Smoothed@ForestVectorization"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Import of raw rasterized forests"));
                // inputFile is the warped PCIDSK path passed in by process, quoted so that paths
                // with spaces survive.
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.in.gdal input=\"{0}\" output=Raw --overwrite -o", inputFile));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Make a binary forest"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "g.region rast=Raw@ForestVectorization"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "g.region -p"));
                // Selects cells in the interval [from, to], as ForestTool does. With the defaults 50
                // and 100, cell values 50..100 become 1; for CORINE, 23 and 25 select 23 to 25.
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.mapcalc 'Raw_Bin = if((Raw@ForestVectorization>={0})&&(Raw@ForestVectorization<={1}),1,0)'", _fromForestPercent, _toForestPercent ));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.colors map=Raw_Bin@ForestVectorization color=green0.1"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Simplify the raster: method=averge (default)"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.neighbors --overwrite input=Raw_Bin@ForestVectorization output=Raw_Bin_Neigbour1 size=3"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.neighbors --overwrite input=Raw_Bin_Neigbour1@ForestVectorization output=Raw_Bin_Neigbour2 size=3"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.neighbors --overwrite input=Raw_Bin_Neigbour2@ForestVectorization output=Raw_Bin_Neigbour3 size=3"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Vectotize"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "r.to.vect -v input=Raw_Bin_Neigbour3@ForestVectorization output=Vector feature=area"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Filters out only areas with an attribute equal to 1"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "v.extract input=Vector@ForestVectorization output=Vector_Filtered@ForestVectorization type=area list=1"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Removing of small areas (threashold in square meters): All other cleaning algorithmes theoretically don't make sense!"));
                // The rmarea threshold is computed from the pixel size by
                // calculateDeletebleForests.
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "v.clean input=Vector_Filtered@ForestVectorization output=Vector_Filtered_Cleaned tool=rmarea thres={0} type=boundary,centroid,area --overwrite", calculateDeletebleForests()));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Douglas simplification to 25 %: # Unfortunately islands are not affected, why???"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "v.generalize -c --overwrite input=Vector_Filtered_Cleaned@ForestVectorization output=Vector_Filtered_Cleaned_Generalized method=douglas_reduction threshold=1 reduction=25"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "# Smoothing: Follwoing data measured"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "v.generalize -c --overwrite input=Vector_Filtered_Cleaned_Generalized@ForestVectorization output=Vector_Filtered_Cleaned_Generalized_Smoothed method=chaiken threshold=6 iterations=1"));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "v.out.ogr -c input=Vector_Filtered_Cleaned_Generalized_Smoothed@ForestVectorization type=area dsn=\"{0}\"", shapeFile));

                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, ""));
                sw.WriteLine(string.Format(INVARIANT_CULTURE_INFO, "exit 0"));
            }

            // The clipboard receives the same sh command that the script header shows.
            ProcessUtils.copyToClipboard(string.Format("sh \"{0}\"", outputFile));

            return shapeFile;
        }

        /// <summary>
        /// Returns the area of a 2 by 2 pixel block, rounded to an integer. The default
        /// 19.109257071294063 doubles to 38.2185..., which squared is about 1460.65 and rounds to
        /// 1461. Convert.ToInt32 throws for a value beyond the int range.
        /// </summary>
        int calculateDeletebleForests()
        {
            double areaOfPixel = _pixelSize * 2.0 * (_pixelSize * 2.0);
            return Convert.ToInt32(Math.Round(areaOfPixel, 0));
        }
        #endregion
        #region verifyArguments

        /// <summary>
        /// Creates a missing forest cache directory, but returns false when the working directory
        /// is missing. It then requires lrx greater than ulx and uly greater than lry, so equal
        /// bounds are rejected. Any exception, such as one from directory creation, is logged and
        /// turned into false.
        /// </summary>
        bool verifyArguments()
        {
            try
            {
                if (!Directory.Exists(_forestDir))
                {
                    _logger.InfoFormat("verifyArguments(): The directory {0} doesn't exist, but I will create it", _forestDir);
                    Directory.CreateDirectory(_forestDir);
                }
                if (!Directory.Exists(_workingDir))
                {
                    _logger.ErrorFormat("verifyArguments(): The directory {0} doesn't exist, but I will create it", _workingDir);
                    return false;
                }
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
            catch (Exception e)
            {
                _logger.ErrorFormat("verifyArguments(): Problems to parse. Exception = {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Transforms (xMin, yMin) and (xMax, yMax) as two points from WGS84 to EPSG 3035. The
        /// first pair is written back before the second transform is tried, so a failure on the
        /// second leaves the first pair already converted; the caller throws in that case.
        /// </summary>
        bool convertExtentFrom4326to3035(ref double xMin,
                                         ref double xMax,
                                         ref double yMin,
                                         ref double yMax)
        {
            bool ret;

            double x = 0.0d;
            double y = 0.0d;
            double z = 0.0d;

            x = xMin;
            y = yMin;
            z = 0;
            ret = Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, 3035, ref x, ref y, ref z);
            if (!ret)
            {
                _logger.WarnFormat("convertExtentFrom4326to3035(): Can't transform lower left corner of corine image, will use Modis500");
                return false;
            }
            xMin = x;
            yMin = y;

            x = xMax;
            y = yMax;
            z = 0;
            ret = Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, 3035, ref x, ref y, ref z);
            if (!ret)
            {
                _logger.WarnFormat("convertExtentFrom4326to3035(): Can't transform upper right corner of corine image, will use Modis500");
                return false;
            }
            xMax = x;
            yMax = y;

            return true;
        }

        /// <summary>
        /// Converts the CORINE corners (1500000, 900000) and (7400000, 5500000) from EPSG 3035 to
        /// WGS84 and tests whether both requested corners fall inside the box spanned by the two
        /// converted points. A failed transform, or a corner outside that box, picks MODIS_500.
        /// </summary>
        LandCoverDataType figureOutLandCoverDataType(double ulx,
                                                     double uly,
                                                     double lrx,
                                                     double lry)
        {
            bool ret;
            double x = 0.0d;
            double y = 0.0d;
            double z = 0.0d;

            x = 1500000;
            y = 900000;
            z = 0;
            ret = Proj4.transform_degree(3035, Proj4.WORLD_GEODETIC_SYSTEM, ref x, ref y, ref z);
            if (!ret)
            {
                _logger.WarnFormat("figureOutLandCoverDataType(): Can't transform lower left corner of corine image, will use Modis500");
                return LandCoverDataType.MODIS_500;
            }
            double xCorineMin = x;
            double yCorineMin = y;

            x = 7400000;
            y = 5500000;
            z = 0;
            ret = Proj4.transform_degree(3035, Proj4.WORLD_GEODETIC_SYSTEM, ref x, ref y, ref z);
            if (!ret)
            {
                _logger.WarnFormat("figureOutLandCoverDataType(): Can't transform upper right corner of corine image, will use Modis500");
                return LandCoverDataType.MODIS_500;
            }
            double xCorineMax = x;
            double yCorineMax = y;

            if (!isContained(xCorineMin, xCorineMax, yCorineMin, yCorineMax, ulx, uly))
            {
                return LandCoverDataType.MODIS_500;
            }
            if (!isContained(xCorineMin, xCorineMax, yCorineMin, yCorineMax, lrx, lry))
            {
                return LandCoverDataType.MODIS_500;
            }

            _logger.InfoFormat("figureOutLandCoverDataType(): Desired extent is completely within the extent of Corine land cover date, so will use them!");
            return LandCoverDataType.CORINE_100;
        }

        /// <summary>
        /// True only when the candidate point lies within both the x range and the y range.
        /// </summary>
        bool isContained(double xMin,
                         double xMax,
                         double yMin,
                         double yMax,
                         double xCandidate,
                         double yCandidate)
        {
            if (!isContained(xMin, xMax, xCandidate))
            {
                return false;
            }

            if (!isContained(yMin, yMax, yCandidate))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inclusive at both ends, so a corner exactly on the border counts as inside.
        /// </summary>
        bool isContained(double refMin, double refMax, double candidate)
        {
            return (candidate >= refMin) && (candidate <= refMax);
        }
        #endregion
        #endregion
        #region Properties

        /// <summary>
        /// Holds MODIS_500, the enum's zero value, until process has run.
        /// </summary>
        public LandCoverDataType landCoverDataType
        {
            get
            {
                return _landCoverDataType;
            }
        }

        /// <summary>
        /// Returns the caller's value, or 23 after a CORINE run.
        /// </summary>
        public int fromForestPercent
        {
            get
            {
                return _fromForestPercent;
            }
        }

        /// <summary>
        /// Returns the caller's value, or 25 after a CORINE run.
        /// </summary>
        public int toForestPercent
        {
            get
            {
                return _toForestPercent;
            }
        }

        #endregion
    }
}
