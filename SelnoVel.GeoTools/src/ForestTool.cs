/*
 * Merges a forest-density raster into a colour topographic raster and writes the result as a new
 * ECW or JP2 file covering only the area where the two inputs overlap. execute stores the
 * arguments and validates them, then process opens both inputs, checks that projection and cell
 * size agree, and turns the geographic intersection into a pixel window for each file. processMap
 * configures an EcwFileWriter and registers copyLine as its row source. Every TILE_SIZE_Y rows,
 * copyLine reloads a band from both inputs through updateTileLineBitmap, blends forest colour into
 * the topo band and copies single rows to the writer. The window offsets, sizes, readers and
 * current band live in fields shared by these steps.
 */
using System;
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using log4net;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using SelnoVel.DotNetEcwLib;
using SelnoVel.Configuration;

namespace SelnoVel.GeoTools
{
    public class ForestTool : BaseTool
    {
        #region Private members

        /// <summary>
        /// Assigned to _toolCommandLine in the constructor.
        /// </summary>
        private const string    TOOL_COMMAND_LINE = "/mergeForests";
        /// <summary>
        /// Height in rows of each band read from both inputs; copyLine reloads a band whenever
        /// lineNr is a multiple of this value.
        /// </summary>
        private const int       TILE_SIZE_Y       = 256;        
        private String          _selnoVel;
        private String          _forestMap;
        private String          _outputMap;
        /// <summary>
        /// Each of a topo pixel's first three bytes must be strictly greater than this value before
        /// the pixel is blended, so darker map content is left as it is.
        /// </summary>
        private byte            _minWhiteColor    = 0xF0;
        /// <summary>
        /// The inclusive range [_fromForestPercent, _toForestPercent] is compared directly against
        /// the forest raster's one-byte pixel value.
        /// </summary>
        private int             _fromForestPercent  = 50;
        private int             _toForestPercent    = 100;
        /// <summary>
        /// These three bytes are written to the topo pixel's first, second and third byte in that
        /// order.
        /// </summary>
        private byte            _forestColor_Red    = 0xAA;
        private byte            _forestColor_Green  = 0xDB;
        private byte            _forestColor_Blue   = 0x8F;
        /// <summary>
        /// Weight of the original topo pixel in the blend. With 60, a first byte of 250 becomes
        /// (0xAA*40 + 250*60)/100 = (6800 + 15000)/100 = 218.
        /// </summary>
        private byte            _forestTransparencyPercent = 60;
        /// <summary>
        /// Holds the delegate passed to the writer so it stays referenced while CompressStart calls
        /// it.
        /// </summary>
        private EcwFileWriter.CopyLineDelegate  _copyLineDelegateInstance;
        /// <summary>
        /// The current merged band of up to TILE_SIZE_Y topo rows that copyLine copies from. It is
        /// replaced and disposed on each reload.
        /// </summary>
        private Bitmap          _currentBarBitmap;
        /// <summary>
        /// Width and height in pixels of the processed window, shared by both inputs and the
        /// output.
        /// </summary>
        private int             _sizeX;
        private int             _sizeY;
        /// <summary>
        /// Top-left pixel of the window in the topo raster and in the forest raster. The two differ
        /// when the rasters have different origins.
        /// </summary>
        private int             _selnoVelPosX;
        private int             _selnoVelPosY;
        private int             _forestMapPosX;
        private int             _forestMapPosY;
        private EcwFileReader   _ecwSelnoVel;
        private EcwFileReader   _ecwForestMap;
        private EcwFileWriter   _ecwOutputMap;

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constructors & Destructor

