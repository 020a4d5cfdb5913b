/*
 * Renders the view described by a map server .map file into a single ECW raster in a given EPSG
 * projection. execute stores the file, projection and pixel size, then process reads the first
 * EXTENT and IMAGETYPE from the file and splits that extent into tiles of at most 4096 by 4096
 * pixels. For each tile, createTile writes a copy of the map file whose EXTENT, two-value SIZE and
 * STATUS lines are rewritten, renders it to an image through the GDAL interface, adds a world file
 * and translates the image to GeoTIFF in a Temp folder. createEcw then merges those GeoTIFFs into
 * a VRT and translates it to ECW, after which it deletes the VRT, the aux.xml file and the Temp
 * folder. Images, GeoTIFFs and the VRT that already exist are reused, so a run that stopped
 * partway picks up from the files left behind.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using log4net;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    public class QgisToEcwTool : BaseTool
    {
        #region Constructors

        public QgisToEcwTool(ActionIndicationDelegate onActionIndicationHandler,
                          ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            // The remaining settings live in the private fields further down, which execute
            // overwrites on every call.
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Rounds a double up to the next integer
        /// </summary>
        private int roundUp(double val)
        {
            // Example: 2.34 floors to 2, which differs from 2.34, so 3 is returned; 3.0 equals its
            // floor and stays 3.
            double floor = Math.Floor(val);
            int intFloor = (int)floor;
            if (floor == val)
            {
                return intFloor;
            }
            else
            {
                return intFloor + 1;
            }
        }

        [Display(Description = "Creates from a qGis view defined ba y map server file (*.map) an ECW output raster file.")]
        public int execute(string mapServerFile,
                          int mapEpsg,
                          double pixelSize)
        {
            executionStarted();

            _mapServerFile = mapServerFile;
            _mapEpsg = mapEpsg;
            _pixelSize = pixelSize;

            // The only check made is that the map file exists; the projection and pixel size are
            // passed through unchecked.
            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }

            try
            {
                // Any exception from the tiling, rendering or merging is logged and reported as
                // ERROR_EXCEPTION rather than thrown to the caller.
                return process();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}",
                    e.ToString());
                return ERROR_EXCEPTION;
            }
        }

        /// <summary>
        /// Executes the processing chain
        /// </summary>
        private int process()
        {
            // Pixels are square: both axes use the single pixel size given to execute.
            _xPixelSize = _pixelSize;
            _yPixelSize = _pixelSize;

            // Get parameter from the map file
            _workingDir = Path.GetDirectoryName(_mapServerFile);
            _mapName = Path.GetFileNameWithoutExtension(_mapServerFile);
            _tempDir = Path.Combine(_workingDir, TEMP_DIR_NAME);

            // Named after the map file and placed next to it; createEcw builds the same path from
            // the same name.
            string outputFile = String.Format("{0}\\{1}.ecw",
                _workingDir, _mapName);

            // An existing ECW ends the run with success and is still registered as output, so its
            // contents are not checked or rebuilt.
            if (File.Exists(outputFile))
            {
                addOutputFile(outputFile);
                _logger.WarnFormat("process(): There seems already to be an output file {0}",
                    outputFile);
                return 0;
            }

            // Create the temp map directory
            if (!Directory.Exists(_tempDir))
            {
                Directory.CreateDirectory(_tempDir);
            }

            // Parse the map file
            parseMapServerFile();

            // Create the tiles
            createTiles();

            // Create the ecw file
            createEcw(Path.GetFileNameWithoutExtension(_mapServerFile));

            // The final progress step, after the two steps per tile counted in createTiles.
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);

            addOutputFile(outputFile);

            return 0;
        }

        /// <summary>
        /// Verifies the input arguments
        /// </summary>
        private bool verifyArguments()
        {
            if (!File.Exists(_mapServerFile))
            {
                _logger.ErrorFormat("verifyArguments(): File {0} doesn't exist",
                    _mapServerFile);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the ECW output file in the map projection
        /// </summary>
        private void createEcw(string mapName)
        {
            // All files in this method use the same directory conventions as process: tiles in the
            // Temp folder and results in the map file's folder.
            GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            // A wildcard pattern, so every .tif in the Temp folder goes into the mosaic, including
            // tiles left there by earlier runs.
            string files = String.Format("{0}\\*.tif",
                _tempDir);

            string vrtFile = String.Format("{0}\\{1}.vrt",
                _workingDir, mapName);

            #region Merge all TIF tiles to a VRT file in Map Projection

            // A VRT that is already present is reused as it is, without being rebuilt from the
            // current tiles.
            if (!File.Exists(vrtFile))
            {
                int ret = gdal.gdalMerge_virtualRaster(
                    0.0,
                    false,
                    _mapEpsg,
                    null,
                    new string[1] { files },
                    0.0, 0.0, 0.0, 0.0,
                    GDALTypes.RasterFormat.VRT,
                    vrtFile, false);

                if (ret != 0)
                {
                    throw new Exception(String.Format("createEcw(): Failed for file {0}",
                        vrtFile));
                }
            }

            #endregion Merge all TIF tiles to a VRT file in Map Projection

            #region Create ECW file

            string ecwFile = String.Format("{0}\\{1}.ecw",
                _workingDir, mapName);

            if (!File.Exists(ecwFile))
            {
                int ret = gdal.gdalTranslate(_mapEpsg,
                    vrtFile, null,
                    GDALTypes.RasterFormat.ECW,
                    ecwFile,
                    false,
                    GDALTypes.ColorTable.DEFAULT);

                if (ret != 0)
                {
                    throw new Exception(String.Format("createEcw(): Failed for file {0}",
                        ecwFile));
                }
            }

            #endregion Create ECW file

            // Delete temporary VRT file
            if (File.Exists(vrtFile))
            {
                // Cleanup runs only after both steps have succeeded, because either failure throws
                // first and leaves the VRT and tiles in place.
                File.Delete(vrtFile);
            }

            // Delete AUX.XML file
            string auxFile = ecwFile + ".aux.xml";
            if (File.Exists(auxFile))
            {
                File.Delete(auxFile);
            }

            // Delete the temporary directory
            if (Directory.Exists(_tempDir))
            {
                // Removes the rendered images, world files and GeoTIFFs, so a later run for
                // another pixel size starts from nothing.
                Directory.Delete(_tempDir, true);
            }
        }

        /// <summary>
        /// Creates the tiles according to the margins and pixel sizes from the map file
        /// </summary>
        private void createTiles()
        {
            double xLeftMargin = 0;
            double xRightMargin = 0;
            double yUpperMargin = 0;
            double yLowerMargin = 0;

            // Tile counts round up so a partial last column or row is still covered. For example,
            // a width of 12000 m at 1.25 m per pixel and 4096 pixels per tile gives 12000 / 5120 =
            // 2.34, so 3 tiles.
            // The counts go by whole pixels, so less than a pixel beyond a multiple adds no tile.
            int xTileNr = roundUp(Math.Floor((_xRightMargin - _xLeftMargin) / _xPixelSize) / X_PIXEL_NR_PER_TILE);
            int yTileNr = roundUp(Math.Floor((_yUpperMargin - _yLowerMargin) / _yPixelSize) / Y_PIXEL_NR_PER_TILE);

            _logger.InfoFormat("createTiles(): Number of tiles in x/y are {0}/{1}",
                xTileNr,
                yTileNr);

            // Two steps per tile (rendered image and GeoTIFF) plus one for the ECW, e.g. 3 by 2
            // tiles give 13 steps.
            _totalStepNumber = 2 * (xTileNr * yTileNr) + 1;
            _currentStepNumber = 0;
            raiseProgressIndicationEvent();

            for (int y = 0; y < yTileNr; y++)
            {
                for (int x = 0; x < xTileNr; x++)
                {
                    // Tiles are laid out from the lower-left corner, so y index 0 is the bottom
                    // row.
                    xLeftMargin = _xLeftMargin + x * X_PIXEL_NR_PER_TILE * _xPixelSize;
                    xRightMargin = _xLeftMargin + (x + 1) * X_PIXEL_NR_PER_TILE * _xPixelSize;
                    // Example: a width of 12000 m at 1.25 m per pixel gives 5120 m per full tile;
                    // the third tile starts at 10240 m, its right edge is cut from 15360 to 12000
                    // m, and it is 1408 pixels wide, a whole pixel count as calculateSize
                    // requires.
                    if (xRightMargin > _xRightMargin)
                    {
                        xRightMargin = _xRightMargin;
                        double xTileSize = Math.Floor((xRightMargin - xLeftMargin) / _xPixelSize);
                        xRightMargin = xLeftMargin + xTileSize * _xPixelSize;
                    }

                    yLowerMargin = _yLowerMargin + y * Y_PIXEL_NR_PER_TILE * _yPixelSize;
                    yUpperMargin = _yLowerMargin + (y + 1) * Y_PIXEL_NR_PER_TILE * _yPixelSize;
                    if (yUpperMargin > _yUpperMargin)
                    {
                        yUpperMargin = _yUpperMargin;
                        double yTileSize = Math.Floor((yUpperMargin - yLowerMargin) / _yPixelSize);
                        yUpperMargin = yLowerMargin + yTileSize * _yPixelSize;
                    }

                    // Example: x 2, y 0 gives "Tile_002_000", which names the image, the GeoTIFF
                    // and the temporary map file for that tile.
                    string tileName = String.Format("Tile_{0:D3}_{1:D3}", x, y);

                    createTile(tileName, xLeftMargin, yLowerMargin, xRightMargin, yUpperMargin);
                }
            }
        }

        /// <summary>
        /// Creates a tile for a bounding-box defined by the arguments
        /// </summary>
        private void createTile(string tileName,
            double xLeftMargin,
            double yLowerMargin,
            double xRightMargin,
            double yUpperMargin)
        {
            // First get a PNG tile from mapserver

            string imageExtension = getExtension(_imageFormat);

            string pngFile = String.Format("{0}\\{1}.{2}", _tempDir, tileName, imageExtension);
            // An image left over from an earlier run is reused, and no map file is written for it.
            if (!File.Exists(pngFile))
            {
                // Create a map file for the current tile
                string mapFile = String.Format("{0}\\{1}.map", _workingDir, tileName);
                createMapServerFile(mapFile,
                    xLeftMargin,
                    yLowerMargin,
                    xRightMargin,
                    yUpperMargin);

                GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

                // The per-tile map file, not the original, carries this tile's extent and pixel
                // size into the rendering.
                int ret = gdal.mapServerShpToImage(mapFile,
                    _imageFormat, pngFile);

                if (ret != 0)
                {
                    throw new Exception(String.Format("createTile(): Failed for file {0}", mapFile));
                }

                // Delete the tile map file
                if (File.Exists(mapFile))
                {
                    File.Delete(mapFile);
                }
            }

            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);

            // Create a world file for the created PNG file
            createWorldFile(pngFile, xLeftMargin, yUpperMargin);

            // Create the tif file
            string tifFile = String.Format("{0}\\{1}.tif",
                _tempDir, tileName);

            if (!File.Exists(tifFile))
            {
                GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

                // An existing GeoTIFF is not recreated, and the progress step is counted whether
                // or not work was done.
                int ret = gdal.gdalTranslate(_mapEpsg,
                    pngFile, null,
                    GDALTypes.RasterFormat.GEOTIFF,
                    tifFile,
                    false,
                    GDALTypes.ColorTable.DEFAULT);

                if (ret != 0)
                {
                    throw new Exception(String.Format("createTile(): Failed for file {0}", tifFile));
                }
            }

            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
        }

        /// <summary>
        /// Creates a world file for the passed raster file (Anchor Point assumed ti be the left / upper corner)
        /// </summary>
        /// <param name="rasterFile">
        /// PNG file path
        /// </param>
        protected void createWorldFile(string rasterFile, double xLeftMargin, double yUpperMargin)
        {
            // Create the name of world file
            string worldFile = null;
            string extension = Path.GetExtension(rasterFile);
            extension = extension.Replace(".", "");

            // A three-letter extension keeps its first and last letters plus "w": "png" gives
            // ".pgw" and "jpg" gives ".jgw". Any other length has "w" appended, so "tile.jpeg"
            // gives "tile.jpegw".
            if (extension.Length != 3)
            {
                worldFile = rasterFile;
                worldFile += "w";
            }
            else
            {
                worldFile = Path.Combine(Path.GetDirectoryName(rasterFile), Path.GetFileNameWithoutExtension(rasterFile));
                worldFile += ".";
                worldFile += extension[0];
                worldFile += extension[2];
                worldFile += "w";
            }

            if (File.Exists(worldFile))
            {
                return;
            }

            // Create the content of the world file
            System.Globalization.CultureInfo usCI = new System.Globalization.CultureInfo("en-US");
            // The en-US culture keeps a decimal point in the numbers whatever the system culture
            // is.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(worldFile))
            {
                // x - component of pixel size
                sw.WriteLine(String.Format(usCI, "{0}", _xPixelSize));
                // Rotation about y - axis
                sw.WriteLine(String.Format(usCI, "{0}", 0));
                // Rotation about x - axis
                sw.WriteLine(String.Format(usCI, "{0}", 0));
                // y - component of pixel size
                sw.WriteLine(String.Format(usCI, "{0}", -_yPixelSize));
                // x - coordinate of upper left pixel center
                sw.WriteLine(String.Format(usCI, "{0}", xLeftMargin + _xPixelSize / 2.0));
                // y - coordinate of upper left pixel center
                sw.WriteLine(String.Format(usCI, "{0}", yUpperMargin - _yPixelSize / 2.0));
            }
        }

        private String getExtension(ImageFormat imageFormat)
        {
            // Only the three formats that parseImageType can set are mapped; anything else throws.
            if (imageFormat == ImageFormat.Png)
            {
                return "png";
            }
            if (imageFormat == ImageFormat.Jpeg)
            {
                return "jpg";
            }
            if (imageFormat == ImageFormat.Gif)
            {
                return "gif";
            }
            throw new Exception("getExtension(): Unsupported tile imaging format");
        }

        /// <summary>
        /// Create a duplicate of the passed map file with the passed bottom-left and
        /// upper-right corner of the extent map
        /// </summary>
        private void createMapServerFile(
            string mapServerFile,
            double xLeftMargin,
            double yLowerMargin,
            double xRightMargin,
            double yUpperMargin)
        {
            // Delete the map file
            if (File.Exists(mapServerFile))
            {
                File.Delete(mapServerFile);
            }

            // Tiles whose extent or size should not change would break if a line were dropped, so
            // every line of the original file is copied, with only the tags handled below
            // rewritten.
            StreamWriter sw = new StreamWriter(mapServerFile);

            string line = null;

            System.IO.StreamReader sr = System.IO.File.OpenText(_mapServerFile);
            while ((line = sr.ReadLine()) != null)
            {
                string[] arguments = null;
                // Only the first space-separated word is compared, case-sensitively, with the tag
                // names, so comment lines and lowercase keywords are copied unchanged.
                string tag = getTag(line.Trim(' '), out arguments);
                int tagCode = 0;
                if (tag != null)
                {
                    if (getTagCode(tag, out tagCode))
                    {
                        switch (tagCode)
                        {
                            case MAPSERVER_TAG_EXTENT:
                                {
                                    // Every EXTENT line in the file is given the tile extent, not
                                    // only the first.
                                    line = createExtentLine(line, xLeftMargin, yLowerMargin, xRightMargin, yUpperMargin);
                                    break;
                                }
                            case MAPSERVER_TAG_SIZE:
                                {
                                    // Only the map's SIZE, width and height, gets the tile's pixel
                                    // dimensions; the one-value SIZE of styles and labels stays.
                                    if (arguments.Length == 2)
                                    {
                                        line = createSizeLine(line, xLeftMargin, yLowerMargin, xRightMargin, yUpperMargin);
                                    }
                                    break;
                                }
                            // IMAGETYPE is copied unchanged, so each tile renders in the format
                            // parseMapServerFile found.
                            case MAPSERVER_TAG_IMAGETYPE:
                                {
                                    break;
                                }
                            case MAPSERVER_TAG_STATUS:
                                {
                                    // With ENABLE_ALL_LAYERS set, every STATUS line becomes
                                    // "STATUS ON" regardless of its earlier value.
                                    line = createStatus(line);
                                    break;
                                }
                            case MAPSERVER_TAG_SYMBOLSET:
                                {
                                    if (DELETE_SYMBOLS_FILE_REFERENCE)
                                    {
                                        // An empty line is written instead, which removes the
                                        // SYMBOLSET reference from the tile map file.
                                        line = "";
                                    }
                                    break;
                                }
                            case MAPSERVER_TAG_FONTSET:
                                {
                                    if (DELETE_FONT_FILE_REFERENCE)
                                    {
                                        // Likewise removes the FONTSET reference while keeping the
                                        // line count.
                                        line = "";
                                    }
                                    break;
                                }
                        }
                    }
                }

                sw.WriteLine(line);
            }

            sr.Close();
            sw.Close();
        }

        private string createExtentLine(string line,
            double xLeftMargin, double yLowerMargin,
            double xRightMargin, double yUpperMargin)
        {
            // The indentation is kept, but anything after the four coordinates on the original
            // line is dropped.
            string leadingSpaces = getLeadingSpaces(line);
            string newline = leadingSpaces;
            // The numbers are formatted with the invariant culture, as the map server reads them.
            newline += String.Format(INVARIANT_CULTURE_INFO, "{0} {1} {2} {3} {4}",
                MAP_SERVER_TAGS[MAPSERVER_TAG_EXTENT],
                xLeftMargin, yLowerMargin, xRightMargin, yUpperMargin);
            return newline;
        }

        private string createSizeLine(string line,
            double xLeftMargin, double yLowerMargin,
            double xRightMargin, double yUpperMargin)
        {
            // Example: a full tile spans 5120 m at 1.25 m per pixel, giving "SIZE 4096 4096"; the
            // shortened edge tile gives 1408.
            int xSize = calculateSize(xLeftMargin, xRightMargin, _xPixelSize);
            int ySize = calculateSize(yLowerMargin, yUpperMargin, _yPixelSize);

            string leadingSpaces = getLeadingSpaces(line);
            string newline = leadingSpaces;
            // The sizes are integers, so no culture is needed here, unlike the extent line.
            newline += String.Format("{0} {1} {2}",
                MAP_SERVER_TAGS[MAPSERVER_TAG_SIZE],
                xSize, ySize);
            return newline;
        }

        private string createStatus(string line)
        {
            if (!ENABLE_ALL_LAYERS)
            {
                return line;
            }

            string leadingSpaces = getLeadingSpaces(line);
            string newline = leadingSpaces;
            // The rewritten line ends with a trailing space after "ON".
            newline += String.Format("{0} {1} ",
                MAP_SERVER_TAGS[MAPSERVER_TAG_STATUS],
                "ON");
            return newline;
        }

        private int calculateSize(double small, double big, double pixelSize)
        {
            double smallSize = (big - small) / pixelSize;

            double diff = Math.Round(smallSize);

            // Throws if the span is more than a thousandth of a pixel away from a whole number;
            // createTiles shortens edge tiles to whole pixels so that this holds for its extents.
            if (Math.Abs(smallSize - diff) > 1e-3)
            {
                throw new Exception("calculateSize(): Problems to calculate size");
            }
            return (int)diff;
        }

        private string getLeadingSpaces(string line)
        {
            if (line == null)
            {
                return "";
            }

            // Only spaces count as indentation; tabs at the start of a line are not kept.
            string noLeadingSpacesLine = line.TrimStart(' ');

            int nrSpaces = line.Length - noLeadingSpacesLine.Length;

            if (nrSpaces == 0)
            {
                return "";
            }
            else
            {
                return line.Substring(0, nrSpaces);
            }
        }

        private void parseMapServerFile()
        {
            // Each run reads its map file afresh.
            _xLeftMargin = _yLowerMargin = _xRightMargin = _yUpperMargin = 0;
            // The margins and image format are reset because the parse helpers below only fill
            // values that are still zero or null.
            _imageFormat = null;
            using (StreamReader sr = File.OpenText(_mapServerFile))
            {
                string line = null;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] arguments = null;
                    string tag = getTag(line.Trim(' '), out arguments);
                    int tagCode = 0;
                    if (tag != null)
                    {
                        if (getTagCode(tag, out tagCode))
                        {
                            switch (tagCode)
                            {
                                case MAPSERVER_TAG_EXTENT:
                                    {
                                        parseExtent(arguments);
                                        break;
                                    }
                                case MAPSERVER_TAG_IMAGETYPE:
                                    {
                                        parseImageType(arguments);
                                        break;
                                    }
                            }
                        }
                    }
                }
            }

            // Without a recognised IMAGETYPE the tiles are rendered as PNG.
            if (_imageFormat == null)
            {
                _logger.WarnFormat("parseMapServerFile(): Couldn't parse the image type");
                _imageFormat = ImageFormat.Png;
            }

            // Zero means not found, so an EXTENT that has any coordinate exactly zero is rejected
            // the same way as a missing one.
            if (_xLeftMargin == 0 ||
                _yLowerMargin == 0 ||
                _xRightMargin == 0 ||
                _yUpperMargin == 0)
            {
                throw new Exception("parseMapServerFile(): Couldn't get the extent of the map");
            }
        }

        private void parseImageType(String[] arguments)
        {
            if (arguments.Length != 1)
            {
                throw new Exception("parseImageType(): Invalid number of arguments");
            }

            // The first recognised IMAGETYPE in the file wins; later ones are ignored.
            if (_imageFormat != null)
            {
                return;
            }

            // Matching is exact and lowercase, so other spellings leave the format unset and fall
            // back to PNG.
            if (arguments[0] == "png")
            {
                _imageFormat = ImageFormat.Png;
                return;
            }
            if (arguments[0] == "jpeg")
            {
                _imageFormat = ImageFormat.Jpeg;
                return;
            }
            if (arguments[0] == "gif")
            {
                _imageFormat = ImageFormat.Gif;
            }
        }

        private void parseExtent(string[] arguments)
        {
            // Any EXTENT line in the file must have exactly four values, or parsing stops with an
            // exception.
            if (arguments.Length != 4)
            {
                throw new Exception("parseExtent(): Invalid number of arguments");
            }

            // Each coordinate is set only while it is still zero, so the first EXTENT line
            // normally supplies all four: left, lower, right, upper.
            if (_xLeftMargin == 0)
            {
                _xLeftMargin = Convert.ToDouble(arguments[0], INVARIANT_CULTURE_INFO);
            }
            if (_yLowerMargin == 0)
            {
                _yLowerMargin = Convert.ToDouble(arguments[1], INVARIANT_CULTURE_INFO);
            }
            if (_xRightMargin == 0)
            {
                _xRightMargin = Convert.ToDouble(arguments[2], INVARIANT_CULTURE_INFO);
            }
            if (_yUpperMargin == 0)
            {
                _yUpperMargin = Convert.ToDouble(arguments[3], INVARIANT_CULTURE_INFO);
            }
        }

        private string getTag(string line, out string[] arguments)
        {
            arguments = null;
            string[] columns = line.Split(' ');
            if (columns == null)
            {
                return null;
            }
            else if (columns.Length == 0)
            {
                return null;
            }

            // Example: "  SIZE 800 600" is trimmed to "SIZE 800 600", giving the tag "SIZE" and
            // the arguments {"800","600"}.
            string tag = columns[0];
            tag = tag.Trim();
            tag = tag.Trim(' ');
            // A lone "#" as the first word marks a comment; a word such as "#SIZE" still fails to
            // match any tag name later.
            if (tag == "#")
            {
                return null;
            }

            arguments = new string[columns.Length - 1];
            for (int i = 1; i < columns.Length; i++)
            {
                arguments[i - 1] = columns[i].Trim().Trim(' ');
            }
            return tag;
        }

        private bool getTagCode(string tag, out int tagCode)
        {
            // The returned code is the index in MAP_SERVER_TAGS, which the MAPSERVER_TAG_*
            // constants must match.
            tagCode = 0;
            while (tagCode < MAP_SERVER_TAGS.Length)
            {
                if (MAP_SERVER_TAGS[tagCode] == tag)
                {
                    return true;
                }
                tagCode++;
            }
            return false;
        }

        #endregion Methods

        #region Constants

        private const string TOOL_COMMAND_LINE = "/qgisToEcw";

        private const string TEMP_DIR_NAME = "Temp";
        /// <summary>
        /// A full tile is 4096 pixels wide, so its width in map units is 4096 times the pixel size.
        /// </summary>
        private const int X_PIXEL_NR_PER_TILE = 4096;
        private const int Y_PIXEL_NR_PER_TILE = 4096;

        /// <summary>
        /// These values are positions in MAP_SERVER_TAGS; reordering either one changes which lines
        /// are rewritten.
        /// </summary>
        private const int MAPSERVER_TAG_IMAGETYPE = 0;
        private const int MAPSERVER_TAG_SIZE = 1;
        private const int MAPSERVER_TAG_EXTENT = 2;
        private const int MAPSERVER_TAG_STATUS = 3;
        private const int MAPSERVER_TAG_FONTSET = 4;
        private const int MAPSERVER_TAG_SYMBOLSET = 5;

        #endregion Constants

        #region Members

        /// <summary>
        /// Must stay in the same order as the MAPSERVER_TAG_* constants, since getTagCode returns
        /// an index into this array.
        /// </summary>
        private readonly string[] MAP_SERVER_TAGS = new string[]
        {
            "IMAGETYPE",
            "SIZE",
            "EXTENT",
            "STATUS",
            "FONTSET",
            "SYMBOLSET"
        };

        // Directory of the map file
        private string _workingDir;

        // Name of the temp directory for the tiles
        private string _tempDir;

        // Name of the output file
        private string _mapName;

        // Pixel size of the map
        private double _xPixelSize;
        /// <summary>
        /// Set together with _xPixelSize from _pixelSize at the start of process.
        /// </summary>
        private double _yPixelSize;

        /// <summary>
        /// The map extent from the EXTENT line in map units, read in the order left, lower, right,
        /// upper; zero means not yet read.
        /// </summary>
        private double _xLeftMargin;
        private double _xRightMargin;
        private double _yUpperMargin;
        private double _yLowerMargin;

        /// <summary>
        /// Set from IMAGETYPE, or PNG when none is recognised; it chooses both the tile rendering
        /// format and the image extension.
        /// </summary>
        private ImageFormat _imageFormat;

        /// <summary>
        /// Fields rather than constants, read only while a tile map file is written.
        /// </summary>
        private bool ENABLE_ALL_LAYERS = true;
        private bool DELETE_SYMBOLS_FILE_REFERENCE = true;
        private bool DELETE_FONT_FILE_REFERENCE = true;

        #region Properties

        /// <summary>
        /// The defaults below are overwritten by execute before any processing.
        /// </summary>
        [Display(Description =
@"The map server file (*.map) defines a view on a qGis project. It can be generated in the qGis menu ""Plugins /  Map Server Export...""",
GroupName = "File=map")]
        private string _mapServerFile =
            @"D:\Secure\GPS\Projekte\Italy\Piemonte\ValGrande.map";

        [Display(Description =
"The desired EPSG projection code for the output raster map.")]
        private int _mapEpsg =
            32632;

        [Display(Description =
"The desired pixel size in meters.")]
        private double _pixelSize =
            1.25;

        #endregion Properties

        /// <summary>
        /// One shared logger for the class; warnings and errors from every step go through it.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion Members
    }
}
