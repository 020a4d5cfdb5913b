/*
 * Adds hillshading derived from SRTM elevation data to an ECW or JP2 raster map, then packs the
 * result as mobile maps. execute stores its arguments in fields and checks them. process then runs
 * a chain of tools. getEcwFile reopens the input, warping it into the requested EPSG when that
 * differs. SrtmHillshadesTool builds a hillshade raster for the box, HillshaderTool blends it into
 * the output file, and EcwToMobileTool packs the output directory. The fields are the state shared
 * by these steps, and process must set _workingDir before getEcwFile uses it. Any nonzero sub-tool
 * result is returned unchanged, and exceptions are logged and turned into ERROR_EXCEPTION.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

using log4net;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Config;
using log4net.Layout;
using log4net.Appender;

using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.Interfaces;
using SelnoVel.DotNetEcwLib;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;
using static SelnoVel.GeoDataAbstractionLayer.GDALTypes;
using SelnoVel.MapGenerators;
using SelnoVel.Globals;

namespace SelnoVel.GeoTools
{
  public class EcwHillshaderTool : BaseTool
  {
    /// <summary>
    /// Copied into the base class field _toolCommandLine by the constructor.
    /// </summary>
    private const string TOOL_COMMAND_LINE = "/ecwHillshader";
    private static readonly ILog _logger =
                        LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

    /// <summary>
    /// Directory of _outputMapFile, set at the start of process; both the Dem subdirectory and the
    /// mobile packing live under it.
    /// </summary>
    private string _workingDir;
    /// <summary>
    /// The reader getEcwFile returned, on either the original input or the warped copy; later steps
    /// take EPSG, cell size, extent and file name from it, so they describe the warped raster
    /// whenever a warp happened.
    /// </summary>
    private EcwFileReader _inputEcwFileReader;

    [Display( Description = "The input raster map file.",
              GroupName = "File=ecw,jp2" )]
    private string _inputMapFile = "D:\\Map\\Topo25_IT\\IGM25\\Toscana IGM 25000.ecw";

    [Display( Description = "The resulting output raster map file with added hillshades.",
              GroupName = "File=ecw,jp2" )]
    private string _outputMapFile = "D:\\Secure\\GPS\\Projekte\\Italy\\Elba\\Elba_IGM25.ecw";

    [Display( Description = "A directory, where downloaded SRTM digital elevation data are cached.",
              GroupName = "Directory" )]
    private string _demDir = "D:\\Map\\Dem\\VFP";

    /// <summary>
    /// Zero keeps the input projection, because getEcwFile then returns the input reader without
    /// warping.
    /// </summary>
    [Display( Description = "The desired EPSG projection code for the output raster map." )]
    private int _epsg = 32632;

    /// <summary>
    /// All four box corners at zero mean "use the whole input raster": verifyArguments accepts
    /// this, and process replaces the zeros with the input extent.
    /// </summary>
    [Display( Description = "Upper left longitude in WGS84 and decimal degree." )]
    private double _ulx = 10.09;

    [Display( Description = "Upper left latitude in WGS84 and decimal degree." )]
    private double _uly = 42.88;

    [Display( Description = "Lower right longitude in WGS84 and decimal degree." )]
    private double _lrx = 10.45;

    [Display( Description = "Lower right latitude in WGS84 and decimal degree." )]
    private double _lry = 42.70;

    [Display( Description = "The DEM  height values get multiplied with this factor before the hillshading is created." )]
    private double _verticalExageration = 2.0;

    /// <summary>
    /// Passed through to SrtmHillshadesTool unchanged; by the description, 2 gives a 180 m DEM grid
    /// and -2 gives 45 m.
    /// </summary>
    [Display( Description = "Horizontal resampling factor: Positive value lead to down-sampling of the DEM to (90 m * value). Negative values lead to up-sampling of the DEM to (90 m / -value)" )]
    private int _horizontalResampling = 1;

    public EcwHillshaderTool( ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler )
      : base( onActionIndicationHandler, onProgressIndicationHandler )
    {
      _toolCommandLine = TOOL_COMMAND_LINE;
    }

    [Display( Description = "Adds hillshades to an ECW raster map." )]
    public int execute( string inputMapFile, string outputMapFile, string demDir, int epsg, double ulx, double uly, double lrx, double lry, double verticalExageration, int horizontalResampling )
    {
      executionStarted();

      _inputMapFile = inputMapFile;
      _outputMapFile = outputMapFile;
      _demDir = demDir;
      _epsg = epsg;
      _ulx = ulx;
      _uly = uly;
      _lrx = lrx;
      _lry = lry;
      _verticalExageration = verticalExageration;
      _horizontalResampling = horizontalResampling;

      // verifyArguments reads the fields, not the parameters, so the assignments above must come
      // first; on failure process is never called.
      if ( !verifyArguments() )
      {
        return ERROR_PARAMETER_VERIFICATION;
      }

      try
      {
        return process();
      }
      catch ( Exception exc )
      {
        _logger.ErrorFormat( "execute(): Exception {0} ocurred!", exc.ToString() );
        return ERROR_EXCEPTION;
      }
    }

    /// <summary>
    /// Projects the WGS84 box into _epsg: the lower-right corner gives the maximum horizontal and
    /// minimum vertical values, the upper-left corner the other two. An all-zero box yields an
    /// all-zero extent, and a failed transform throws.
    /// </summary>
    private void getExtent( out double minHorizontal, out double maxHorizontal, out double minVertical, out double maxVertical )
    {
      // non definite
      if ( _ulx == 0 && _uly == 0 && _lrx == 0 && _lry == 0 )
      {
        minHorizontal = 0;
        maxHorizontal = 0;
        minVertical = 0;
        maxVertical = 0;
        return;
      }

      double lon = _lrx;  
      double lat = _lry;
      // transform_degree needs a height by reference; its value is not used afterwards.
      double h = 0;  // dummy

      if ( !Proj4.transform_degree( Proj4.WORLD_GEODETIC_SYSTEM, _epsg, ref lon, ref lat, ref h ) )
      {
        throw new Exception( "getEcwFile(): Can't transform lower left" );
      }
      maxHorizontal = lon;
      minVertical = lat;
      lon = _ulx;  
      lat = _uly;
      h = 0;

      if ( !Proj4.transform_degree( Proj4.WORLD_GEODETIC_SYSTEM, _epsg, ref lon, ref lat, ref h ) )
      {
        throw new Exception( "getEcwFile(): Can't transform upper right" );
      }
      minHorizontal = lon;
      maxVertical = lat;
    }

    /// <summary>
    /// Returns null if the input can't be opened. It returns the input reader itself when _epsg is
    /// 0 or equals the file's EPSG, and otherwise a reader on a warped copy.
    /// </summary>
    private EcwFileReader getEcwFile()
    {
      EcwFileReader inputFile = EcwFileReader.Create( _inputMapFile );
      if ( inputFile == null )
      {
        return null;
      }

      double targetPixelSize;

      // no change
      if ( _epsg == 0 )
      {
        return inputFile;
      }

      // no change
      if ( inputFile.epsg == _epsg )
      {
        return inputFile;
      }

      // Mean of the absolute increments, so a negative Y step does not cancel out; e.g. 5 and -5
      // give 5.
      targetPixelSize = (Math.Abs( inputFile.cellIncrementX ) + Math.Abs( inputFile.cellIncrementY )) / 2.0;
      if ( _epsg == EPSG_CODE_GOOGLE_MAPS )
      {
        int mobacZoomLevel = inputFile.GetZoomLevel();        
        // Snaps the pixel size to the input's mobac zoom level; e.g. level 15 gives
        // 2.0037508342789244E7 / (2^14 * 256) ≈ 4.777.
        targetPixelSize = 2.0037508342789244E7 / ( Math.Pow( 2.0, mobacZoomLevel - 1 ) * 256.0 );
      }

      GDALInterface gdalProvider = GDALProvider.getInstance( GDAL_DEFAULT_PROVIDER );

      string warped = string.Format( "{0}\\Dem\\{1}_Warped.ecw", _workingDir, Path.GetFileNameWithoutExtension( _outputMapFile ) );
      // An existing warped file is reused as is, so a stale one must be deleted to force a new
      // warp. _workingDir must already be set by process(). The copy lies in the Dem subdirectory,
      // out of the directory that is packed into the mobile maps.
      if ( !File.Exists( warped ) )
      {
        WarpEcwTool warpTool = new WarpEcwTool( raiseActionIndicationEvent, null );
        // The WGS84 box, which may be all zero, is passed to the warp together with the source
        // EPSG of the input and cubic resampling; a nonzero result throws and execute then returns
        // ERROR_EXCEPTION.
        int result = warpTool.execute( _inputMapFile, inputFile.epsg, 0, warped, _epsg, targetPixelSize, ResamplingAlgorithm.CUBIC, _ulx, _uly, _lrx, _lry );
        if ( result != 0 )
        {
          throw new Exception( "getEcwFile(): Problems during warping" );
        }
      }
      // The original reader is released before the warped file is opened. If the warped file can't
      // be opened, the null result reaches process as an input that is not a regular ECW file.
      inputFile.Dispose();
      inputFile = EcwFileReader.Create( warped );

      return inputFile;
    }

    /// <summary>
    /// Returns 0 on success, ERROR_PARAMETER_VERIFICATION for an unusable input, or the first
    /// nonzero code from a sub-tool.
    /// </summary>
    private int process()
    {
      // Must run before getEcwFile, which writes the warped file into the Dem subdirectory of it.
      _workingDir = Path.GetDirectoryName( _outputMapFile );

      // 1.) Warp input ecw
      // 2.) Build hillshade
      // 3.) Build new output ecw 
      _totalStepNumber = 5;
      // The five progress steps are warp, hillshade creation, blending, OruxMaps packing and
      // Galileo packing; the last step is reported even when Galileo packing is skipped, so a
      // successful run ends at 5 of 5.
      _currentStepNumber = 0;

      raiseProgressIndicationEvent();

      _inputEcwFileReader = getEcwFile();
      raiseProgressIndicationEvent( ++_currentStepNumber, _totalStepNumber );

      if ( _inputEcwFileReader == null )
      {
        _logger.ErrorFormat( "process(): Input map {0} has not a regular ecw file format!", _inputMapFile );
        return ERROR_PARAMETER_VERIFICATION;
      }

      // A zero cellIncrement is rejected here because it becomes the target pixel size of the
      // hillshade below.
      if ( _inputEcwFileReader.cellIncrement == 0 )
      {
        _logger.ErrorFormat( "process(): Input map {0} has not different cellIncrement in X and Y!", _inputEcwFileReader.fileName );
        return ERROR_PARAMETER_VERIFICATION;
      }

      // A Google Mercator input must sit on a mobac zoom level, since the map name and the mobile
      // packing use GetZoomLevel.
      if ( _inputEcwFileReader.epsg == EPSG_CODE_GOOGLE_MAPS && !_inputEcwFileReader.HasMobacZoomLevel() )
      {
        _logger.ErrorFormat( "process(): Input map {0} has Google Mercator Projection (EPSG=900913), but the pixel size is not on an allowed mobac zoom level!", _inputEcwFileReader.fileName );
        return ERROR_PARAMETER_VERIFICATION;
      }

      // Makes sure the output directory exists before the sub-tools write into it.
      if ( !System.IO.Directory.Exists( _workingDir ) )
      {
        System.IO.Directory.CreateDirectory( _workingDir );
      }

      // The hillshade is built at the pixel size of the (possibly warped) input, so its grid
      // matches the map pixels.
      double targetPixelSize = _inputEcwFileReader.cellIncrement;

      string demDir = Path.Combine( _workingDir, "Dem" );
      string srtmFile = Path.GetFileNameWithoutExtension( _outputMapFile );

      // A zero box means use the full extent of the (possibly warped) input raster, in WGS84
      // degrees as the SRTM tool takes it.
      if ( /* no changes */ _ulx == 0 && _uly == 0 && _lrx == 0 && _lry == 0 )
      {
        // The reader's extent is in its own projection; both corners are transformed into WGS84 in
        // place, and the same dummy z is reused for both transforms.
        _ulx = _inputEcwFileReader.leftX;
        _uly = _inputEcwFileReader.upperY;
        _lrx = _inputEcwFileReader.rightX;
        _lry = _inputEcwFileReader.lowerY;
        double z = 0;
        if ( !Proj4.transform_degree( _inputEcwFileReader.epsg, Proj4.WORLD_GEODETIC_SYSTEM, ref _ulx, ref _uly, ref z ) ||
             !Proj4.transform_degree( _inputEcwFileReader.epsg, Proj4.WORLD_GEODETIC_SYSTEM, ref _lrx, ref _lry, ref z ) )
        {
          throw new Exception( "process(): Can't transform the extent" );
        }
      }


      // Elevation tiles are cached in _demDir, while the results go into the Dem subdirectory
      // under the output file's base name. The progress handler is null, so only action messages
      // are forwarded.
      SrtmHillshadesTool srtmHillShadeTool = new SrtmHillshadesTool( raiseActionIndicationEvent, null );
      int result = srtmHillShadeTool.execute( _demDir, demDir, srtmFile, _ulx, _uly, _lrx, _lry, _inputEcwFileReader.epsg, targetPixelSize, _verticalExageration, _horizontalResampling, SrtmHillshadesTool.DemResolution.ARCSEC3_M90 );
      if ( result != 0 )
      {
        return result;
      }
      raiseProgressIndicationEvent( ++_currentStepNumber, _totalStepNumber );
      
      // This name must match what SrtmHillshadesTool writes for srtmFile in demDir; HillshaderTool
      // reads it from there.
      string hillshadeSrtmFile = string.Format( "{0}\\{1}_translatedResamledWarpedMergedHillshades.ecw", demDir, srtmFile );

      HillshaderTool hillshaderTool = new HillshaderTool( raiseActionIndicationEvent, null );
      // Blends the input raster, the warped copy if one was made, with the hillshade raster into
      // _outputMapFile.
      result = hillshaderTool.execute( _inputEcwFileReader.fileName, hillshadeSrtmFile, _outputMapFile, 0 );
      if ( result != 0 )
      {
        return result;
      }
      raiseProgressIndicationEvent( ++_currentStepNumber, _totalStepNumber );
      // The output is registered only after blending succeeded.
      addOutputFile( _outputMapFile );

      EcwToMobileTool ecwToMobileTool = new EcwToMobileTool( raiseActionIndicationEvent, null );
      // The base name plus the zoom level; e.g. an output "Region.ecw" at zoom 15 gives
      // "Region_15".
      string mapName = string.Format( "{0}_{1}", Path.GetFileNameWithoutExtension( _outputMapFile ), _inputEcwFileReader.GetZoomLevel() );
      // Packs the whole working directory, which is why the warped and DEM files are kept in its
      // Dem subdirectory.
      result = ecwToMobileTool.execute( _workingDir, mapName, EcwToMobileTool.MobileAppType.ORUXMAPS_ANDROID, _inputEcwFileReader.epsg );
      if ( result != 0 )
      {
        return result;
      }
      raiseProgressIndicationEvent( ++_currentStepNumber, _totalStepNumber );

      // A second package, for Galileo on iPhone, is built only for Google Mercator maps.
      if ( _inputEcwFileReader.epsg == EPSG_CODE_GOOGLE_MAPS )
      {
        result = ecwToMobileTool.execute( _workingDir, mapName, EcwToMobileTool.MobileAppType.GALILEO_IPHONE, _inputEcwFileReader.epsg );
        if ( result != 0 )
        {
          return result;
        }
      }
      raiseProgressIndicationEvent( ++_currentStepNumber, _totalStepNumber );      

      return 0;
    }

    /// <summary>
    /// Checks that the input exists and has a jp2 or ecw extension in any letter case (".ECW"
    /// becomes "ecw"). Then, unless the box is all zero, it requires lrx &gt; ulx and uly &gt; lry.
    /// An unknown extension fails without a log entry.
    /// </summary>
    private bool verifyArguments()
    {
      if ( !File.Exists( _inputMapFile ) )
      {
        _logger.ErrorFormat( "verifyArguments(): Input map {0} doesn't exist!", _inputMapFile );
        return false;
      }

      // 1.) Which file format
      string extension = Path.GetExtension( _inputMapFile ).Replace( ".", "" ).ToLower();
      switch ( extension )
      {
        case "jp2":
        case "ecw":
          break;
        default:
          return false;
      }

      // A zero box stands for the full extent of the input raster.
      if ( _ulx == 0 && _uly == 0 && _lrx == 0 && _lry == 0 )
      {
        return true;
      }

      // Equal values fail too, so a box of zero width or height is rejected; e.g. ulx 10.09 with
      // lrx 10.45 passes.
      if ( _lrx <= _ulx )
      {
        _logger.ErrorFormat( "verifyArguments(): Sorry, but lrx must be bigger then ulx" );
        return false;
      }

      if ( _uly <= _lry )
      {
        _logger.ErrorFormat( "verifyArguments(): Sorry, but uly must be bigger then lry" );
        return false;
      }

      return true;
    }
  }
}
