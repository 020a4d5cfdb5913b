/*
 * Describes a local map source built from the ECW and JP2 files in one directory, one zoom level
 * per file, for tiling into mobile maps. The constructor opens the files, optionally overriding
 * their EPSG, and takes zone, datum and coordinate system from the first readable file.
 * readEcwMetaData then filters each file: it rejects other projections, units other than metres,
 * non-square or off-level pixels and repeated zoom levels. It also narrows a WGS84 box to the area
 * every accepted file covers. Accepted files become ZoomLevel entries sorted from the highest to
 * the lowest mobac level. The sequence methods convert between 256-pixel tile numbers and
 * projected coordinates through each level's pixel size and offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Windows.Forms;

using log4net;
using log4net.Repository.Hierarchy;
using log4net.Repository;
using log4net.Config;
using log4net.Layout;
using log4net.Appender;
using OSGeo.OGR;

using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.Interfaces;
using SelnoVel.DotNetEcwLib;
using SelnoVel.GeoDataAbstractionLayer;
using static SelnoVel.GeoDataAbstractionLayer.GDALTypes;
using SelnoVel.MapGenerators;
using SelnoVel.DotNetProj4;
using SelnoVel.Utils;
using SelnoVel.Globals;
using SelnoVel.Waypoints;

using MapDatum = SelnoVel.CoordinateReferenceSystem.Coordinate.MapDatum;
using CoordinateSystem = SelnoVel.CoordinateReferenceSystem.Coordinate.CoordinateSystem;

namespace SelnoVel.GeoTools
{
  public class MapSourceDescriptor : IMapSourceDescriptor
  {
    /// <summary>
    /// Used as a relative tolerance for pixel sizes and for x/y equality, and as an absolute
    /// tolerance of 0.001 tile when rounding tile sequence numbers.
    /// </summary>
    private const double ROUNDING_TOLERANCE = 0.001;
    private static readonly ILog _logger =
                  LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );

    private string                _internalName;
    private MapDatum              _mapDatum;
    /// <summary>
    /// The initial value is overwritten in the constructor from the first file's EPSG.
    /// </summary>
    private CoordinateSystem      _coordinateSystem = CoordinateSystem.GOOGLE_MERCATOR;
    private int                   _zone;
    private string                _storagePath;
    /// <summary>
    /// Null until the first file is accepted; addZoomLevel replaces the array on each addition, and
    /// after construction it is sorted by descending mobac level.
    /// </summary>
    private IZoomLevel[]          _availableZoomLevels;

    /// <summary>
    /// WGS84 degrees; after construction these four values bound the area shared by all accepted
    /// files.
    /// </summary>
    private double _lonUpperLeftExtreme;
    private double _latUpperLeftExtreme;
    private double _lonLowerRightExtreme;
    private double _latLowerRightExtreme;

    public MapSourceDescriptor( string workingDir, string mapName, MapGeneratorDescriptor mapGeneratorDescriptor, int forceEpsg )
    {
      _internalName = mapName;
      _storagePath = workingDir;

      // Both extensions are matched; an empty or null result throws, as does a directory where no
      // file opens.
      string[] ecwFiles = FileSystem.GetFilesInDirectory( workingDir, "*.ecw|*.jp2" );
      if ( ecwFiles == null || ecwFiles.Length == 0 )
      {
        throw new Exception( string.Format( "MapSourceDescriptor(): No ecw files found in dir {0}", workingDir ) );
      }

      List<EcwFileReader> ecwFileReaders = new List<EcwFileReader>();
      EcwFileReader tmpEcwFileReader;

      foreach ( string ecwFile in ecwFiles )
      {
        tmpEcwFileReader = EcwFileReader.Create( ecwFile );

        if ( tmpEcwFileReader == null )
        {
          _logger.WarnFormat( "MapSourceDescriptor(): Can't open the ecw file {0}", ecwFile);
          continue;
        }

        // A nonzero forceEpsg is written onto every reader before the projection is derived, so
        // all files are read as that EPSG.
        if ( forceEpsg != 0 )
        {
          tmpEcwFileReader.epsg = forceEpsg;
        }

        ecwFileReaders.Add( tmpEcwFileReader );
      }

      if ( ecwFileReaders.Count == 0 )
      {
        throw new Exception( string.Format( "MapSourceDescriptor(): No valid ecw files found in dir {0}", workingDir ) );
      }

      // The first opened file defines zone, datum and coordinate system, and every file, including
      // this one, must match them in readEcwMetaData.
      _zone = Coordinate.getZoneFromEPSG( ecwFileReaders[0].epsg );
      _mapDatum = Coordinate.getMapDatumFromEPSG( ecwFileReaders[0].epsg );
      _coordinateSystem = Coordinate.getCoordinateSystemFromEPSG( ecwFileReaders[0].epsg );

      if ( !isSupportedEpsg() )
      {
        throw new Exception( string.Format( "MapSourceDescriptor(): Unsupported EPSG" ) );
      }
      
      // Each starts at the opposite end of the range, so the first accepted file sets all four
      // values and later files can only shrink the box.
      _lonUpperLeftExtreme = double.MinValue;
      _latUpperLeftExtreme = double.MaxValue;
      _lonLowerRightExtreme = double.MaxValue;
      _latLowerRightExtreme = double.MinValue;

      string sError;
      double actualPixelSize;
      bool success, isTileMap;
      int mobacZoomLevel;
      IZoomLevel tmpZoomLevel;      

      foreach ( EcwFileReader ecwFileReader in ecwFileReaders )
      {
        sError = "";
        success = readEcwMetaData( ecwFileReader, out actualPixelSize, out sError );
        if ( !success )
        {
          _logger.WarnFormat( "MapSourceDescriptor() The ecw file {0} was excluded because of \"{1}\"", ecwFileReader.fileName, sError );
          continue;
        }

        mobacZoomLevel = ecwFileReader.GetZoomLevel();
        
        tmpZoomLevel = new ZoomLevel( mobacZoomLevel, ecwFileReader.fileName, actualPixelSize );
        addZoomLevel( tmpZoomLevel );
      }

      // Throws when every file was rejected by readEcwMetaData.
      if ( _availableZoomLevels == null || _availableZoomLevels.Length < 1 )
      {
        throw new Exception( string.Format( "MapSourceDescriptor(): No valid ecw files found in dir {0}", workingDir ) );
      }

      orderZoomLevels(); 
    }

    /// <summary>
    /// Makes one bubble pass that swaps neighbours whenever the later entry has a higher mobac
    /// level, and recurses until a pass swaps nothing. For example, [12,15,14] becomes [15,14,12]
    /// after one pass, and a second pass confirms it. The constructor ensures the array is not
    /// empty.
    /// </summary>
    private void orderZoomLevels()
    {
      bool ready = true;

      if ( _availableZoomLevels.Length == 1 )
      {
        return;
      }

      for ( int i = 0; i < _availableZoomLevels.Length - 1; i++ )
      {
        if ( _availableZoomLevels[i + 1].mobacLevel > _availableZoomLevels[i].mobacLevel )
        {
          IZoomLevel tmpZ = _availableZoomLevels[i];
          _availableZoomLevels[i] = _availableZoomLevels[i + 1];
          _availableZoomLevels[i + 1] = tmpZ;

          ready = false;
        }
      }
      if ( ready )
      {
        return;
      }
      orderZoomLevels();
    }

    /// <summary>
    /// The array is rebuilt each time from a list of the old entries plus the new one; the property
    /// availableZoomLevels reads the same field, so the null test covers the first call.
    /// </summary>
    private void addZoomLevel( IZoomLevel zoomLevel )
    {
      List<IZoomLevel> zoomLevels = new List<IZoomLevel>();

      if ( availableZoomLevels != null )
      {
        // copy the current zoom levels
        foreach ( IZoomLevel oldZoomLevel in _availableZoomLevels )
        {
          zoomLevels.Add( oldZoomLevel );
        }
      }

      // add the zoom level
      zoomLevels.Add( zoomLevel );
      _availableZoomLevels = new IZoomLevel[zoomLevels.Count]; 
      zoomLevels.CopyTo( _availableZoomLevels );
    }

    /// <summary>
    /// Linear scan by mobac level. Because readEcwMetaData checks it before adding, the first file
    /// with a level wins, in the order the directory listing returned.
    /// </summary>
    private bool zoomLevelAlreadyExists( int mobacZoomLevel )
    {
      if ( availableZoomLevels == null )
      {
        return false;
      }

      foreach ( IZoomLevel zoomLevel in availableZoomLevels )
      {
        if ( zoomLevel.mobacLevel == mobacZoomLevel )
        {
          return true;
        }
      }

      return false;
    }     
    
    /// <summary>
    /// The geographic WGS84 and BONNE systems are refused; any other coordinate system is accepted.
    /// </summary>
    private bool isSupportedEpsg()
    {

      switch ( _coordinateSystem )
      {
        case CoordinateSystem.WGS84:
        case CoordinateSystem.BONNE:
          return false;
        case CoordinateSystem.GOOGLE_MERCATOR:
          return true;
        default:
          return true;
      }
    }

    /// <summary>
    /// Compares the actual size with the size of the zoom level, by relative error. For example,
    /// level 15 expects ≈4.7773, so 4.78 (error ≈0.0006) passes and 4.8 (≈0.0047) fails.
    /// </summary>
    private bool checkPixelSizeCompliance( int mobacZoomLevel, double actualPixelSize )
    {
      // can't be checked
      if ( _coordinateSystem != CoordinateSystem.GOOGLE_MERCATOR )
      {
        return true;
      }

      // For mobile phone maps the pixel size must be on a mobac zoom level
      double correctPixelSize = 2.0037508342789244E7 / ( Math.Pow( 2.0, mobacZoomLevel - 1 ) * 256.0 );
      double relativeError = Math.Abs( correctPixelSize - actualPixelSize ) / correctPixelSize;

      if ( relativeError < ROUNDING_TOLERANCE )
      {
        return true;
      }
      return false;
    }

    private bool readEcwMetaData( EcwFileReader ecwFile, out double actualPixelSize, out string errorString )
    {
      // Sets both out values first so every early return leaves them defined; only a true result
      // means the extremes were updated.
      errorString = null;
      actualPixelSize = 0;

      if ( _zone != Coordinate.getZoneFromEPSG( ecwFile.epsg ) )
      {
        errorString = string.Format( "Files with different zone" );
        return false;
      }

      if (_mapDatum != Coordinate.getMapDatumFromEPSG( ecwFile.epsg ) )
      {
        errorString = string.Format( "Files with different map datum" );
        return false;
      }

      if (_coordinateSystem != Coordinate.getCoordinateSystemFromEPSG( ecwFile.epsg ) )
      {
        errorString = string.Format( "Files with different coordinate system" );
        return false;
      }

      // Only pixel sizes in metres are accepted, as the zoom-level sizes above are metric.
      if ( ecwFile.cellSizeUnits != EcwFileBase.CellSizeUnits.ECW_CELL_UNITS_METERS )
      {
        errorString = "Unsupported cell unit";
        return false;
      }

      // The relative difference keeps tiny floating mismatches acceptable; e.g. 10.0 and 10.005
      // give 0.0005 and pass, while 10.0 and 10.02 give 0.002 and fail.
      if ( Math.Abs( ecwFile.cellIncrementX ) != Math.Abs( ecwFile.cellIncrementY ) )
      {
        // On my box and driven by my CPU, the value is 5.55112E-23
        // May it be different on another systems?
        double err = Math.Abs( Math.Abs( ecwFile.cellIncrementX ) - Math.Abs( ecwFile.cellIncrementY ) ) / Math.Abs( ecwFile.cellIncrementX );
        if ( err > ROUNDING_TOLERANCE )
        {
          errorString = "Pixel size in x and y are unequal";
          return false;
        }
      }

      int mobacZoomLevel = ecwFile.GetZoomLevel();    
      
      actualPixelSize = ( Math.Abs( ecwFile.cellIncrementX ) + Math.Abs( ecwFile.cellIncrementY ) ) / 2.0;      

      if ( !checkPixelSizeCompliance( mobacZoomLevel, actualPixelSize ) )
      {        
        errorString = string.Format( "Pixel size {0} is not allowed for the projection", actualPixelSize );
        return false;
      }
      
      // Runs after the pixel-size check, so only files that would otherwise be included can block
      // a later file with the same level.
      if ( zoomLevelAlreadyExists( mobacZoomLevel ) )
      {
        errorString = string.Format( "Sorry, but the mobac zoom level {0} can't appear twice in the ecw files", mobacZoomLevel );
        return false;
      }

      _logger.InfoFormat( "readEcwMetaData(): The ecwFile {0} will be included in the conversion!", ecwFile.fileName );

      // Ecw offset is always LL Corner in the projection X/Y coordinateSystem
      Coordinate cLL = Coordinate.createFromCartesianCoordinates( ecwFile.originX, ecwFile.originY, _mapDatum, _coordinateSystem, _zone );
      Coordinate cLR = Coordinate.createFromCartesianCoordinates( ecwFile.originX + (ecwFile.sizeX * ecwFile.cellIncrementX), ecwFile.originY, _mapDatum, _coordinateSystem, _zone );
      Coordinate cUL = Coordinate.createFromCartesianCoordinates( ecwFile.originX, ecwFile.originY + ecwFile.sizeY * ecwFile.cellIncrementY, _mapDatum, _coordinateSystem, _zone );
      Coordinate cUR = Coordinate.createFromCartesianCoordinates( ecwFile.originX + (ecwFile.sizeX * ecwFile.cellIncrementX), ecwFile.originY + (ecwFile.sizeY * ecwFile.cellIncrementY), _mapDatum, _coordinateSystem, _zone );

      Coordinate geoCLL = cLL.convertTo( _mapDatum, CoordinateSystem.WGS84, _zone );
      Coordinate geoCLR = cLR.convertTo( _mapDatum, CoordinateSystem.WGS84, _zone );
      Coordinate geoCUL = cUL.convertTo( _mapDatum, CoordinateSystem.WGS84, _zone );
      Coordinate geoCUR = cUR.convertTo( _mapDatum, CoordinateSystem.WGS84, _zone );

      // Each extreme keeps the tightest value across files, so the result is the area common to
      // all of them; e.g. west edges at 10.0 and 10.2 leave lonUpperLeftExtreme at 10.2.
      double lonUpperLeftExtreme = Math.Min( geoCUL.horizontal, geoCLL.horizontal );
      if ( lonUpperLeftExtreme > _lonUpperLeftExtreme )
      {
        _lonUpperLeftExtreme = lonUpperLeftExtreme;
      }

      double latUpperLeftExtreme = Math.Max( geoCLL.vertical, geoCLR.vertical );
      if ( latUpperLeftExtreme < _latUpperLeftExtreme )
      {
        _latUpperLeftExtreme = latUpperLeftExtreme;
      } 

      double lonLowerRightExtreme = Math.Max( geoCUR.horizontal, geoCLR.horizontal );
      if ( lonLowerRightExtreme < _lonLowerRightExtreme )
      {
        _lonLowerRightExtreme = lonLowerRightExtreme;
      }

      double latLowerRightExtreme = Math.Min( geoCUR.vertical, geoCUL.vertical );
      if ( latLowerRightExtreme > _latLowerRightExtreme )
      {
        _latLowerRightExtreme = latLowerRightExtreme;
      }
     
      return true;
    }

    // The map sequence numbers (Mobac) are used!
    public double getXCoordByMapSeq( int xPixelOut, int xMapSeq, IZoomLevel zoomLevel )
    {
      double offsetToTileSequenceXCoordinate = 0.0;
      return ( xMapSeq + offsetToTileSequenceXCoordinate ) * xPixelOut * zoomLevel.pixelSize + zoomLevel.xOffset;
    }

    // The map sequence numbers (Mobac) are used!
    public double getYCoordByMapSeq( int yPixelOut, int yMapSeq, IZoomLevel zoomLevel )
    {
      double offsetToTileSequenceYCoordinate = 0.0;
      return ( yMapSeq + offsetToTileSequenceYCoordinate ) * yPixelOut * zoomLevel.pixelSize + zoomLevel.yOffset;
    }

    /// <summary>
    /// Projects both WGS84 corners, divides their distance from the level offsets by the tile size
    /// in metres, and rounds the low bounds with LowerLogic and the high bounds with HigherLogic.
    /// The right and up results are then raised by one, so they act as exclusive limits. The lower
    /// y bound comes from the lower-right point and the upper one from the upper-left point.
    /// </summary>
    public void calculateSeqNumbersFromMapArea( double lonUpperLeft, double latUpperLeft, double lonLowerRight, double latLowerRight
                                                , out int xTileSeqLeft, out int xTileSeqRight, out int yTileSeqDown, out int yTileSeqUp
                                                , IZoomLevel zoomLevel )
    {
      Coordinate cUL = Coordinate.createFromGeograficalCoordinates( lonUpperLeft, latUpperLeft, MapDatum.WGS84, 0 );
      Coordinate cLR = Coordinate.createFromGeograficalCoordinates( lonLowerRight, latLowerRight, MapDatum.WGS84, 0 );

      Coordinate cUlProj = cUL.convertTo( mapDatum, coordinateSystem, zone );
      double xUL = cUlProj.horizontal;
      double yUL = cUlProj.vertical;

      Coordinate cLrProj = cLR.convertTo( mapDatum, coordinateSystem, zone );
      double xLR = cLrProj.horizontal;
      double yLR = cLrProj.vertical;

      // As positive y axis points south in the ecw files, a flip from mapSeq to yProj is required.
      double xTileSequenceLeft  = ( xUL - zoomLevel.xOffset ) / ( xPixelIn * zoomLevel.pixelSize );
      double xTileSequenceRight = ( xLR - zoomLevel.xOffset ) / ( xPixelIn * zoomLevel.pixelSize );
      double yTileSequenceUp    = ( yLR - zoomLevel.yOffset ) / ( yPixelIn * zoomLevel.pixelSize );
      double yTileSequenceDown  = ( yUL - zoomLevel.yOffset ) / ( yPixelIn * zoomLevel.pixelSize );

      xTileSeqLeft = getTileSeqInIntegerFromDouble_LowerLogic( xTileSequenceLeft );
      xTileSeqRight = getTileSeqInIntegerFromDouble_HigherLogic( xTileSequenceRight );

      yTileSeqDown = getTileSeqInIntegerFromDouble_LowerLogic( yTileSequenceUp );
      yTileSeqUp = getTileSeqInIntegerFromDouble_HigherLogic( yTileSequenceDown );

      yTileSeqUp = yTileSeqUp + 1;
      xTileSeqRight = xTileSeqRight + 1;     
    }

    // Max(int) <= Value 
    public int getLower( double val )
    {
      if ( val >= 0 )
      {
        return (int)val;
      }
      // e.g. v=-0.4

      int i = (int)val; // i=0
      // evtl. close case
      if ( i == val )
      {
        return i;
      }

      // normal: v=-0.4   i=0   return -1;
              // v=-3.5   i=-3  return -4;
      return i - 1;
    }

    // The map sequence numbers for the tiles are good basis for the coordinate system of the OruxTools
    // Each tiles shares its west/north border with the adjacent west/north tile 
    // The calculations may lead to problems for integer coordinates, which form a tile's north/west border.
    // Thus a tolerance must be added/subtracted
    private int getTileSeqInIntegerFromDouble_HigherLogic( double tileSeqDouble )
    {
      int tileSeqInt;
      if ( getLower( tileSeqDouble - ROUNDING_TOLERANCE ) < getLower( tileSeqDouble ) )
      {
        tileSeqInt = getLower( tileSeqDouble ) - 1;
      }
      else
      {
        tileSeqInt = getLower( tileSeqDouble );
      }
      return tileSeqInt;
    }

    // The map sequence numbers for the tiles are good basis for the coordinate system of the OruxTools
    // Each tiles shares its west/north border with the adjacent west/north tile 
    // The calculations may lead to problems for integer coordinates, which form a tile's north/west border.
    // Thus a tolerance must be added/subtracted
    private int getTileSeqInIntegerFromDouble_LowerLogic( double tileSeqDouble )
    {
      int tileSeqInt;
      if ( getLower( tileSeqDouble + ROUNDING_TOLERANCE ) > getLower( tileSeqDouble ) )
      {
        tileSeqInt = getLower( tileSeqDouble ) + 1;
      }
      else
      {
        tileSeqInt = getLower( tileSeqDouble );
      }
      return tileSeqInt;
    }

    public bool useProxySwitcher
    {
      get { return false; }
    }

    public bool usesGalileoSalt
    {
      get { return false; }
    }

    /// <summary>
    /// The default box is all zero; only the extreme values derived from the files describe a real
    /// area.
    /// </summary>
    public double lonUpperLeftDefault
    {
      get { return 0.0; }
    }

    public double latUpperLeftDefault
    {
      get { return 0.0; }
    }

    public double lonLowerRightDefault
    {
      get { return 0.0; }
    }

    public double latLowerRightDefault
    {
      get { return 0.0; }
    }

    public double lonUpperLeftExtreme
    {
      get { return _lonUpperLeftExtreme; }
    }

    public double latUpperLeftExtreme
    {
      get { return _latUpperLeftExtreme; }
    }

    public double lonLowerRightExtreme
    {
      get { return _lonLowerRightExtreme; }
    }

    public double latLowerRightExtreme
    {
      get { return _latLowerRightExtreme; }
    }

    public string displayName
    {
      get { return _internalName; }
    }

    public int zone
    {
      get { return _zone ; }
    }

    /// <summary>
    /// Tile width and height in pixels, used by calculateSeqNumbersFromMapArea to turn pixel size
    /// into tile size.
    /// </summary>
    public int xPixelIn
    {
      get { return 256; }
    }

    public int yPixelIn
    {
      get { return 256; }
    }

    public string storagePath
    {
      get { return _storagePath; }
      set { _storagePath = value; }
    }

    public MapDatum mapDatum
    {
      get { return _mapDatum; }
    }

    public CoordinateSystem coordinateSystem
    {
      get { return _coordinateSystem; }
    }


    public string uriTemplate
    {
      get { return null; }
    }

    public int sessionTimeout
    {
      get { return 0; }
    }

    public string internalName
    {
      get { return _internalName; }
    }

    public IZoomLevel[] availableZoomLevels
    {
      get { return _availableZoomLevels; }
    }

    /// <summary>
    /// The generator list depends on the datum and coordinate system taken from the first file.
    /// </summary>
    public IMapGeneratorDescriptor[] supportedMapGenerators
    {
      get { return MapGeneratorDescriptor.getSupportedGenerators( _mapDatum, _coordinateSystem ); }
    }
  }
}
