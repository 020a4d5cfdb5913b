/*
 * Downloads zipped topographic map sheets covering a WGS84 bounding box, caches the zips in a geo
 * data directory and extracts the entries for one scale into the working directory. It then
 * deletes every extracted .map georeference file, and its .gif companion, whose extent does not
 * overlap the box. execute copies its arguments into fields, validates them and calls process,
 * which runs getMaps. getMaps calls downloadBlocks to walk a grid of blocks; downloadBlock probes
 * numbered zip names for each block through downloadZipFile. A 404 only means a probed name is
 * absent, while other web errors propagate and end in execute as ERROR_EXECUTION.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Reflection;
using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.Globals;
using SelnoVel.Interfaces;
using SelnoVel.MapGenerators;
using SelnoVel.TileCache;
using SelnoVel.Utils;
using log4net;

namespace SelnoVel.GeoTools
{
    public class RussianMapsDownloadTool : BaseTool
    {
        private const string TOOL_COMMAND_LINE = "/downloadRussianMaps";
        /// <summary>
        /// Block width in degrees of longitude and, below, block height in degrees of latitude:
        /// each grid block spans 6 by 4 degrees.
        /// </summary>
        private readonly double DOWNLOAD_SIZE_X = 2.0 * 3.0;
        private readonly double DOWNLOAD_SIZE_Y = 2.0 * 2.0;

        /// <summary>
        /// These field values are defaults that carry their Display descriptions; execute
        /// overwrites every one of them before any work starts.
        /// </summary>
        [Display(Description = "Working dir, where all resulting files will be placed.", GroupName = "Directory")]
        private string _workingDir = @"D:\Secure\GPS\Projekte\Greece\Lakonikos";

        [Display(Description = "Name of the map to be created.")]
        private string _mapName = @"Lakonikos";

        [Display(Description = "Directory where geo data gets cached for future use.", GroupName = "Directory")]
        private string _geoDataDir = @"D:\Map\SowietMaps\Afanas";

        [Display(Description = "Upper left longitude in WGS84 and decimal degree.")]
        private double _ulx = 22.75;

        [Display(Description = "Upper left latitude in WGS84 and decimal degree.")]
        private double _uly = 36.8;

        [Display(Description = "Lower right longitude in WGS84 and decimal degree.")]
        private double _lrx = 23.25;

        [Display(Description = "Lower right latitude in WGS84 and decimal degree.")]
        private double _lry = 36.4;

        [Display(Description = "The scale of the map to be created.")]
        private RussianMapScalesEnum _scale = RussianMapScalesEnum.SCALE_1_TO_050K;

        public RussianMapsDownloadTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        [Display(Description = "Downloads russian military maps (of the Scale 1:50K, 1:100K, 1:200K or 1:500K) and stores them in the working dir.")]
        public int execute(string geoDataDir, string workingDir, string mapName, double ulx, double uly, double lrx, double lry, RussianMapScalesEnum scale)
        {
            executionStarted();

            // Arguments go into fields first because process and all its helpers read only the
            // fields.
            _geoDataDir = geoDataDir;
            _workingDir = workingDir;
            _mapName = mapName;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;
            _scale = scale;

            if (!verifyArguments())
            {
                return ((int)ReturnCodes.ERROR_PARAMETER);
            }

            try
            {
                return (process());
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return ((int)ReturnCodes.ERROR_EXECUTION);
            }
        }

        private int process()
        {
            getMaps();

            return ((int)ReturnCodes.SUCCESS);
        }

        /// <summary>
        /// Builds a block code from grid indices: a lowercase letter for the row (row 0 is a, row 1
        /// is b) and the number x + 31 for the column. Southern rows get an "s" prefix and shift by
        /// one, so row -1 becomes "sa". Example: the default box gives x = 3 and y = 9, so 9 + 97
        /// is 'j' and 3 + 31 is 34, giving "j34".
        /// </summary>
        private string getDemCode(int x, int y)
        {
            string code = "";
            int abs_y = Math.Abs(y);
            if (y < 0)
            {
                code += "s";
                abs_y--;
            }
            code += (Char)(abs_y + 97);
            code += string.Format("{0}", x+31);

            return code;
        }

        /// <summary>
        /// Returns true if the zip is available locally, false when the server has no such file;
        /// other download failures throw. A file already present in the cache dir is
        /// reused and never downloaded again, so a truncated file stays until it fails to unzip.
        /// </summary>
        private bool downloadZipFile(string fileName)
        {
            string fullName = Path.Combine(_geoDataDir, fileName);

            WebClient wc = new WebClient();

            if (File.Exists(fullName))
            {
                return (true);
            }

            try
            {
                wc.Headers.Add("User-Agent", "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:16.0) Gecko/20100101 Firefox/16.0");
                wc.Headers.Add("Accept", "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8");
                wc.Headers.Add("Accept-Language", "en-US,en;q=0.5");
                wc.Headers.Add("Accept-Encoding", "gzip, deflate");
                wc.Headers.Add("DNT", "1");
                // The request path is the bare file name, and the Referer is built from the same
                // name with its dots removed, so "j34-01.zip" ends the Referer in "j34-01zip".
                Uri uri = new Uri(string.Format("http://www.price-club.ru/mapgen/{0}", fileName));
                string refUri = "http://www.afanas.ru/mapbase/topograficheskie-karty-" + fileName.Replace(".", "");
                wc.Headers.Remove("Referer");
                wc.Headers.Add("Referer", refUri);
                // DownloadFile writes straight to the cache path, which is what the File.Exists
                // check above finds on the next call.
                wc.DownloadFile(uri, fullName);
                _logger.InfoFormat("downloadZipFile(): Downloaded successfully the file {0}", fileName);

                return (true);
            }
            catch (WebException webEx)
            {
                // A 404 is expected here because many probed suffixes do not exist. It is not
                // logged and simply yields false; any other failure ends the run.
                var webResponse = (HttpWebResponse)webEx.Response;
                // Response is null when no HTTP reply arrived at all, for example on a connection
                // failure; those cases rethrow too.
                if (webResponse != null)
                {
                    var statusCode = webResponse.StatusCode;
                    if (statusCode == HttpStatusCode.NotFound)
                    {
                        // The file does not exist. That will happen, because we scan for files with larger index parts that most of the time do not exist.
                        return (false);
                    }
                }
                // The bare throw keeps the original stack trace. The exception leaves
                // downloadBlock, whose try only covers unzipping, and reaches execute, which
                // returns ERROR_EXECUTION.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is only logged and reported as false, so the block loop just
                // moves on to the next suffix.
                _logger.ErrorFormat("downloadZipFile(): Problems to download file {0}. Exception={1}", fileName, ex.ToString());
            }
            return (false);
        }

        private void getMaps()
        {
            downloadBlocks();

            // Every .map in the working dir is checked, including files left there by earlier
            // runs.
            string[] nativeMaps = Directory.GetFiles(_workingDir, "*.map");

            foreach(string mapName in nativeMaps)
            {
                if (!isOverlapping(mapName))
                {
                    File.Delete(mapName);
                    // The companion image has the same base name with a .gif extension and is
                    // deleted only if it exists.
                    string gifFileName = Path.Combine(Path.GetDirectoryName(mapName), Path.GetFileNameWithoutExtension(mapName)) + ".gif";
                    if (File.Exists(gifFileName))
                    {
                        File.Delete(gifFileName);
                    }
                }
            }
        }

        /// <summary>
        /// For each .map in the working dir whose name contains "--", takes the part after it,
        /// changes its extension to .jpg and inserts a hyphen after its first character. It then
        /// copies that image from a per-scale directory, derived from the geo data dir, into the
        /// working dir under the .map's base name. Example: "abc--n34.map" looks for "n-34.jpg" and
        /// copies it as "abc--n34.jpg". An existing target is left untouched, and a missing source
        /// dir or image is skipped.
        /// </summary>
        private void getVaslenkoMaps()
        {
            string vaslenkoMapsDir = _geoDataDir.Replace("Afanas", "Vlasnko");
            // The subfolder name is the scale's int value followed by "k", with no zero padding,
            // unlike the tag used in downloadBlock.
            vaslenkoMapsDir = string.Format("{0}\\{1}k", vaslenkoMapsDir, (int) _scale);
            if (!Directory.Exists(vaslenkoMapsDir))
            {
                return;
            }
            string[] nativeMaps = Directory.GetFiles(_workingDir, "*.map");

            foreach (string mapName in nativeMaps)
            {
                string simpleName = Path.GetFileName(mapName);
                int plus = simpleName.IndexOf("--");
                if (plus >= 0)
                {
                    int jpgLen = simpleName.Length - plus - 2;
                    string jpgName = simpleName.Substring(plus + 2, jpgLen);
                    jpgName = Path.GetFileNameWithoutExtension(jpgName) + ".jpg";
                    jpgName = jpgName.Insert(1, "-");
                    string fullJpgSource = Path.Combine(vaslenkoMapsDir, jpgName);
                    if (!File.Exists(fullJpgSource))
                    {
                        continue;
                    }
                    string fullJpgTargetName = Path.Combine(_workingDir, Path.GetFileNameWithoutExtension(simpleName)) + ".jpg";
                    if (!File.Exists(fullJpgTargetName))
                    {
                        File.Copy(fullJpgSource, fullJpgTargetName, true);
                    }
               }
            }
        }

        private void downloadBlock(int x, int y)
        {
            _logger.InfoFormat("downloadBlock(): Will get the following block, if needed {0}", getDemCode(x, y));
            // Probes the plain code and then suffixes -01 to -49, 50 names per block in all. Each
            // absent name costs one request, while cached zips cost none.
            for (int i = 0; i < 50; i++)
            {
                string imageCode = getDemCode(x, y);
                if (i == 0)
                {
                    imageCode += ".zip";
                }
                else
                {
                    imageCode += string.Format("-{0:D2}.zip", i);
                }
                if (downloadZipFile(imageCode))
                {
                    string fullImageFileName = Path.Combine(_geoDataDir, imageCode);
                    try
                    {
                        Unzip unzip = new Unzip(fullImageFileName);
                        string[] files = unzip.GetFiles();
                        // Only entries whose path contains the scale tag are extracted, and that
                        // tag is zero-padded to three digits: an int value of 50 gives "050k".
                        string kStr = string.Format("{0:D3}k", (int) _scale);
                        foreach (string file in files)
                        {
                            if (file != "" && file.Contains(kStr))
                            {
                                // Entry names come from the zip, so each one is checked to resolve
                                // inside the working dir before extraction.
                                if (!isInsideDir(_workingDir, file))
                                {
                                    _logger.WarnFormat("downloadBlock(): Skipping entry {0} of file {1}, as it points outside of the working dir", file, fullImageFileName);
                                    continue;
                                }
                                unzip.Extract(file, _workingDir);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        _logger.ErrorFormat("downloadBlock(): Problems to unzip file {0}", fullImageFileName);
                        // A zip that fails to open or extract is removed from the cache so a later
                        // run downloads it again; the loop continues with the next suffix.
                        File.Delete(fullImageFileName);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// Resolves both paths to absolute form and requires the entry to start with the base plus
        /// a trailing separator, ignoring case. Entries using ".." or an absolute name that leaves
        /// the dir therefore return false, and a sibling such as "work2" does not match base
        /// "work". An empty base means the current directory.
        /// </summary>
        private static bool isInsideDir(string baseDir, string entryName)
        {
            string root = string.IsNullOrEmpty(baseDir) ? "." : baseDir;
            string fullBase = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(root, entryName));
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private void downloadBlocks()
        {
            // Edges become block indices by flooring the west and south edges and taking the
            // ceiling minus one of the east and north edges, so an edge lying exactly on a block
            // boundary adds no extra block. Example: lrx = 24 gives 24 / 6 = 4, so endX = 3. The
            // default box gives x 3..3 and y 9..9, a single block.
            int startX = (int)Math.Floor(_ulx / DOWNLOAD_SIZE_X);
            int endX = (int)Math.Ceiling(_lrx / DOWNLOAD_SIZE_X)-1;
            int startY = (int)Math.Floor(_lry / DOWNLOAD_SIZE_Y);
            int endY = (int)Math.Ceiling(_uly / DOWNLOAD_SIZE_Y)-1;
            // Rows go from south to north, and within each row columns go from west to east.
            for (int y = startY; y <= endY; y++)
            {
                for (int x = startX; x <= endX; x++)
                {
                    downloadBlock(x, y);
                }
            }
        }

        /// <summary>
        /// Stops at the first failed check, and any exception thrown by the checks is logged and
        /// treated as invalid input.
        /// </summary>
        private bool verifyArguments()
        {
            try
            {
                if (!verifyDir(_workingDir))
                {
                    return (false);
                }

                if (!verifyDir(_geoDataDir))
                {
                    return (false);
                }

                if (!verifyExtent(_ulx, _uly, _lrx, _lry))
                {
                    return (false);
                }

                return (true);
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("verifyArguments(): Problems to parse. Exception = {0}", ex.ToString());
                return (false);
            }
        }

        /// <summary>
        /// Returns false only when [min, max] lies wholly below minReference or wholly above
        /// maxReference, so merely touching an edge counts as no overlap. Example: reference
        /// 22.75..23.25 and sheet 22.0..22.75 give min &lt; 22.75 and max &lt;= 22.75, so the
        /// result is false. The caller passes the box's lower value as minReference on both axes.
        /// </summary>
        private bool isOverlapping(double minReference, double maxReference, double min, double max)
        {
            if (min < minReference && max <= minReference)
            {
                return (false);
            }

            if ((max > maxReference) && (min >= maxReference))
            {
                return (false);
            }

            return (true);
        }

        private bool isOverlapping(string georefFileName)
        {
            // The sheet's extent is compared axis by axis with the requested box, and the file is
            // kept only if both axes overlap.
            OzimapGeoreference georef = new OzimapGeoreference(georefFileName, 4284, 4284);

            double xMin = georef.xExtentMin;
            double yMax = georef.yExtentMax;
            double xMax = georef.xExtentMax;
            double yMin = georef.yExtentMin;

            if (!isOverlapping(_ulx, _lrx, xMin, xMax))
            {
                return (false);
            }

            if (!isOverlapping(_lry, _uly, yMin, yMax))
            {
                return (false);
            }

            return (true);
        }

        #region private members

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
   }
}