        public ForestTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) :
            base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            // Sets the command-line switch used by the base tool.
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Accepts the two cell sizes when their difference relative to increment1 is at most 0.1%.
        /// For example, 10.0 against 10.005 gives 0.0005 and passes, while 10.0 against 10.02 gives
        /// 0.002 and fails.
        /// </summary>
        private bool verifyCellSize(
            double increment1,
            double increment2)
        {
            double res = Math.Abs(((increment1 - increment2) / increment1));
            if (res > 0.001)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports progress, then loads and merges the band that begins at output row lineNr.
        /// Progress is computed in integer arithmetic before it becomes a double. With lineNr 256
        /// and _sizeY 1000 this gives 25600/1000 = 25, so the reported value never has a fractional
        /// part.
        /// </summary>
        private void updateTileLineBitmap(int lineNr)
        {
            // Raise event to the outer world...
            double percents_done = (100 * lineNr / _sizeY);
            String actionIndicationString = String.Format("{0}. {1:F1} % done!", getMethodDescription(), percents_done);
            raiseActionIndicationEvent(actionIndicationString);

            _logger.InfoFormat("updateTileLineBitmap(): We are on line {0}/{1}. Part of work done is {2:F1} %", 
                lineNr, _sizeY, percents_done);
            // Get rid to old bitmap
            if (_currentBarBitmap != null)
            {
                _currentBarBitmap.Dispose();
            }
            // Memory cleanup...
            GC.Collect();
            // Always requests a full TILE_SIZE_Y rows, offset by lineNr from each file's window
            // origin, so both bands cover the same ground.
            _currentBarBitmap = _ecwSelnoVel.GetBitmap(_sizeX, TILE_SIZE_Y, _selnoVelPosX, _selnoVelPosY + lineNr);
            Bitmap forestBitmap = _ecwForestMap.GetBitmap(_sizeX, TILE_SIZE_Y, _forestMapPosX, _forestMapPosY + lineNr);
            // Blends the forest band into the topo band in place; the result stays in
            // _currentBarBitmap for the copyLine calls that follow.
            mergeForestIntoSelnoVel(ref _currentBarBitmap, forestBitmap);
            // Only the merged topo band is needed afterwards, so the forest band is released at
            // once.
            forestBitmap.Dispose();
        }

        /// <summary>
        /// Walks both locked bitmaps row by row, reading 3 bytes per topo pixel and 1 byte per
        /// forest pixel. The loops run over the topo dimensions, so the forest bitmap must be at
        /// least as wide and as tall.
        /// </summary>
        private unsafe void mergeForestIntoSelnoVel(
            ref Bitmap selnoVel,
            Bitmap forestMap)
        {
            // Create rect from full image for Topo
            Rectangle selnoVelRect = new Rectangle(0, 0, selnoVel.Width, selnoVel.Height);
            // Lock the bitmap's bits for topo
            BitmapData selnoVelBitmapData = selnoVel.LockBits(selnoVelRect,
                ImageLockMode.ReadWrite, selnoVel.PixelFormat);
            // Create rect from full image for Forest 
            Rectangle forestMapRect = new Rectangle(0, 0, forestMap.Width, forestMap.Height);
            // Lock the bitmap's bits for Forest
            BitmapData forestMapBitmapData = forestMap.LockBits(forestMapRect,
                ImageLockMode.ReadOnly, forestMap.PixelFormat);
            // Row-start pointers move by each bitmap's Stride rather than by width times bytes per
            // pixel, because a row may carry padding bytes.
            IntPtr pointerSelnoVel = selnoVelBitmapData.Scan0;
            IntPtr pointerForestMap = forestMapBitmapData.Scan0;
            // Go over all lines
            for (int y = 0; y < selnoVel.Height; y++)
            {
                // The per-pixel pointers restart from the current row start on each row.
                Byte* topoPtr = (Byte*)(void*)pointerSelnoVel;
                Byte* forestPtr = (Byte*)(void*)pointerForestMap;
                // Go over all columns
                for (int x = 0; x < selnoVel.Width; x++)
                {
                    // A pixel is tinted only if its forest value lies within the configured range
                    // and all three topo bytes are near-white. With the range 50..100, a forest
                    // byte of 40 leaves the pixel unchanged.
                    if ((*forestPtr >= _fromForestPercent) && (*forestPtr <= _toForestPercent) && (*topoPtr > _minWhiteColor) && 
                        (*(topoPtr + 1) > _minWhiteColor) && (*(topoPtr + 2) > _minWhiteColor))
                    {
                        *topoPtr = (Byte)((_forestColor_Red * (100 - _forestTransparencyPercent) + 
                            *topoPtr * _forestTransparencyPercent) / 100);

                        *(topoPtr + 1) = (Byte)((_forestColor_Green * (100 - _forestTransparencyPercent) + 
                            *(topoPtr + 1) * _forestTransparencyPercent) / 100);
                        
                        *(topoPtr + 2) = (Byte)((_forestColor_Blue * (100 - _forestTransparencyPercent) + 
                            *(topoPtr + 2) * _forestTransparencyPercent) / 100);
                    }
                    // Next pixel
                    forestPtr++;
                    // Topo pixels are 3 bytes each, forest pixels 1 byte each.
                    topoPtr += 3;
                }
                pointerSelnoVel = pointerSelnoVel + selnoVelBitmapData.Stride;
                pointerForestMap = pointerForestMap + forestMapBitmapData.Stride;
            }
            // Unlock the bits.
            forestMap.UnlockBits(forestMapBitmapData);
            // Both locks must be released before copyLine locks the same band again.
            selnoVel.UnlockBits(selnoVelBitmapData);
        }

        /// <summary>
        /// Row callback for the writer. It copies output row lineNr from the current band into
        /// linePtr. For example, lineNr 515 uses the band loaded at row 512 and its row 3. The
        /// first call must pass a multiple of TILE_SIZE_Y so that a band is loaded, and rows are
        /// expected in ascending order.
        /// </summary>
        public void copyLine(
            int lineNr,
            IntPtr linePtr)
        {
            try
            {
                // Crossing a band boundary (rows 0, 256, 512, …) triggers a reload of both inputs.
                if (lineNr % TILE_SIZE_Y == 0)
                {
                    updateTileLineBitmap(lineNr);
                }
                int reminder = lineNr % TILE_SIZE_Y;
                Rectangle rect = new Rectangle(0,
                    reminder, _sizeX, 1);
                // Lock the bitmap's bits.
                BitmapData bitmapData = _currentBarBitmap.LockBits(rect,
                    ImageLockMode.ReadOnly, _currentBarBitmap.PixelFormat);
                IntPtr pointer = bitmapData.Scan0;
                // Copies _sizeX*3 bytes, one 3-byte pixel per column, so the writer's buffer must
                // hold at least that many bytes.
                RtlMoveMemory(linePtr, pointer, _sizeX * 3);
                _currentBarBitmap.UnlockBits(bitmapData);
            }
            catch (Exception e)
            {
                // The exception is logged here and then rethrown to the writer's caller.
                _logger.ErrorFormat("copyLine: Exception = {0}", e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Creates the output writer, derives its georeference from the topo window and runs
        /// compression with copyLine as the row source.
        /// </summary>
        private void processMap()
        {
            // This check uses the path as given, before its extension is rewritten below. If the
            // file exists, the method returns without an error.
            if (File.Exists(_outputMap))
            {
                _logger.InfoFormat("processMap(): The output file {0} exists already", _outputMap);

                return;
            }

            // With compression factor 1 the output is always jp2. With any other factor, a
            // requested .jp2 forces the factor back to 1, and any other extension becomes .ecw.
            // For example, factor 20 with "a.tif" gives "a.ecw", factor 20 with "a.jp2" gives
            // "a.jp2" at factor 1, and factor 1 with "a.ecw" gives "a.jp2".
            String outExt = "jp2";
            ushort compressFactor = (ushort)AppConfigWrapper.ecwCompressionFactor;
            if (compressFactor != 1)
            {
                // Calculate output extension
                String ext = Path.GetExtension(_outputMap);
                ext = ext.Replace(".", "");
                ext = ext.ToLower();
                if (ext == "jp2")
                {
                    compressFactor = 1;
                }
                else
                {
                    outExt = "ecw";
                }
            }
            // Prepare output file and create target dir if needed
            _outputMap = Path.Combine(Path.GetDirectoryName(_outputMap), Path.GetFileNameWithoutExtension(_outputMap)) + "." + outExt;
            // The target directory is created if it is missing, so a new output folder does not
            // make the writer fail.
            String outputDir = Path.GetDirectoryName(Path.GetFullPath(_outputMap));
            if (!Directory.Exists(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }
            _ecwOutputMap = EcwFileWriter.Create(_outputMap);
            if (_ecwOutputMap == null)
            {
                throw new Exception("processMap: Can't create an instance of EcwFileWriter");
            }
            // Set all params
            _ecwOutputMap.bands = 3;
            _ecwOutputMap.sizeX = _sizeX;
            _ecwOutputMap.sizeY = _sizeY;
            _ecwOutputMap.cellSizeUnits = EcwFileReader.CellSizeUnits.ECW_CELL_UNITS_METERS;
            _ecwOutputMap.compressionRate = compressFactor;
            // The output origin is the topo origin moved by the window offset. For example,
            // originX 1000, _selnoVelPosX 10 and cellIncrementX 5 give 1050.
            _ecwOutputMap.originX = _ecwSelnoVel.originX + _selnoVelPosX * _ecwSelnoVel.cellIncrementX;
            _ecwOutputMap.originY = _ecwSelnoVel.originY + _selnoVelPosY * _ecwSelnoVel.cellIncrementY;
            _ecwOutputMap.cellIncrementX = _ecwSelnoVel.cellIncrementX;
            _ecwOutputMap.cellIncrementY = _ecwSelnoVel.cellIncrementY;
            // Set Epsg code
            _ecwOutputMap.epsg = _ecwSelnoVel.epsg != 0 ? _ecwSelnoVel.epsg : _ecwForestMap.epsg;
            _copyLineDelegateInstance = new EcwFileWriter.CopyLineDelegate(copyLine);
            _ecwOutputMap.RegisterCopyLineDelegate(_copyLineDelegateInstance);
            // Compression runs with copyLine registered as the source of the output's rows.
            _ecwOutputMap.CompressStart();
            // Free resources...
            _ecwOutputMap.RegisterCopyLineDelegate(null);
            _ecwOutputMap.Dispose();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Stores the arguments in fields, validates them and runs process. Any exception is logged
        /// and turned into SystemError; otherwise the return code comes from process.
        /// </summary>
        [Display(Description = "Merges forests into a colored raster map.")]
        public int execute(
            [Display(Description = "Topology map file")]
            String selnoVel,
            [Display(Description = "Forest map file")]
            String forestMap,
            [Display(Description = "Output map file")]
            String outputMap,
            [Display(Description = "From percentage of forestation - 0-100% valid input")]
            int    fromForestPercent,
            [Display(Description = "To percentage of forestation - 0-100% valid input")]
            int    toForestPercent,
            [Display(Description = "Tranparency of the forest color - 1-100% valid input")]
            byte   forestTransparencyPercent,
            [Display(Description = "Minimal value for white pixel in topology file - input [128-255]")]
            byte   minWhiteColor)
        {
            executionStarted();

            _selnoVel   = selnoVel;
            _forestMap = forestMap;
            _outputMap = outputMap;
            _fromForestPercent = fromForestPercent;
            _toForestPercent = toForestPercent;
            _forestTransparencyPercent = forestTransparencyPercent;
            _minWhiteColor = minWhiteColor;
            if (!verifyArguments())
            {
                return (int)ReturnCode.BadInputParameter;
            }

            try
            {
                return process();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat(
                    "execute(): Exception during execution = {0}",
                    e.ToString());
            }


            return (int)ReturnCode.SystemError;
        }

        /// <summary>
        /// Opens both rasters, validates projection, cell size and overlap, and derives the pixel
        /// window in each file before merging. The topo raster defines the output grid.
        /// </summary>
        private int process()
        {
            // Open both files and make sure the are overlapping...
            // The file must be a ecw file...
            _ecwSelnoVel = EcwFileReader.Create(_selnoVel);
            _logger.InfoFormat("execute(): Topo file has following content {0}",
                    _ecwSelnoVel.toString());
            _ecwForestMap = EcwFileReader.Create(_forestMap);
            _logger.InfoFormat("execute(): Forest file has following content {0}",
                   _ecwForestMap.toString());
            // Verify projection is congruent if exists
            if ((_ecwSelnoVel.epsg != 0) && (_ecwForestMap.epsg != 0) && (_ecwSelnoVel.epsg != _ecwForestMap.epsg))
            {
                _logger.ErrorFormat("execute(): Input raster files don't have same projection: SelnoVel={0}, ForestMap={1}",
                    _ecwSelnoVel.epsg, _ecwForestMap.epsg);
                return (int)ReturnCode.InputFileProblem;
            }
            // verify cell sizes are almost the same...
            if (!verifyCellSize(_ecwSelnoVel.cellIncrementX, _ecwForestMap.cellIncrementX))
            {
                _logger.ErrorFormat("execute(): Cell size in X dosn't correspond good enough");
                return (int)ReturnCode.CellSizeMismatch;
            }
            if (!verifyCellSize(_ecwSelnoVel.cellIncrementY, _ecwForestMap.cellIncrementY))
            {
                _logger.ErrorFormat("execute(): Cell size in Y dosn't correspond good enough");
                return (int)ReturnCode.CellSizeMismatch;
            }
            // Verify images are overlapping...
            if (!_ecwSelnoVel.isOverlapping(_ecwForestMap))
            {
                _logger.ErrorFormat("execute(): Input raster files don't overlap at all");

                return (int)ReturnCode.NoOverlap;
            }
            double ulx, lrx, uly, lry;
            // The out arguments come in the order ulx, lrx, lry, uly.
            if (!_ecwSelnoVel.getIntersection(_ecwForestMap, out ulx, out lrx, out lry, out uly))
            {
                _logger.ErrorFormat("execute(): Can't calculate the intersection between the rasters");

                return (int)ReturnCode.NoOverlap;
            }
            // Calculate the pixel intersection for the map file...
            _selnoVelPosX = Convert.ToInt32(Math.Round((ulx - _ecwSelnoVel.leftX) / _ecwSelnoVel.cellIncrementX));
            _sizeX = Convert.ToInt32(Math.Round((lrx - ulx) / _ecwSelnoVel.cellIncrementX));
            _sizeX--; // To be slightly inside the intersection, take 1 pixel away
            // Y uses the same rounding with upperY and cellIncrementY. For a positive height, (lry
            // - uly) and cellIncrementY must share a sign.
            _selnoVelPosY = Convert.ToInt32(Math.Round((uly - _ecwSelnoVel.upperY) / _ecwSelnoVel.cellIncrementY));
            _sizeY = Convert.ToInt32(Math.Round((lry - uly) / _ecwSelnoVel.cellIncrementY));
            _sizeY--; // To be slightly inside the intersection, take 1 pixel away
            _logger.InfoFormat("execute(): Will process on intersction pos {0}/{1} and size {2}/{3} of the map file",
                _selnoVelPosX, _selnoVelPosY, _sizeX, _sizeY);
            if (!_ecwSelnoVel.isContained(_selnoVelPosX, _selnoVelPosY, _sizeX, _sizeY))
            {
                // Something is wrong....
                throw new Exception("Impossible pixel intersection result for the map file");
            }
            // Calculate the pixel intersection for the forest file...
            _forestMapPosX = _selnoVelPosX +
                Convert.ToInt32(Math.Round((_ecwSelnoVel.originX - _ecwForestMap.originX) / _ecwForestMap.cellIncrementX));
            _forestMapPosY = _selnoVelPosY +
                Convert.ToInt32(Math.Round((_ecwSelnoVel.originY - _ecwForestMap.originY) / _ecwForestMap.cellIncrementY));
            _logger.InfoFormat("execute(): Will process on intersction pos {0}/{1} and size {2}/{3} of the forest file",
                _forestMapPosX, _forestMapPosY, _sizeX, _sizeY);
            if (!_ecwForestMap.isContained(_forestMapPosX, _forestMapPosY, _sizeX, _sizeY))
            {
                // Something is wrong....
                throw new Exception("Impossible pixel intersection result for the forest file");
            }
            // Carry out real processing...
            processMap();

            return (int)ReturnCode.NoError;
        }


        /// <summary>
        /// Windows memory copy that copyLine uses to move one row into the writer's buffer.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern void RtlMoveMemory(IntPtr destination, IntPtr source, int length);


        #endregion

        /// <summary>
        /// Checks only that from ≤ to for the forest range, that transparency lies in 1..100, and
        /// that both inputs exist with an ECW or JP2 extension.
        /// </summary>
        private bool verifyArguments()
        {
            // Check for valid percentages...
            if (_fromForestPercent > _toForestPercent)
            {
                _logger.ErrorFormat("verifyArguments(): fromForestPercent ({0}) can not be bigger then toForestPercent ({1}) !",
                    _fromForestPercent, _toForestPercent);
                return false;
            }
            // Check for valid percentages...
            if (_forestTransparencyPercent < 1 || _forestTransparencyPercent > 100)
            {
                _logger.ErrorFormat("verifyArguments(): forestTransparencyPercent out of allowed range [1..100]!");
                return false;
            }
            // Check for valid white value...
            if (_minWhiteColor < 0 || _minWhiteColor > 255)
            {
                _logger.ErrorFormat("verifyArguments(): minWhiteColor out of allowed range [0..255]!");
                return false;
            }
            // Check that input files are OK
            if (!verifyFileConsistency(_selnoVel))
            {
                return false;
            }
            if (!verifyFileConsistency(_forestMap))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The extension is lower-cased first, so ".ECW" and ".JP2" are accepted as well.
        /// </summary>
        private bool verifyFileConsistency(String file)
        {
            if (!File.Exists(file))
            {
                _logger.ErrorFormat("verifyFileConsistency():The file {0} doesn't exist!", file);
                return false;
            }
            String ext = Path.GetExtension(file).ToLower();
            if (ext != ".ecw" && ext != ".jp2")
            {
                _logger.ErrorFormat("verifyFileConsistency(): The file {0} must be an ECW/JP2 file", file);
                return false;
            }

            return true;
        }
    }
}
