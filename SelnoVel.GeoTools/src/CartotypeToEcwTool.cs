/*
 * Renders a vector map file into a georeferenced raster in ECW or JPEG 2000 format. execute stores
 * the arguments, and process then derives the pixel size from the zoom level. It starts the
 * rendering framework at the matching scale, snaps the requested corners to whole 256-pixel tiles
 * and opens the writer. The writer pulls rows through copyLine. Every 256 rows, copyLine renders a
 * new horizontal bar of tiles into _currentBarBitmap, and the rows in between are copied out of
 * that shared bar.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.IO;
using System.Drawing;

using log4net;

using SelnoVel.Configuration;
using SelnoVel.DotNetEcwLib;
using SelnoVel.DotNetProj4;
using SelnoVel.ImageHelpers;

using CartoType;

namespace SelnoVel.GeoTools
{
  public class CartotypeToEcwTool : BaseTool
  {
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private const string TOOL_COMMAND_LINE = "/cartotypeToEcw";

    /// <summary>
    /// Geographic corners (_ulx.._lry, in degrees) and the zoom level as passed to execute; process
    /// and calculateArea turn them into the projected extent below.
    /// </summary>
    private string _osmMap;
    private string _outputMap;
    private double _ulx;
    private double _uly;
    private double _lrx;
    private double _lry;
    private int _mobacZoom;
    /// <summary>
    /// Ground size of one pixel in projected units, derived from _mobacZoom in process; it drives
    /// the render scale, the tile snapping and the output cell size.
    /// </summary>
    private double _pixelSize;
    private int _dpi;

    /// <summary>
    /// Held in a field so the delegate passed to the writer stays reachable while the writer can
    /// still call it.
    /// </summary>
    private EcwFileWriter.CopyLineDelegate _copyLineDelegateInstance;
    /// <summary>
    /// One 256-row strip, _sizeX wide, that copyLine reads rows from; it is replaced whenever a row
    /// that is a multiple of 256 is requested.
    /// </summary>
    private Bitmap _currentBarBitmap;

    private int _sizeX;
    private int _sizeY;
    private readonly int TILE_SIZE_X = 256;
    private readonly int TILE_SIZE_Y = 256;

    private CartoType.Framework _osmCartotypeFramework;
    private EcwFileWriter _ecwOutputMap;

    /// <summary>
    /// Projected extent after snapping to tile multiples: (_minX, _maxY) is the top-left origin of
    /// the output.
    /// </summary>
    private double _minX;
    private double _maxX;
    private double _minY;
    private double _maxY;

    public CartotypeToEcwTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
      : base(onActionIndicationHandler, onProgressIndicationHandler)
    {
      _toolCommandLine = TOOL_COMMAND_LINE;
    }

    [Display(Description = "Renders a cartotype vector map (*.ctm1) to an ECW raster map.")]
    public int execute(string osmMap, string outputMap, double ulx, double uly, double lrx, double lry, int mobacZoom, int dpi)
    {
      executionStarted();

      _osmMap = osmMap;
      _outputMap = outputMap;
      _ulx = ulx;
      _uly = uly;
      _lrx = lrx;
      _lry = lry;
      _mobacZoom = mobacZoom;
      _dpi = dpi;

      if (!verifyArguments())
      {
        return ERROR_PARAMETER_VERIFICATION;
      }

      try
      {
        return process();
      }
      catch (Exception e)
      {
        _logger.ErrorFormat("execute(): Exception during execution = {0}", e.ToString());
        return ERROR_EXCEPTION;
      }
    }

    private bool verifyArguments()
    {
      return true;
    }

    [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
    private static extern void RtlMoveMemory(System.IntPtr destination, System.IntPtr source, int length);

    private void updateTileLineBitmap(int lineNr)
    {
      double percent = 100 * lineNr / _sizeY;
      string actionIndicationString = string.Format("{0}. {1:F1} % done!", getMethodDescription(), percent);
      raiseActionIndicationEvent(actionIndicationString);

      _logger.InfoFormat("updateTileLineBitmap(): We are on line {0}/{1}. Part of work done is {2:F1} %", lineNr, _sizeY, percent);

      if (_currentBarBitmap != null)
      {
        _currentBarBitmap.Dispose();
      }
      GC.Collect();

      ImageBlob barBlob = ImageBlob.createNew(_sizeX, TILE_SIZE_Y, System.Drawing.Imaging.PixelFormat.Format24bppRgb, _dpi);

      // _sizeX is a multiple of the tile width after calculateArea, so this covers the whole bar.
      for (int tileXIt = 0; tileXIt < _sizeX / TILE_SIZE_X; tileXIt++)
      {
        var tileYIt = lineNr / TILE_SIZE_Y;

        // The view is centred on the middle of each tile: tile 0 of bar 0 is centred half a tile
        // (128 pixels) right of _minX and below _maxY.
        double tileCenterX = _minX + (tileXIt + 0.5) * TILE_SIZE_X * _pixelSize;
        double tileCenterY = _maxY - (tileYIt + 0.5) * TILE_SIZE_Y * _pixelSize;

        Result ret = _osmCartotypeFramework.SetViewCenter(tileCenterX, tileCenterY, CartoType.CoordType.COORD_MERCATOR);
        if (ret != Result.NoError)
        {
          throw (new Exception(String.Format("Can't set the tile center to {0}/{1}", tileCenterX, tileCenterY)));
        }
        // The framework was created with a 256x256 view, so each call yields exactly one tile.
        Bitmap currentBm = _osmCartotypeFramework.MapBitmap();
        if (currentBm == null)
        {
          throw (new Exception(String.Format("Can't get the current tile {0}/{1}", tileXIt, tileYIt)));
        }

        MemoryStream stream;
        // The tile is converted to 24-bit RGB so that it matches the bar and the 3 bytes per pixel
        // that copyLine copies.
        ImageUtils.changePixelFormat(currentBm, null, System.Drawing.Imaging.PixelFormat.Format24bppRgb, out stream);

        Bitmap convertedBitmap = new Bitmap(stream);

        barBlob.insertBitmap(tileXIt * TILE_SIZE_X, 0, TILE_SIZE_X, TILE_SIZE_Y, convertedBitmap);
        convertedBitmap.Dispose();
        stream.Dispose();
      }
      _currentBarBitmap = barBlob.getBitmap();
    }

    /// <summary>
    /// Writer callback that fills linePtr with row lineNr as packed 24-bit pixels. Rows must arrive
    /// in rising order from 0: the bar is built only on a multiple of 256, so a first call for any
    /// other row finds _currentBarBitmap unset.
    /// </summary>
    public void copyLine(int lineNr, System.IntPtr linePtr)
    {
      try
      {
        if ((lineNr % TILE_SIZE_Y) == 0)
        {
          updateTileLineBitmap(lineNr);
        }

        // Row inside the current bar: row 300 is row 44 of the bar rendered at row 256.
        var lockLineNr = lineNr % TILE_SIZE_Y;
        System.Drawing.Rectangle lockRect = new Rectangle(0, lockLineNr, _sizeX, 1);
        System.Drawing.Imaging.BitmapData bitmapData = _currentBarBitmap.LockBits(lockRect, System.Drawing.Imaging.ImageLockMode.ReadOnly, _currentBarBitmap.PixelFormat);

        IntPtr pixelPtr = bitmapData.Scan0;

        // Copies _sizeX * 3 bytes, one full row at 3 bytes per pixel.
        RtlMoveMemory(linePtr, pixelPtr, _sizeX * 3);

        _currentBarBitmap.UnlockBits(bitmapData);
      }
      catch (Exception e)
      {
        _logger.ErrorFormat("copyLine: Exception = {0}", e.ToString());
        throw (e);
      }
    }

    private void processMap()
    {
      // An existing output leaves the file untouched, and process still reports success.
      if (File.Exists(_outputMap))
      {
        _logger.InfoFormat("processMap(): The output file {0} exists already", _outputMap);
        return;
      }

      // The extension follows the configured compression factor. Factor 1 writes .jp2. A factor
      // other than 1 writes .ecw, unless the name ends in .jp2; then the factor is reset to 1 and
      // .jp2 is kept. So out.ecw with factor 1 becomes out.jp2.
      string newExtension = "jp2";

      ushort compressionFactor = (ushort)AppConfigWrapper.ecwCompressionFactor;
      if (compressionFactor != 1)
      {
        string ext = System.IO.Path.GetExtension(_outputMap);
        ext = ext.Replace(".", "");
        ext = ext.ToLower();
        if (ext == "jp2")
        {
          compressionFactor = 1;
        }
        else
        {
          newExtension = "ecw";
        }
      }

      _outputMap = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_outputMap), System.IO.Path.GetFileNameWithoutExtension(_outputMap)) + "." + newExtension;

      string currentDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(_outputMap));
      if (!System.IO.Directory.Exists(currentDir))
      {
        System.IO.Directory.CreateDirectory(currentDir);
      }

      _ecwOutputMap = EcwFileWriter.Create(_outputMap);
      if (_ecwOutputMap == null)
      {
        throw (new Exception("processMap: Can't create an instance of EcwFileWriter"));
      }

      _ecwOutputMap.bands = 3;
      _ecwOutputMap.sizeX = _sizeX;
      _ecwOutputMap.sizeY = _sizeY;
      _ecwOutputMap.cellSizeUnits = EcwFileWriter.CellSizeUnits.ECW_CELL_UNITS_METERS;

      _ecwOutputMap.compressionRate = compressionFactor;

      // The origin is the top-left corner and the Y increment is negative, so rows run from north
      // to south in the same order copyLine renders them.
      _ecwOutputMap.originX = _minX;
      _ecwOutputMap.originY = _maxY;
      _ecwOutputMap.cellIncrementX = _pixelSize;
      _ecwOutputMap.cellIncrementY = -_pixelSize;
      _ecwOutputMap.epsg = EPSG_CODE_GOOGLE_MAPS;

      _copyLineDelegateInstance = new EcwFileWriter.CopyLineDelegate(copyLine);
      _ecwOutputMap.RegisterCopyLineDelegate(_copyLineDelegateInstance);

      // Compression runs while copyLine is registered; the registration is cleared afterwards
      // before the writer is disposed.
      _ecwOutputMap.CompressStart();

      _ecwOutputMap.RegisterCopyLineDelegate(null);
      _ecwOutputMap.Dispose();
    }

    /// <summary>
    /// Opens the vector map with the style and font files from the application folder, loads three
    /// more fonts and sets the resolution and scale. Any failure throws. Needs _pixelSize and _dpi
    /// to be set first.
    /// </summary>
    private void startFramework()
    {
      if (!File.Exists(_osmMap))
      {
        throw (new Exception("The osm input map file doesn't exist!"));
      }

      string applicationDir = System.Windows.Forms.Application.StartupPath + "\\";
      _osmCartotypeFramework = new Framework(
          _osmMap,
          applicationDir + "osm-style.xml",
          applicationDir + "DejaVuSans.ttf",
          TILE_SIZE_X, TILE_SIZE_Y);
      if (_osmCartotypeFramework == null)
      {
        throw (new Exception("Can't create the cartotype framework for the ctm1 file"));
      }
      Result ret = _osmCartotypeFramework.LoadFont(applicationDir + "DejaVuSans-Bold.ttf");
      if (ret != Result.NoError)
      {
        throw (new Exception("Problems to load font"));
      }
      ret = _osmCartotypeFramework.LoadFont(applicationDir + "DejaVuSerif.ttf");
      if (ret != Result.NoError)
      {
        throw (new Exception("Problems to load font"));
      }
      ret = _osmCartotypeFramework.LoadFont(applicationDir + "DejaVuSerif-Italic.ttf");
      if (ret != Result.NoError)
      {
        throw (new Exception("Problems to load font"));
      }

      ret = _osmCartotypeFramework.SetResolutionDpi(_dpi);
      if (ret != Result.NoError)
      {
        throw (new Exception("Problems to set dpi"));
      }
      // Scale denominator = ground size of a pixel divided by its printed size (25.4 / dpi mm): a
      // pixel size of 1 at 127 dpi gives 1 * 127 * 1000 / 25.4 = 5000.
      double scale = _pixelSize * _dpi * 1000.0 / 25.4;
      _logger.InfoFormat("startFramework(): The current scale is {0}", scale);

      ret = _osmCartotypeFramework.SetScaleDenominator(scale);
      if (ret != Result.NoError)
      {
        throw (new Exception("Problems to set scale"));
      }
    }

    /// <summary>
    /// Projects both corners and shrinks the box inward to whole tiles. It returns false unless the
    /// result exceeds one tile (256 pixels) in each direction.
    /// </summary>
    private bool calculateArea()
    {
      double x;
      double y;
      double z = 0;

      // Proj4.transform is fed radians for the geodetic source, hence the conversion from degrees.
      x = _ulx * Math.PI / 180;
      y = _uly * Math.PI / 180;
      var ret = Proj4.transform(Proj4.WORLD_GEODETIC_SYSTEM, EPSG_CODE_GOOGLE_MAPS, ref x, ref y, ref z);
      if (ret == false)
      {
        throw (new Exception("Can't transform upper left coorner to Google Mercator Coordinates"));
      }
      _minX = x;
      _maxY = y;

      x = _lrx * Math.PI / 180;
      y = _lry * Math.PI / 180;
      ret = Proj4.transform(Proj4.WORLD_GEODETIC_SYSTEM, EPSG_CODE_GOOGLE_MAPS, ref x, ref y, ref z);
      if (ret == false)
      {
        throw (new Exception("Can't transform lower right coorner to Google Mercator Coordinates"));
      }
      _maxX = x;
      _minY = y;

      // Min edges round up and max edges round down, so the area never grows. With a pixel size of
      // 1 (tile width 256), minX 1000 becomes 1024 and maxX 2000 becomes 1792, giving _sizeX =
      // 768.
      _minX = (Math.Ceiling(_minX / (_pixelSize * TILE_SIZE_X))) * (_pixelSize * TILE_SIZE_X);
      _minY = (Math.Ceiling(_minY / (_pixelSize * TILE_SIZE_Y))) * (_pixelSize * TILE_SIZE_Y);
      _maxX = (Math.Floor(_maxX / (_pixelSize * TILE_SIZE_X))) * (_pixelSize * TILE_SIZE_X);
      _maxY = (Math.Floor(_maxY / (_pixelSize * TILE_SIZE_Y))) * (_pixelSize * TILE_SIZE_Y);

      var ndX = (_maxX - _minX) / _pixelSize;
      _sizeX = Convert.ToInt32(Math.Round(ndX));
      var ndY = (_maxY - _minY) / _pixelSize;
      _sizeY = Convert.ToInt32(Math.Round(ndY));

      if ((_sizeX <= TILE_SIZE_X) || (_sizeY <= TILE_SIZE_Y))
      {
        return false;
      }
      return true;
    }

    private int process()
    {
      // Pixel size halves with each zoom step: zoom 1 gives 20037508.342789244 / 256 ≈ 78271.52,
      // and zoom 17 gives 20037508.342789244 / 16777216 ≈ 1.194.
      _pixelSize = 20037508.342789244 / ((Math.Pow(2.0, (_mobacZoom - 1)) * 256));
      if (_dpi == 0)
      {
        _dpi = 127;
      }

      // Order matters: the framework scale uses _pixelSize and _dpi, and processMap needs the
      // sizes and extent from calculateArea.
      startFramework();

      bool result = calculateArea();
      if (result == false)
      {
        _logger.ErrorFormat("execute(): Size is too small! Use lower pixel size respectively higher mobac zoom level");
        return ERROR_EXTENT_TOO_SMALL_FOR_ZOOM;
      }

      processMap();

      return 0;
    }
  }
}
