/*
 * Darkens a coloured ECW/JP2 raster with a hillshade raster over the area where both overlap, and
 * writes the result as a new three-band ECW or JP2 file. execute stores the arguments, checks that
 * both inputs exist with a supported extension, and calls process. process opens both readers,
 * rejects differing projections, differing cell sizes or no overlap, and turns the shared extent
 * into pixel offsets in each raster plus one common size. processMap then configures an
 * EcwFileWriter and starts compression, and the writer pulls the output line by line through
 * copyLine. copyLine loads and shades a 256-line bar from both inputs at each bar boundary and
 * copies rows out of it, so the fields set by process are shared by every later step.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel.DataAnnotations;
using System.IO;
using log4net;
using System.Reflection;
using SelnoVel.Configuration;
using SelnoVel.DotNetEcwLib;

namespace SelnoVel.GeoTools
{
    public class HillshaderTool : BaseTool
    {
        private const string TOOL_COMMAND_LINE = "/hillshader";
        /// <summary>
        /// Height in lines of each bar read from both inputs; copyLine reloads a bar whenever the
        /// output line number is a multiple of this value.
        /// </summary>
        private const int TILE_SIZE_Y = 256;
        private string _colorMap;
        private string _hillshadeMap;
        private string _outputMap;
        private int _forceOutputEpsg;
        /// <summary>
        /// Kept in a field so the delegate handed to the writer stays referenced for the whole
        /// compression run.
        /// </summary>
        private EcwFileWriter.CopyLineDelegate _copyLineDelegateInstance;
        /// <summary>
        /// The shaded bar that copyLine currently serves rows from; it is replaced and the old one
        /// disposed every 256 lines.
        /// </summary>
        private Bitmap _currentBarBitmap;
        /// <summary>
        /// Width and height in pixels of the shared extent, set by process and used as the output
        /// size.
        /// </summary>
        private int _sizeX;
        private int _sizeY;
        /// <summary>
        /// Pixel offsets of the shared extent's corner inside the coloured map and inside the
        /// hillshade map; the bar reads add the current line number to the Y offsets.
        /// </summary>
        private int _coloredMapPosX;
        private int _coloredMapPosY;
        private int _hillshadeMapPosX;
        private int _hillshadeMapPosY;
        private EcwFileReader _ecwColorMapFile;
        private EcwFileReader _ecwHillshadeFile;
        private EcwFileWriter _ecwOutputMap;
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void RtlMoveMemory(IntPtr destination, IntPtr source, int length);

        public HillshaderTool(ActionIndicationDelegate onActionIndicationHandler, 
            ProgressIndicationDelegate onProgressIndicationHandler) : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        /// <summary>
        /// Returns 0 on success, ERROR_PARAMETER_VERIFICATION when an input is missing or has the
        /// wrong extension, an error code from process, or ERROR_EXCEPTION when processing throws.
        /// </summary>
        [Display(Description = "Merges a colored raster map onto a hillshade raster map.")]
        public int execute(string colorMap, string hillshadeMap, string outputMap, int forceOutputEpsg)
        {
            executionStarted();
            _colorMap = colorMap;
            _hillshadeMap = hillshadeMap;
            _outputMap = outputMap;
            _forceOutputEpsg = forceOutputEpsg;
            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }
            try
            {
                return process();
            }
            catch (Exception exp)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", exp.ToString());
                return ERROR_EXCEPTION;
            }
        }

        private bool verifyCellSize(double increment1, double increment2)
        {
            // The difference is scaled by the first increment, so the test is relative: 10 against
            // 10.005 gives 0.0005 and passes, while 10 against 10.02 gives 0.002 and fails.
            double relativeError = Math.Abs((increment1 - increment2) / increment1);
            // increment are independet of being positive or negative
            if (relativeError > 0.001)
            {
                return false;
            }
            return true;
        }

        private void updateTileLineBitmap(int lineNr)
        {
            double percent = 100 * lineNr / _sizeY;
            string txt = String.Format("{0}. {1:F1} % done!", getMethodDescription(), percent);
            raiseActionIndicationEvent(txt);
            _logger.InfoFormat("updateTileLineBitmap(): We are on line {0}/{1}. Part of work done is {2:F1} %",
                lineNr, _sizeY, percent);
            // The previous bar is disposed before the next is read, so only one coloured bar is
            // held at a time.
            if (_currentBarBitmap != null)
            {
                _currentBarBitmap.Dispose();
            }
            GC.Collect();
            // Both bars are read at the same offset from their own raster's intersection corner,
            // so pixel (x, y) in one matches pixel (x, y) in the other; each bar is requested
            // TILE_SIZE_Y lines high, the last one included.
            _currentBarBitmap = _ecwColorMapFile.GetBitmap(_sizeX, TILE_SIZE_Y, _coloredMapPosX, _coloredMapPosY + lineNr);
            Bitmap hillShadeBitmap = _ecwHillshadeFile.GetBitmap(_sizeX, TILE_SIZE_Y, _hillshadeMapPosX, _hillshadeMapPosY + lineNr);
            // The coloured bar is shaded in place and becomes what copyLine serves; the hillshade
            // bar is needed only for this step.
            projectMapOnHillshades(ref _currentBarBitmap, hillShadeBitmap);
            hillShadeBitmap.Dispose();
        }
        
        private void projectMapOnHillshades(ref Bitmap colouredMap, Bitmap hillshadeMap)
        {
            projectMapOnHillshades_Fast(ref colouredMap, hillshadeMap);
        }

        /// <summary>
        /// Scales each colour byte by a factor taken from the hillshade pixel's first byte. The
        /// factor (h &gt;&gt; 1) + 128 lies between 128 and 255, and the product is shifted right
        /// by 8, so h = 0 halves a value of 200 to 100 while h = 255 turns 200 into 199. The
        /// coloured bitmap is walked as three bytes per pixel, and since the loops follow its size,
        /// the hillshade bitmap must be at least as wide and high.
        /// </summary>
        private unsafe void projectMapOnHillshades_Fast(ref Bitmap colouredMap, Bitmap hillshadeMap)
        {
            Rectangle rect1 = new Rectangle(0, 0, colouredMap.Width, colouredMap.Height);
            System.Drawing.Imaging.BitmapData bitmapData1 = colouredMap.LockBits(rect1,
                                         System.Drawing.Imaging.ImageLockMode.ReadWrite, 
                                         colouredMap.PixelFormat);            
            Rectangle rect2 = new Rectangle(0, 0, hillshadeMap.Width, hillshadeMap.Height);
            System.Drawing.Imaging.BitmapData bitmapData2 = hillshadeMap.LockBits(rect2,
                                         System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                         hillshadeMap.PixelFormat);            

            IntPtr Scan1 = bitmapData1.Scan0;
            IntPtr Scan2 = bitmapData2.Scan0;
            // Each row starts from its own scan line, advanced by Stride, because rows can carry
            // padding bytes beyond Width times the pixel size.
            for (int y = 0; y < colouredMap.Height; y++)
            {
                byte* p = (byte*)(void*)Scan1;
                byte* p2 = (byte*)(void*)Scan2;
                for (int x = 0; x < colouredMap.Width; x++)
                {
                    int factorHillshade = (*p2 >> 1) + 128;
                    // The coloured map is walked as three bytes per pixel; the hillshade by its own
                    // pixel size, one byte for a grey band, three for a hillshade in colour bands.
                    p2 += Image.GetPixelFormatSize(hillshadeMap.PixelFormat) / 8;
                    for (int i = 0; i < 3; i++)
                    {
                        *p = (byte)( *p * factorHillshade >> 8);
                        p++;
                    }
                }
                Scan1 += bitmapData1.Stride;
                Scan2 += bitmapData2.Stride;
            }
            // Unlocking commits the shaded bytes to the coloured bitmap; this has to happen before
            // copyLine locks the same bitmap again.
            hillshadeMap.UnlockBits(bitmapData2);            
            colouredMap.UnlockBits(bitmapData1);
        }

        /// <summary>
        /// Per-pixel GetPixel/SetPixel form of the same shading: the factor comes from the lowest
        /// byte of the hillshade's ARGB value, each channel is multiplied by it and divided by 256,
        /// and the result is stored with alpha 255. Its loop bounds come from _currentBarBitmap.
        /// </summary>
        private void projectMapOnHillshades_Slow(ref Bitmap colouredMap, Bitmap hillshadeMap)
        {
            for (int y = 0; y < _currentBarBitmap.Height; y++)
            {
                for (int x = 0; x < _currentBarBitmap.Width; x++)
                {
                    int hillshadeInt, factorHillshade, colouredMapInt, rcomp, gcomp, bcomp;
                    Color color = hillshadeMap.GetPixel(x, y);
                    hillshadeInt = color.ToArgb();
                    factorHillshade = hillshadeInt & 0xff;
                    factorHillshade = (factorHillshade >> 1) + 128;
                    colouredMapInt = colouredMap.GetPixel(x, y).ToArgb();
                    rcomp = (colouredMapInt >> 16) & 0xff;
                    gcomp = (colouredMapInt >> 8) & 0xff;
                    bcomp = colouredMapInt & 0xff;
                    rcomp = rcomp * factorHillshade / 256;
                    gcomp = gcomp * factorHillshade / 256;
                    bcomp = bcomp * factorHillshade / 256;
                    // Packs alpha 255, then red, green and blue into one ARGB int, one byte per
                    // shift.
                    int newColor = 255 << 8 | rcomp;
                    newColor = newColor << 8 | gcomp;
                    newColor = newColor << 8 | bcomp;
                    colouredMap.SetPixel(x, y, Color.FromArgb(newColor));
                }
            }
        }

        public void copyLine(int lineNr, IntPtr linePtr)
        {
            try
            {
                if ((lineNr % TILE_SIZE_Y) == 0)
                {
                    updateTileLineBitmap(lineNr);
                }
                {
                    int colorLineNr = lineNr % TILE_SIZE_Y;
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, colorLineNr,
                                                                 _sizeX, 1);
                    System.Drawing.Imaging.BitmapData bitmapData = _currentBarBitmap.LockBits(rect,
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        _currentBarBitmap.PixelFormat);
                    IntPtr source = bitmapData.Scan0;
                    // Copies _sizeX times 3 bytes, one 24-bit row without stride padding, matching
                    // the three bands set on the writer.
                    RtlMoveMemory(linePtr, source, _sizeX * 3);
                    _currentBarBitmap.UnlockBits(bitmapData);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("copyLine: Exception = {0}", e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Sets up the output writer from the shared extent and runs the compression, which drives
        /// copyLine; if the output file already exists, it is left untouched and nothing is
        /// written.
        /// </summary>
        private void processMap()
        {
            if (File.Exists(_outputMap))
            {
                _logger.InfoFormat("processMap(): The output file {0} exists already", _outputMap);
                return;
            }			
            // A compression factor of 1 selects JP2; any other factor selects ECW unless the
            // output name ends in .jp2, in which case the factor is reset to 1 and JP2 is kept.
            // For example, factor 10 with "out.tif" writes "out.ecw", and factor 10 with "out.jp2"
            // writes "out.jp2" with factor 1.
            string imageFormat = "jp2";
			ushort ecwCompressionFactor = (ushort)SelnoVel.Configuration.AppConfigWrapper.ecwCompressionFactor;
			if (ecwCompressionFactor != 1)
			{
				string extension = Path.GetExtension(_outputMap);
				extension = extension.Replace(".", "");
				extension = extension.ToLower();
				if (extension == "jp2")
				{
					ecwCompressionFactor = 1;
				}
				else
				{
					imageFormat = "ecw";
				}
			}
			// The caller's extension is replaced by the chosen format, whatever it was.
			_outputMap = Path.Combine (Path.GetDirectoryName (_outputMap), Path.GetFileNameWithoutExtension (_outputMap)) + "." + imageFormat;
            string dir = Path.GetDirectoryName(Path.GetFullPath(_outputMap));
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            _ecwOutputMap = EcwFileWriter.Create(_outputMap);

            if (_ecwOutputMap == null)
            {
                throw new Exception("processMap: Can't create an instance of EcwFileWriter");
            }

            // Write general parameters
            _ecwOutputMap.bands = 3;
            _ecwOutputMap.sizeX = _sizeX;
            _ecwOutputMap.sizeY = _sizeY;
            _ecwOutputMap.cellSizeUnits = EcwFileWriter.CellSizeUnits.ECW_CELL_UNITS_METERS;
            _ecwOutputMap.compressionRate = ecwCompressionFactor;

            // The output origin is the coloured map's origin moved by the intersection offset in
            // cells; for example, origin 500 plus 50 cells of 10 gives 1000.
            _ecwOutputMap.originX = _ecwColorMapFile.originX + _coloredMapPosX * _ecwColorMapFile.cellIncrementX;
            _ecwOutputMap.originY = _ecwColorMapFile.originY + _coloredMapPosY * _ecwColorMapFile.cellIncrementY;
            _ecwOutputMap.cellIncrementX = _ecwColorMapFile.cellIncrementX;
            _ecwOutputMap.cellIncrementY = _ecwColorMapFile.cellIncrementY;

            // A nonzero forced EPSG wins; otherwise the coloured map's code is used, falling back
            // to the hillshade's when the coloured map reports 0.
            if (_forceOutputEpsg == 0)
            {
                _ecwOutputMap.epsg = (_ecwColorMapFile.epsg != 0)
                ? _ecwColorMapFile.epsg
                : _ecwHillshadeFile.epsg;
            }
            else
            {
                _ecwOutputMap.epsg = _forceOutputEpsg;
            }
            // The delegate is registered only around CompressStart and is cleared again before the
            // writer is disposed.
            _copyLineDelegateInstance = new EcwFileWriter.CopyLineDelegate(copyLine);
            _ecwOutputMap.RegisterCopyLineDelegate(_copyLineDelegateInstance);
            _ecwOutputMap.CompressStart();
            _ecwOutputMap.RegisterCopyLineDelegate(null);
            _ecwOutputMap.Dispose();
        }

        /// <summary>
        /// Opens both inputs, checks that they can be combined, and derives the pixel window. Each
        /// check that fails before processMap returns an error code, while a pixel window outside
        /// either raster throws, which execute turns into ERROR_EXCEPTION.
        /// </summary>
        private int process()
        {
            _ecwColorMapFile = EcwFileReader.Create(_colorMap);
            _logger.InfoFormat("execute(): Map file has following content {0}", _ecwColorMapFile.toString());
            _ecwHillshadeFile = EcwFileReader.Create(_hillshadeMap);
            _logger.InfoFormat("execute(): Hillshade file has following content {0}", _ecwHillshadeFile.toString());

            // A code of 0 counts as unknown, so a mismatch is reported only when both rasters
            // declare a projection.
            if (_ecwColorMapFile.epsg != 0 
                && _ecwHillshadeFile.epsg != 0 
                && _ecwColorMapFile.epsg != _ecwHillshadeFile.epsg)
            {
                _logger.ErrorFormat("execute(): Input raster files don't have same projection: ColorMap={0}, HillshadeMap={1}", _ecwColorMapFile.epsg, _ecwHillshadeFile.epsg);
                return ERROR_DIFFERENT_PROJ;
            }

            if (!verifyCellSize(_ecwColorMapFile.cellIncrementX, _ecwHillshadeFile.cellIncrementX))
            {
                _logger.ErrorFormat("execute(): Cell size in X dosn't correspond good enough");
                return ERROR_DIFFERENT_CELLSIZE;
            }

            if (!verifyCellSize(_ecwColorMapFile.cellIncrementY, _ecwHillshadeFile.cellIncrementY))
            {
                _logger.ErrorFormat("execute(): Cell size in Y dosn't correspond good enough");
                return ERROR_DIFFERENT_CELLSIZE;
            }

            // Find out whether they overlap at all
            if (!_ecwColorMapFile.isOverlapping(_ecwHillshadeFile))
            {
                _logger.ErrorFormat("execute(): Input raster files don't overlap at all");
                return ERROR_NO_OVERLAPPING;
            }

            double startX;
            double endX;
            double startY;
            double endY;
            if (!_ecwColorMapFile.getIntersection(_ecwHillshadeFile, out startX, out endX, out startY, out endY))
            {
                _logger.ErrorFormat("execute(): Can't calculate the intersection between the rasters");
                return ERROR_NO_OVERLAPPING;
            }
            // The intersection bounds become coloured-map pixels: with leftX 500, startX 1000,
            // endX 3000 and a 10-unit cell, the X offset is 50 and the width is 200 minus 1, which
            // is 199.
            _coloredMapPosX = Convert.ToInt32(Math.Round((startX - _ecwColorMapFile.leftX) / _ecwColorMapFile.cellIncrementX));
            _sizeX = Convert.ToInt32(Math.Round((endX - startX) / _ecwColorMapFile.cellIncrementX));
            _sizeX--;
            // The Y offset runs from the coloured map's upperY to endY, and the height spans
            // startY to endY; both are divided by cellIncrementY, and the height is reduced by one
            // just like the width.
            _coloredMapPosY = Convert.ToInt32(Math.Round((endY - _ecwColorMapFile.upperY) / _ecwColorMapFile.cellIncrementY));
            _sizeY = Convert.ToInt32(Math.Round((startY - endY) / _ecwColorMapFile.cellIncrementY));
            _sizeY--;

            _logger.InfoFormat("execute(): Will process on intersction pos {0}/{1} and size {2}/{3} of the map file",
                _coloredMapPosX, _coloredMapPosY, _sizeX, _sizeY);

            if (!_ecwColorMapFile.isContained(_coloredMapPosX, _coloredMapPosY, _sizeX, _sizeY))
            {
                throw new Exception("Impossible pixel intersection result for the map file");
            }

            // Hillshade offsets are the coloured offsets shifted by the origin difference
            // expressed in hillshade cells; with origins 500 and 300 and 10-unit cells, the shift
            // is 20 pixels.
            _hillshadeMapPosX = _coloredMapPosX + Convert.ToInt32(Math.Round((_ecwColorMapFile.originX - _ecwHillshadeFile.originX) / _ecwHillshadeFile.cellIncrementX));
            _hillshadeMapPosY = _coloredMapPosY + Convert.ToInt32(Math.Round((_ecwColorMapFile.originY - _ecwHillshadeFile.originY) / _ecwHillshadeFile.cellIncrementY));
            _logger.InfoFormat("execute(): Will process on intersction pos {0}/{1} and size {2}/{3} of the hillshade file",
                _hillshadeMapPosX, _hillshadeMapPosY, _sizeX, _sizeY);
            if (!_ecwHillshadeFile.isContained(_hillshadeMapPosX, _hillshadeMapPosY, _sizeX, _sizeY))
            {
                throw new Exception("Impossible pixel intersection result for the hillshade file");
            }
            processMap();
            return 0;
        }

        /// <summary>
        /// Only the two input files are checked here; the output path and the EPSG value are not.
        /// </summary>
        private bool verifyArguments()
        {
            if (!verifyFileConsistency(_colorMap))
            {
                return false;
            }
            if (!verifyFileConsistency(_hillshadeMap))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verifies, whether the input file is resent and has supported extensions.
        /// </summary>
        /// <param name="file">Full path to file.</param>
        /// <returns>True, if file verified ok.</returns>
        private bool verifyFileConsistency(string file)
        {
            if (!File.Exists(file))
            {
                _logger.ErrorFormat("parseArguments():The file {0} doesn't exist!", file);
                return false;
            }
            // The extension comparison ignores case, so .ECW and .Jp2 are accepted as well.
            string ext = Path.GetExtension(file).ToLower();
			if (ext != ".ecw" && ext != ".jp2")
            {
                _logger.ErrorFormat("parseArguments(): The file {0} must be an ECW/JP2 file", file);
                return false;
            }
            return true;
        }
    }
}
