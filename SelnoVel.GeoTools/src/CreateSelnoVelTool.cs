/*
 * Builds a topographic raster map for a WGS84 bounding box by chaining other tools and passing
 * file paths from one to the next. execute() copies its arguments into fields and
 * verifyArguments() checks them. process() then grows the extent to whole tiles, downloads
 * coastlines and an OSM extract, and calls process(int, string) once per zoom level in the chosen
 * range. Each level renders hillshades, land cover and an OSM-based vector map and raster,
 * overlays forests and hillshades, and copies the result to the top working dir, optionally also
 * as GeoTIFF. The bounding box, zoom range, forest percentages and progress counters are fields
 * shared by all these methods, so the calls must follow this order on one instance.
 */
using System;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Linq;
using System.Windows.Forms;
using log4net;
using SelnoVel.Interfaces;
using SelnoVel.AvalancheRisk;
using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.Configuration;
using SelnoVel.DotNetEcwLib;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.GeoTools;
using SelnoVel.ImageHelpers;
using SelnoVel.MapGenerators;
using SelnoVel.TileCache;
using SelnoVel.Utils;
using SelnoVel.Waypoints;

namespace SelnoVel.GeoTools
{
    public class CreateSelnoVelTool : BaseTool
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Command-line switch for this tool, handed to the base class by the constructor.
        /// </summary>
        private const string TOOL_COMMAND_LINE = "/createSelnoVel";
        /// <summary>
        /// Both ends of the requested zoom range are checked against these inclusive bounds in
        /// verifyMobacLevel().
        /// </summary>
        public static readonly int MIN_MOBAC_ZOOM_LEVEL = 4;  //  Approx 1: 50'000'000
        public static readonly int MAX_MOBAC_ZOOM_LEVEL = 18; // Approx 1: 3'000
        /// <summary>
        /// Margin added on every side of the tile-snapped extent, as a share of one tile width; at
        /// zoom 15 a tile is about 1223 m wide, so 10 adds about 122 m per side.
        /// </summary>
        private const int EXTENT_ENLARGEMENT_PERCENT = 10;
        /// <summary>
        /// Cache subdirectories derived from _geoDataDir in process(); they stay null until then,
        /// so the per-zoom steps must not run earlier.
        /// </summary>
        private string _geoDataDir_Coastlines;
        private string _geoDataDir_Dem;
        private string _geoDataDir_Forests;
        /// <summary>
        /// Working zoom range, taken from the enum arguments in verifyArguments() and possibly
        /// raised by process() when the extent yields fewer than 2 x 2 tiles.
        /// </summary>
        private int _fromMobacZoomLevel;
        private int _toMobacZoomLevel;
        /// <summary>
        /// int.MaxValue means no level is being processed, so getActionPrefix() uses the base
        /// prefix before the zoom loop; after the loop the value ends one above _toMobacZoomLevel,
        /// with the same effect.
        /// </summary>
        private int _currentMobacZoomLevel = int.MaxValue;

        /// <summary>
        /// A blank value, or one made of just two double quotes, is turned into null by
        /// verifyArguments(), and that null is passed on to OsmDownloadTool; the default depends on
        /// the machine name.
        /// </summary>
        [Display(Description = "An eventual osm/pbf file, from where the desired extract can be generated. If the field remains blank, the osm data are downloaded from the internet.", GroupName = "File=osm,pbf")]
        private string _osmFile = Environment.GetEnvironmentVariable("COMPUTERNAME") == "GIS" ? @"C:\Unsecure\OSM\planet-140205.osm.pbf" : "";

        /// <summary>
        /// Each zoom level works in a numbered subdirectory of this dir, while the finished
        /// per-zoom maps, GeoTIFFs and the complex ctm1 are copied into this dir itself.
        /// </summary>
        [Display(Description = "Working dir, where all resulting files will be placed.", GroupName = "Directory")]
        private string _workingDir = Environment.GetEnvironmentVariable("COMPUTERNAME") == "GIS" ? @"D:\Secure\GPS\Projekte\Italy\Elba" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelnoVelCreator", "Projects", "Italy_Elba");

        [Display(Description = "Name of the map to be created.")]
        private string _mapName = "Italy_Elba";

        /// <summary>
        /// Root of the cache; coastline, DEM and forest subdirectories are built from it in
        /// process().
        /// </summary>
        [Display(Description = "Directory where geo data gets cached for future use.", GroupName = "Directory")]
        private string _geoDataDir = Environment.GetEnvironmentVariable("COMPUTERNAME") == "GIS" ? @"D:\Map" : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "SelnoVelCreator", "GeoDataCache");

        /// <summary>
        /// The four corner fields must satisfy lrx &gt; ulx and uly &gt; lry; enlargeExtent()
        /// overwrites them with the tile-aligned, enlarged box, which all later steps then use.
        /// </summary>
        [Display(Description = "Upper left longitude in WGS84 and decimal degree.")]
        private double _ulx = 10.09;

        [Display(Description = "Upper left latitude in WGS84 and decimal degree.")]
        private double _uly = 42.88;

        [Display(Description = "Lower right longitude in WGS84 and decimal degree.")]
        private double _lrx = 10.45;

        [Display(Description = "Lower right latitude in WGS84 and decimal degree.")]
        private double _lry = 42.7;

        /// <summary>
        /// Must lie in [1..100]; ForestDownloadTool may replace it together with _toForestPercent.
        /// </summary>
        [Display(Description = "Lower limit of tree coverage percentage to be still considered as forest.")]
        private int _fromForestPercent = 50;

        /// <summary>
        /// The enum's integer value is used directly as the zoom level, so it must fall within
        /// [4..18].
        /// </summary>
        [Display(Description = "The lower limit of a range for the zoom levels, maps shall be created. A higher zoom level value will render more details to the output raster map.")]
        private ZoomLevelEnum _lowestZoomLevel = ZoomLevelEnum.ZOOM15_SCALE_1_TO_000040000;

        [Display(Description = "The upper limit of a range for the zoom levels, maps shall be created. A higher zoom level value will render more details to the output raster map.")]
        private ZoomLevelEnum _highestZoomLevel = ZoomLevelEnum.ZOOM15_SCALE_1_TO_000040000;

        [Display(Description = "Dots per inch the content has to be rendered to. A higher value will render fewer details with higher resolution to the output raster maps.")]
        private int _dpi = 127;

        /// <summary>
        /// Passed unchanged to SrtmHillshadesTool for every zoom level, like _horizontalResampling
        /// below.
        /// </summary>
        [Display(Description = "The DEM  height values get multiplied with this factor before the hillshading is created.")]
        private double _verticalExageration = 2.00;  // 2.0 default

        [Display(Description = "Horizontal resampling factor: Positive value lead to down-sampling of the DEM to (90 m * value). Negative values lead to up-sampling of the DEM to (90 m / -value)")]
        private int _horizontalResampling = 1;

        /// <summary>
        /// Only ORUXMAPS, GALILEO and NAVIMAP map to a mobile app in getMobileAppType(); ECW and
        /// GEOTIFF skip the mobile step, and only GEOTIFF also triggers toGeoTiff().
        /// </summary>
        public enum MapOutputFormat
        {
            ORUXMAPS = 0,
            GALILEO = 1,
            NAVIMAP = 2,
            ECW = 3,
            GEOTIFF = 4
        }

        [Display(Description = "The desired map output format.")]
        private MapOutputFormat _mapOutputFormat = MapOutputFormat.GEOTIFF;

        /// <summary>
        /// Upper forest limit; it is not an argument, is reset to 100 on every execute() and is
        /// then taken over from ForestDownloadTool.
        /// </summary>
        private int _toForestPercent = 100;

        /// <summary>
        /// Only records the command-line switch; all settings arrive later through execute().
        /// </summary>
        public CreateSelnoVelTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        // ***********************************************
        [Display(Description = "Creates a topographic raster and vector map from OSM, CORINE, MODIS and SRTM Data. As output a ECW, ORUXMAPS and GALILEO map get generated.")]
        public int execute(
            string osmFile,
            string workingDir,
            string mapName,
            string geoDataDir,
            double ulx,
            double uly,
            double lrx,
            double lry,
            int fromForestPercent, 
            ZoomLevelEnum lowestZoomLevel,
            ZoomLevelEnum highestZoomLevel,
            int dpi,
            double verticalExageration,
            int horizontalResampling,
            MapOutputFormat mapOutputFormat
    )
        {
            executionStarted();
            // Arguments go into fields because every private step reads the fields, not
            // parameters.
            _osmFile = osmFile;
            _workingDir = workingDir;
            _mapName = mapName;
            _geoDataDir = geoDataDir;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;
            _fromForestPercent = fromForestPercent;
            _lowestZoomLevel = lowestZoomLevel;
            _highestZoomLevel = highestZoomLevel;
            _dpi = dpi;
            _verticalExageration = verticalExageration;
            _horizontalResampling = horizontalResampling;         
            _mapOutputFormat = mapOutputFormat;
            // Reset here because ForestDownloadTool may have changed it during an earlier run on
            // this same instance.
            _toForestPercent = 100;
            
            // On a failed check nothing is created or downloaded and the fixed parameter error
            // code is returned.
            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }

            try
            {
                // Any exception from the pipeline, including the one toGeoTiff() throws for an
                // unreadable raster, ends up in the catch below and becomes ERROR_EXCEPTION.
                return process();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return ERROR_EXCEPTION; // Mono Interruption
            }
        }

        /// <summary>
        /// Writes the possibly enlarged extent and the possibly raised zoom range into the base
        /// parameter array; indices 4 to 7 and 9 to 10 match the positions of ulx..lry and
        /// lowestZoomLevel/highestZoomLevel in execute(), so callers see the values the run
        /// actually used.
        /// </summary>
        public override object[] getParameters()
        {
            var parameters = _parameters;
            parameters[4] = _ulx;
            parameters[5] = _uly;
            parameters[6] = _lrx;
            parameters[7] = _lry;
            parameters[9] = (ZoomLevelEnum)_fromMobacZoomLevel;
            parameters[10] = (ZoomLevelEnum)_toMobacZoomLevel;
            return parameters;
        }

        // ***********************************************************
        private bool verifyMobacLevel(int level)
        {
            // Both bounds are inclusive: 4 and 18 pass, 3 and 19 fail.
            if (level < MIN_MOBAC_ZOOM_LEVEL || level > MAX_MOBAC_ZOOM_LEVEL)
            {
                _logger.ErrorFormat("verifyMobacLevel(): Sorry zoom level must be in the range [{0}..{1}]", MIN_MOBAC_ZOOM_LEVEL, MAX_MOBAC_ZOOM_LEVEL);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs the pipeline for one zoom level in its own subdirectory and returns the first
        /// nonzero tool code, or 0. Each level accounts for seven progress steps; a step that is
        /// skipped lowers _totalStepNumber instead of raising _currentStepNumber, so the bar still
        /// ends at its total.
        /// </summary>
        private int process(int mobacZoomLevel, string osmFile)
        {
            // Web Mercator ground resolution: 20037508.34 m is half the equator length in
            // EPSG:3857, covered at zoom z by 2^(z-1) * 256 pixels. Example: zoom 15 gives
            // 20037508.34 / 4194304, about 4.78 m per pixel.
            double metersPerPixel = 20037508.342789244 / (Math.Pow(2, mobacZoomLevel - 1) * 256);
            // Per-level subdirectory, e.g. <workingDir>\15, so files of different zoom levels
            // never clash.
            string workingDir = Path.Combine(_workingDir, mobacZoomLevel.ToString());
            int retVal = 0;

            //**************************************************************
            SrtmHillshadesTool srtmHillshadesTool = new SrtmHillshadesTool(
                new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // Hillshading from 90 m DEM data, resampled to this level's ground resolution in the
            // Google Maps projection.
            retVal = srtmHillshadesTool.execute(
                _geoDataDir_Dem,
                workingDir,
                _mapName,
                _ulx, _uly, _lrx, _lry,
                EPSG_CODE_GOOGLE_MAPS,
                metersPerPixel,
                _verticalExageration,
                _horizontalResampling,
                SrtmHillshadesTool.DemResolution.ARCSEC3_M90);
            // Progress advances before retVal is checked, so a failing step still counts.
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            //**************************************************************
            ForestDownloadTool forestDownloadTool = new ForestDownloadTool(
                new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // Land cover for the same extent and resolution, written under the map name with a
            // _Forest suffix.
            retVal = forestDownloadTool.execute(
                _geoDataDir_Forests,
                workingDir,
                _mapName + "_Forest",
                _ulx, _uly, _lrx, _lry, EPSG_CODE_GOOGLE_MAPS,
                metersPerPixel,
                _fromForestPercent,
                _toForestPercent);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }
            // The download tool may adjust the percentage range; copying it back makes ForestTool
            // below and every later zoom level use the adjusted values.
            _fromForestPercent = forestDownloadTool.fromForestPercent;
            _toForestPercent = forestDownloadTool.toForestPercent;

            string forestShapeFile = null;
            string iceShapeFile = null;
            string rockShapeFile = null;
            // CORINE land cover arrives as shapefiles in the working dir; each path is set to null
            // when its file is missing, so the OSM conversion gets no layer for it.
            if (forestDownloadTool.landCoverDataType == ForestDownloadTool.LandCoverDataType.CORINE_100)
            {
                forestShapeFile = string.Format(@"{0}\{1}.shp", workingDir, "Corine_Forests_900913");
                if (!File.Exists(forestShapeFile)) forestShapeFile = null;
                iceShapeFile = string.Format(@"{0}\{1}.shp", workingDir, "Corine_Ice_900913");
                if (!File.Exists(iceShapeFile)) iceShapeFile = null;
                rockShapeFile = string.Format(@"{0}\{1}.shp", workingDir, "Corine_Rock_900913");
                if (!File.Exists(rockShapeFile)) rockShapeFile = null;
            }

            // ***********************************************************
            string ctm1File = string.Format(@"{0}\{1}_Basic.ctm1", workingDir, _mapName);
            string heightShapeFile = null;
            int recommendedContourInterval = getRecommendedContourInterval(mobacZoomLevel);
            // An interval of 0 means no contour layer at this zoom; otherwise the file name embeds
            // the interval, e.g. 20 gives <map>_mergedDem_Contour20.shp.
            if (recommendedContourInterval != 0)
            {
                heightShapeFile = string.Format(@"{0}\{1}_mergedDem_Contour{2}.shp", workingDir, _mapName, recommendedContourInterval);
            }

            //********************************************************
            string globeShapeFile = string.Format(@"{0}\{1}.shp", _geoDataDir_Coastlines, "processed_p");
            var osmToCartotypeTool = new OsmToCartotypeTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // The second argument is null for the basic map, whereas the complex map at zoom 11
            // passes workingDir there.
            retVal = osmToCartotypeTool.execute(
                osmFile,
                 null,
                forestShapeFile,
                iceShapeFile,
                rockShapeFile,
                heightShapeFile,
                globeShapeFile,
                _ulx, _uly, _lrx, _lry,
                ctm1File);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            // ***********************************************
            var cartotypeToEcwTool = new CartotypeToEcwTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // A compression factor of 1 selects JPEG 2000 (.jp2), any other value ECW; the same
            // rule picks every raster extension in this method.
            string baseMapEcwFile = string.Format(@"{0}\{1}_Topo.{2}", workingDir, _mapName, AppConfigWrapper.ecwCompressionFactor == 1 ? "jp2" : "ecw");
            // Renders the basic vector map to a raster for this zoom level at _dpi.
            retVal = cartotypeToEcwTool.execute(
                ctm1File,
                baseMapEcwFile,
                _ulx, _uly, _lrx, _lry, mobacZoomLevel, _dpi);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            // ********************************************************
            string forestEcwFile = null;
            string degradedEcwFile; 

            // Without CORINE the land cover is a raster, so ForestTool blends it into the base
            // map; with CORINE the forests were already drawn from shapefiles into the vector map.
            if (forestDownloadTool.landCoverDataType != ForestDownloadTool.LandCoverDataType.CORINE_100)
            {
                forestEcwFile = string.Format(@"{0}\{1}_Forest_Warped.{2}", workingDir, _mapName, AppConfigWrapper.ecwCompressionFactor == 1 ? "jp2" : "ecw");
                degradedEcwFile = string.Format(@"{0}\{1}_Topo_Forests.{2}", workingDir, _mapName, AppConfigWrapper.ecwCompressionFactor == 1 ? "jp2" : "ecw");

                //**************************************************************
                var forestTool = new ForestTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
                // Writes <map>_Topo_Forests from the base map and the warped forest raster, using
                // the current forest percentage range.
                retVal = forestTool.execute(
                    baseMapEcwFile,
                    forestEcwFile,
                    degradedEcwFile,
                    _fromForestPercent,
                    _toForestPercent,
                    60,
                    240);
                raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
                if (retVal != 0)
                {
                    return retVal;
                }

                // A forest shapefile left by these steps is picked up for the complex map at zoom
                // 11; if it is absent the path is null.
                forestShapeFile = string.Format(@"{0}\{1}_Forest.shp", workingDir, _mapName);
                if (!File.Exists(forestShapeFile)) forestShapeFile = null;
            }
            else
            {
                // No overlay step: the hillshader works on the base map directly, and the total
                // drops by one so progress still ends at its full value.
                degradedEcwFile = baseMapEcwFile;
                raiseProgressIndicationEvent(_currentStepNumber, --_totalStepNumber);
            }
            

            // ********************************************************
            string hillShadesEcwFile = string.Format(@"{0}\{1}_translatedResamledWarpedMergedHillshades.ecw", workingDir, _mapName);
            // Combined map of topography, forests and hillshades for this level; only this file is
            // published below.
            string mapEcwFile = string.Format(@"{0}\{1}_Topo_Forests_Hillshades.{2}", workingDir, _mapName, AppConfigWrapper.ecwCompressionFactor == 1 ? "jp2" : "ecw");

            //*************************************************************
            var hillshaderTool = new HillshaderTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // Merges the hillshade raster into the map raster and writes mapEcwFile.
            retVal = hillshaderTool.execute(
                degradedEcwFile,
                hillShadesEcwFile,
                mapEcwFile,
                0);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            // *************************************************        
            if (File.Exists(mapEcwFile))
            {
                string backupFile = string.Format(@"{0}\{1}_{2}.{3}", _workingDir, _mapName, mobacZoomLevel, AppConfigWrapper.ecwCompressionFactor == 1 ? "jp2" : "ecw");
                if (!File.Exists(backupFile))
                {
                    File.Copy(mapEcwFile, backupFile, true);
                }
                addOutputFile(backupFile);

                // Path.ChangeExtension turns x.jp2 into x.jp2.aux.xml, the GDAL sidecar file
                // holding extra metadata for the JP2, which is copied along with it.
                if (AppConfigWrapper.ecwCompressionFactor == 1)
                {
                    // Also copy associated aux.xml file
                    var dstFile = Path.ChangeExtension(backupFile, "jp2.aux.xml");
                    var srcFile = Path.ChangeExtension(mapEcwFile, "jp2.aux.xml");
                    if (File.Exists(srcFile) && !File.Exists(dstFile))
                    {
                        File.Copy(srcFile, dstFile, true);
                    }
                }

                // The GeoTIFF is made from the published copy, so the .tif lands in the top
                // working dir beside it.
                if (_mapOutputFormat == MapOutputFormat.GEOTIFF)
                {
                    toGeoTiff(backupFile);
                }
            }

            // Only zoom 11 builds the complex vector map; every other level removes that step from
            // the progress total and ends here.
            if (mobacZoomLevel != 11)
            {
                raiseProgressIndicationEvent(_currentStepNumber, --_totalStepNumber);
                return 0;
            }

            //**********************************************************
            string ctm1File2 = string.Format(@"{0}\{1}_Complex.ctm1", workingDir, _mapName);
            // Any earlier complex map is deleted before the conversion writes a new one.
            if (File.Exists(ctm1File2))
            {
                File.Delete(ctm1File2);
            }
            // The complex map always uses a fixed 50 m contour interval, independent of
            // getRecommendedContourInterval().
            heightShapeFile = string.Format(@"{0}\{1}_mergedDem_Contour{2}.shp", workingDir, _mapName, 50);
            osmToCartotypeTool = new OsmToCartotypeTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            retVal = osmToCartotypeTool.execute(
                osmFile,
                workingDir,
                forestShapeFile,
                iceShapeFile,
                rockShapeFile,
                heightShapeFile,
                globeShapeFile,
                _ulx, _uly, _lrx, _lry,
                ctm1File2);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            //***************************************************************
            if (File.Exists(ctm1File2))
            {
                string backupFile = string.Format(@"{0}\{1}.ctm1", _workingDir, _mapName);
                if (!File.Exists(backupFile))
                {
                    File.Copy(ctm1File2, backupFile, true);
                }
            }
            return 0;
        }

        /// <summary>
        /// Aligns the WGS84 box to the tile grid of _fromMobacZoomLevel, requires at least 2 x 2
        /// tiles, adds a margin per side and writes the result back to the corner fields. It
        /// returns false without changing any field when the box is under 2 x 2 tiles or would more
        /// than quadruple in area; process() then raises the zoom, which halves the tile size, and
        /// calls it again.
        /// </summary>
        private bool enlargeExtent()
        {
            // Unlike process(int, string), this divides by 2^(zoom-1) only and leaves out the 256,
            // so the value is the width of one whole tile in meters. Example: zoom 15 gives about
            // 1223 m.
            double metersPerTile = 20037508.342789244 / (Math.Pow(2, _fromMobacZoomLevel - 1));
            // Corners go to planar meters so tile arithmetic is linear; the code treats y as
            // growing northwards, which is why the upper edge rounds up.
            var c11 = Coordinate.createFromGeograficalCoordinates(_ulx, _uly, Coordinate.MapDatum.WGS84, 0);
            var c12 = Coordinate.createFromGeograficalCoordinates(_lrx, _lry, Coordinate.MapDatum.WGS84, 0);

            var c21 = c11.convertTo(Coordinate.MapDatum.WGS84, Coordinate.CoordinateSystem.CARTESIAN_XY, 0);
            var c22 = c12.convertTo(Coordinate.MapDatum.WGS84, Coordinate.CoordinateSystem.CARTESIAN_XY, 0);

            double x11 = c21.horizontal; double y11 = c21.vertical;
            double x22 = c22.horizontal; double y22 = c22.vertical;

            // First center tiles.
            x11 = Math.Floor(x11 / metersPerTile) * metersPerTile;
            // Snapping goes outwards, so the box only grows. Example with 1223 m tiles: x from
            // 1500 to 5000 becomes 1223 to 6115, i.e. (6115 - 1223) / 1223 = 4 tiles across.
            y11 = Math.Ceiling(y11 / metersPerTile) * metersPerTile;
            x22 = Math.Ceiling(x22 / metersPerTile) * metersPerTile;
            y22 = Math.Floor(y22 / metersPerTile) * metersPerTile;
            double nrHorizontalTiles = Math.Ceiling((x22 - x11) / metersPerTile);
            double nrVerticalTiles = Math.Ceiling((y11 - y22) / metersPerTile);

            // Don't do it if only less than 2x2 tiles should be created
            if (nrHorizontalTiles < 2 || nrVerticalTiles < 2)
            {
                _logger.WarnFormat("enlargeExtent(): A map must consist at least of 4 tiles. Current zoom is {0}", _fromMobacZoomLevel);
                return false;
            }

            // Now enlarge
            x11 -= metersPerTile * EXTENT_ENLARGEMENT_PERCENT / 100.0;
            // Each margin is 10 % of one tile, e.g. about 122 m at zoom 15, so the frame reaches
            // slightly past the outer tiles.
            y11 += metersPerTile * EXTENT_ENLARGEMENT_PERCENT / 100.0;
            x22 += metersPerTile * EXTENT_ENLARGEMENT_PERCENT / 100.0;
            y22 -= metersPerTile * EXTENT_ENLARGEMENT_PERCENT / 100.0;

            c21 = Coordinate.createFromCartesianCoordinates(x11, y11, Coordinate.MapDatum.WGS84,
                Coordinate.CoordinateSystem.CARTESIAN_XY, 0.0);
            c22 = Coordinate.createFromCartesianCoordinates(x22, y22, Coordinate.MapDatum.WGS84,
                Coordinate.CoordinateSystem.CARTESIAN_XY, 0.0);

            c11 = c21.convertTo(Coordinate.MapDatum.WGS84, Coordinate.CoordinateSystem.GEOGRAFICAL, 0);
            c12 = c22.convertTo(Coordinate.MapDatum.WGS84, Coordinate.CoordinateSystem.GEOGRAFICAL, 0);

            // Map frame has grown too much?
            double oldArea = (_lrx - _ulx) * (_uly - _lry);
            // Both areas are in square degrees; a ratio above 4 rejects the enlargement and leaves
            // the original corners in place.
            double newArea = (c12.horizontal - c11.horizontal) * (c11.vertical - c12.vertical);
            _logger.InfoFormat("enlargeExtent(): Old horizontal extent = [{0:F2}...{1:F2}], New Vertical extent = [{2:F2}...{3:F2}]",
                _ulx, _lrx, _lry, _uly);
            if (newArea > 4.0 * oldArea)
            {
                _logger.WarnFormat("enlargeExtent(): Won't enlarge extent, as it would be an enlargement to {0:F1} %, which is too much!",
                   100.0 * newArea / oldArea);
                return false;
            }
            _logger.WarnFormat("enlargeExtent(): Will enlarge extent to {0:F1} %",
                   100.0 * newArea / oldArea);

            // Non-critical. Set back the parameters
            _lrx = c12.horizontal; _ulx = c11.horizontal; _uly = c11.vertical; _lry = c12.vertical;
            _logger.InfoFormat("enlargeExtent(): New horizontal extent = [{0:F2}...{1:F2}], New Vertical extent = [{2:F2}...{3:F2}], Zoom levels = [{4}..{5}]", 
                _ulx, _lrx, _lry, _uly, _fromMobacZoomLevel, _toMobacZoomLevel);

            // Returning true ends the retry loop in process().
            return true;
        }

        /// <summary>
        /// Top-level pipeline: it prepares the dir and extent, fixes the progress total, runs the
        /// shared downloads and then loops over the zoom levels before the mobile step.
        /// </summary>
        private int process()
        {
            //  Ensure working dir exists
            if (!Directory.Exists(_workingDir))
            {
                _logger.InfoFormat("process(): Sorry, but the  directory {0} doesn't exist, will create it!", _workingDir);
                // CreateDirectory also creates any missing parent directories.
                Directory.CreateDirectory(_workingDir);
            }

            // Enlarge extents and enlarge zoom level if not enough tiles, minimal 2 x 2 tiles
            while(!enlargeExtent())
            {
                // Raising the lower zoom halves the tile size; the upper zoom is pulled along so
                // the range never becomes empty. Example: a box too small at 15..15 retries as
                // 16..16.
                _fromMobacZoomLevel++;
                if (_toMobacZoomLevel < _fromMobacZoomLevel)
                {
                    _toMobacZoomLevel = _fromMobacZoomLevel;
                }
            }

            // Now calculation exact 100%
            _totalStepNumber = 4 + (_toMobacZoomLevel - _fromMobacZoomLevel + 1) * 7;
            // Seven steps per zoom level match the progress points in process(int, string); e.g.
            // zoom 14..16 gives 4 + 3 * 7 = 25.
            _currentStepNumber = 0;
            raiseProgressIndicationEvent();

            // Set here because process(int, string) reads these subdirectories for every zoom
            // level.
            _geoDataDir_Coastlines = Path.Combine(_geoDataDir, COASTLINES_SUBDIR);
            _geoDataDir_Dem = Path.Combine(_geoDataDir, DEM_SUBDIR);
            _geoDataDir_Forests = Path.Combine(_geoDataDir, FORESTS_SUBDIR);

            //*************************************************************
            int retVal;
            var coastlineDownloadTool = new CoastlineDownloadTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // Fills the shared coastline cache that every zoom level later reads from.
            retVal = coastlineDownloadTool.execute(_geoDataDir_Coastlines);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            //**************************************************************
            string osmFile = Path.Combine(_workingDir, _mapName) + ".osm";
            var osmDownloadTool = new OsmDownloadTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            retVal = osmDownloadTool.execute(_osmFile, osmFile, _ulx, _uly, _lrx, _lry);
            // The path the download tool reports replaces the planned <workingDir>\<map>.osm name
            // for every later step.
            osmFile = osmDownloadTool.getOutputFiles()[0];
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != 0)
            {
                return retVal;
            }

            //********************************************
            for (_currentMobacZoomLevel = _fromMobacZoomLevel;
                 _currentMobacZoomLevel <= _toMobacZoomLevel;
                 _currentMobacZoomLevel++)
            {
                retVal = process(_currentMobacZoomLevel, osmFile);
                // Codes 1..99 and negative codes stop the whole run; codes of 100 or more let the
                // remaining zoom levels and the mobile step still run.
                if (retVal != 0 && retVal < 100)
                {
                    return retVal;
                }
            }
            // The mobile step's return code becomes the result of the whole run.
            return createMobileFormat();
        }

        //*****************************************************************
        private bool getMobileAppType(MapOutputFormat mapOutputFormat, out EcwToMobileTool.MobileAppType mobileAppType)
        {
            switch (mapOutputFormat)
            {
                case MapOutputFormat.ORUXMAPS:
                    mobileAppType = EcwToMobileTool.MobileAppType.ORUXMAPS_ANDROID;
                    return true;
                case MapOutputFormat.GALILEO:
                    mobileAppType = EcwToMobileTool.MobileAppType.GALILEO_IPHONE;
                    return true;
                case MapOutputFormat.NAVIMAP:
                    mobileAppType = EcwToMobileTool.MobileAppType.NAVIMAP_WINPHONE;
                    return true;
            }
            mobileAppType = EcwToMobileTool.MobileAppType.ORUXMAPS_ANDROID;
            return false;
        }

        private int createMobileFormat()
        {
            EcwToMobileTool.MobileAppType appType; 
            bool ret = getMobileAppType(_mapOutputFormat, out appType);
            // Even without a mobile format the last progress step is counted, so the bar reaches
            // its total.
            if (!ret)
            {
                raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
                return 0;
            }
            EcwToMobileTool ecwToMobileTool = new EcwToMobileTool(new ActionIndicationDelegate(raiseActionIndicationEvent), null);
            // Name carries the zoom range, e.g. Italy_Elba_OSM_15 for a single level or
            // Italy_Elba_OSM_14_16 for 14..16.
            string mapName = string.Format("{0}_OSM_{1}", _mapName, _fromMobacZoomLevel);
            if (_fromMobacZoomLevel != _toMobacZoomLevel) {
                mapName += string.Format("_{0}", _toMobacZoomLevel);
            }
            // Works on the top working dir, where the per-zoom map copies were placed.
            int retVal = ecwToMobileTool.execute(
                _workingDir,
                mapName,
                appType,
                EPSG_CODE_GOOGLE_MAPS
                );
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            return retVal;
        }

        /// <summary>
        /// Converts one published raster to a GeoTIFF beside it and registers the .tif as output;
        /// oversized rasters are skipped with a message, and an unreadable file raises an
        /// exception.
        /// </summary>
        private void toGeoTiff(string ecwFile)
        {
            string geoTiff = string.Format(@"{0}\{1}.tif", Path.GetDirectoryName(ecwFile), Path.GetFileNameWithoutExtension(ecwFile));
            // An existing .tif is kept as it is, without size checks or conversion.
            if (File.Exists(geoTiff))
                return;

            // Check, whether realy a EC/JP2-file
            EcwFileReader reader = EcwFileReader.Create(ecwFile);
            // The exception propagates to execute(), which turns it into ERROR_EXCEPTION.
            if (reader == null)
            {
                throw new Exception(string.Format("toGeoTiff(): The file {0} is corrupt", ecwFile));
            }

            // Check size, GEOTIFF only up to 4 GByte, Size .tif = Size.jp2 * factor
            int size = reader.sizeX / 1000 * (reader.sizeY / 1000) * reader.bands / 1; // From kPixel = ( * 3 / 1000 ) to MByte = ( / 1000 );
            string message;
            if (size > 4000)
            {
                message = string.Format("Can't convert ECW file to GEOTIFF, as the GEOTIFF would become biger then the 4 GByte of GEOTIFF");
                raiseActionIndicationEvent(message);
                _logger.WarnFormat("toGeoTiff(): {0}", message);
                return;
            }

            // Jpeg2000 doesn't allow too large images 
            string extension = Path.GetExtension(ecwFile);
            extension = extension.ToLower().Replace(".", "");
            // Integer division truncates each axis to whole thousands: 12000 x 9000 pixels gives
            // 12 * 9 = 108 > 100 and is skipped, while 10999 x 10999 gives 10 * 10 = 100 and
            // passes.
            if (extension == "jp2" && ((reader.sizeX / 1000) * (reader.sizeY / 1000)) > 100)
            {
                message = string.Format("Can't convert JP2 file to GEOTIFF, as it has more then {0}'000 * {0}'000 pixels", 10);
                raiseActionIndicationEvent(message);
                _logger.WarnFormat("toGeoTiff(): {0}", message);
                return;
            }

            // Convert
            var gdalInterface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            int retVal = gdalInterface.gdalTranslate(
                EPSG_CODE_GOOGLE_MAPS,
                ecwFile,
                null,
                null,
                0.0,
                0.0,
                0.0,
                0.0,
                GDALTypes.RasterFormat.GEOTIFF,
                geoTiff,
                false,
                GDALTypes.ColorTable.DEFAULT
                );
            // A failed conversion is only logged; the .tif is then not registered and the pipeline
            // goes on.
            if (retVal != 0)
            {
                _logger.ErrorFormat("toGeoTiff(): Wasn't possible to convert the file {0} to GEOTIFF. ExitCode is {1}", ecwFile, retVal);
                return;
            }

            // success
            this.addOutputFile(geoTiff);
        }

        /// <summary>
        /// During the zoom loop action messages get the level appended, e.g. &lt;tool name&gt;(15);
        /// outside the loop the base prefix is used.
        /// </summary>
        protected override string getActionPrefix()
        {
            if (_currentMobacZoomLevel <= _toMobacZoomLevel)
            {
                return string.Format("{0}({1})", getToolName(), _currentMobacZoomLevel);
            }
            return base.getActionPrefix();
        }

        /// <summary>
        /// Also converts the zoom enums to ints and normalizes _osmFile; any exception, such as
        /// Trim() on a null _osmFile, is logged and yields false.
        /// </summary>
        private bool verifyArguments()
        {
            try
            {
                _fromMobacZoomLevel = (int)_lowestZoomLevel;
                _toMobacZoomLevel = (int)_highestZoomLevel;

                _osmFile = _osmFile.Trim();
                // Both forms mean no input file, so OSM data must be obtained by OsmDownloadTool.
                if (_osmFile == "\"\"" || _osmFile == "")
                {
                    _osmFile = null;
                }
                if (_osmFile != null)
                {
                    if (!File.Exists(_osmFile))
                    {
                        _logger.ErrorFormat("verifyArguments(): Sorry, but the  input file {0} doesn't exist!", _osmFile);
                        return false;
                    }
                    // Only the last extension counts and case is ignored: planet.osm.pbf yields
                    // PBF.
                    string extension = Path.GetExtension(_osmFile);
                    extension = extension.Replace(".", "");
                    extension = extension.ToUpper();
                    if (extension != "OSM"
                        && extension != "OSC"
                        && extension != "OSH"
                        && extension != "O5M"
                        && extension != "O5C"
                        && extension != "PBF")
                    {
                        _logger.ErrorFormat("verifyArguments(): Sorry, but the  input file {0} has an unsupported extension!", _osmFile);
                        return false;
                    }
                }

                // Strict comparison, so a box of zero width or height is rejected.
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

                // Both limits are inclusive, so 1 and 100 are accepted.
                if (_fromForestPercent > 100 || _fromForestPercent < 1)
                {
                    _logger.ErrorFormat("verifyArguments(): Forest is a percentage value in the interval [1..100]");
                    return false;
                }

                if (!verifyMobacLevel(_fromMobacZoomLevel))
                {
                    return false;
                }

                if (!verifyMobacLevel(_toMobacZoomLevel))
                {
                    return false;
                }

                // Equal levels are allowed and mean a single zoom level.
                if (_fromMobacZoomLevel > _toMobacZoomLevel)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but the _toMobacZoomLevel must be larger or equal to fromMobacZoomLevel");
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("verifyArguments(): Problems to parse. Exception = {0}", ex.ToString());
                return false;
            }
        }
    }
}
