/*
 * Builds a topographic raster map for a WGS84 bounding box out of regional 1:10K tiles. Missing
 * zip tiles are downloaded into a cache directory, and the zips covering the box are extracted
 * into the working directory. A fixed chain of GDAL operations and helper tools then runs on them.
 * execute copies its arguments into fields, validates them and calls process, which merges map and
 * DEM tiles, reprojects the map, derives contours and hillshades, merges, rasterizes and overlays
 * selected vector features, and finally blends in forests and hillshades. Each step writes a named
 * file and returns early when that file already exists, so a rerun resumes where a previous run
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.Utils;

namespace SelnoVel.GeoTools
{
    /// <summary>
    /// All helpers read the box, directories, map name and target settings from instance fields, so
    /// they only see the caller's values after execute has assigned them.
    /// </summary>
    public class PiemonteMapCreatorTool : BaseTool
    {
        /// <summary>
        /// Projection assumed for every downloaded tile. Every GDAL call and the warp tool take it
        /// as the source code, and getExtent uses it to express the box in the tiles' own
        /// coordinates before vector data is clipped.
        /// </summary>
        private const Int32 SOURCE_EPSG = 32632;

        /// <summary>
        /// Wildcards for Directory.GetFiles in the extracted vector directory. unzip extracts only
        /// entries containing "l_arc." or "_polygon.", which are the files matched by the two
        /// patterns process passes to mergeShapeTiles.
        /// </summary>
        private const String SHAPE_PATTERN_POLYGON = "*_polygon.shp";
        private const String SHAPE_PATTERN_L_ARC = "*l_arc.shp";
        private const String SHAPE_PATTERN_P_POINT = "*p_point.shp";
        private const String SHAPE_PATTERN_T = "*t.shp";
        private const String SHAPE_PATTERN_ARC = "*_arc.shp";

        /// <summary>
        /// Handed to the base class in the constructor as this tool's command line name.
        /// </summary>
        private const String TOOL_COMMAND_LINE = "/createPiemonteMap";

        private static readonly log4net.ILog _logger =
                log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Turns WGS84 coordinates into major tile offsets and turns offsets into zip file names.
        /// It also lists the major tile numbers that download iterates.
        /// </summary>
        private PiemonteTileNumberingScheme _tileNumberingScheme = new PiemonteTileNumberingScheme();

        /// <summary>
        /// Each name is used under _geoDataDir for cached zips and under _workingDir for extracted
        /// files. The intermediate name is used only under _workingDir.
        /// </summary>
        private readonly String RASTER_SUBDIR = "Raster_10K";
        private readonly String DEM10_SUBDIR = "Dem_10K";
        private readonly String VECTOR_SUBDIR = "Vector_10K";
        private readonly String INTERMEDIATE_SUBDIR = "Intermediate";

        /// <summary>
        /// download compares the file count of each cache subdirectory with these values. It skips
        /// all downloading only when all three counts match exactly, and any other count, including
        /// surplus files, starts the per-tile loop.
        /// </summary>
        private readonly Int32 NUMBER_MAJOR_TILES = 68;
        private readonly Int32 NUMBER_MINOR_TILES = 782;

        /// <summary>
        /// The Display attributes describe the tool's parameters. The initial values are
        /// overwritten by execute before any processing.
        /// </summary>
        [Display(Description = "Working dir, where all resulting files will be placed.", GroupName = "Directory")]
        private String _workingDir = "D:\\Secure\\GPS\\Projekte\\Italy\\Intra";

        [Display(Description = "Name of the map to be created.")]
        private String _mapName = "Intra";

        [Display(Description = "Directory where geo data gets cached for future use.", GroupName = @"Directory")]
        private String _geoDataDir = @"D:\Map\Italy\Piemonte";

        /// <summary>
        /// ul is the north-west corner and lr the south-east corner. unzip and getExtent pair ulx
        /// with lry and lrx with uly to obtain the south-west and north-east corners. getExtent
        /// treats a box whose four values are all zero as having no extent.
        /// </summary>
        [Display(Description = "Upper left longitude in WGS84 and decimal degree.")]
        private Double _ulx = 8.25;
        [Display(Description = "Upper left latitude in WGS84 and decimal degree.")]
        private Double _uly = 46.05;
        [Display(Description = "Lower right longitude in WGS84 and decimal degree.")]
        private Double _lrx = 8.40;
        [Display(Description = "Lower right latitude in WGS84 and decimal degree.")]
        private Double _lry = 45.95;

        /// <summary>
        /// addHillshades compares this with EPSG_CODE_GOOGLE_MAPS to choose the final file
        /// extension.
        /// </summary>
        [Display(Description = "The EPSG projection code of the target map.")]
        private Int32 _targetEpsg = 32632;

        /// <summary>
        /// Pixel size used for reprojection and polygon rasterizing. rasterizeLines multiplies it
        /// by the line thickness.
        /// </summary>
        [Display(Description = "The pixel size (in meters) of the target map.")]
        private Double _targetPixelSize = 1.25;

        public PiemonteMapCreatorTool(ActionIndicationDelegate onActionIndicationHandler,
                ProgressIndicationDelegate onProgressIndicationHandler)
                : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        /// <summary>
        /// Returns 0 on success, ERROR_PARAMETER_VERIFICATION when validation fails,
        /// ERROR_MAP_NOT_AVAILABLE when no map or DEM tiles were extracted, and ERROR_EXCEPTION
        /// when any step throws. The fields keep the new argument values even when verification
        /// fails.
        /// </summary>
        [Display(Description = "Downloads 1:10K topographic raster and vector maps from the italian region of Piemonte.")]
        public Int32 execute(String geoDataDir, String workingDir, String mapName,
                Double ulx, Double uly, Double lrx, Double lry, Int32 targetEpsg, Double targetPixelSize)
        {
            executionStarted();
            
            _geoDataDir = geoDataDir;
            _workingDir = workingDir;
            _mapName = mapName;

            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;

            _targetEpsg = targetEpsg;
            _targetPixelSize = targetPixelSize;

            // Validation runs before anything is written, so invalid input creates no directories
            // or downloads.
            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }

            // Every helper reports failure by throwing, so this catch turns any step failure into
            // one error code. Files written before the failure stay in Intermediate and are reused
            // on the next run.
            try
            {
                return process();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("execute(): Exception {0} ocurred!", e.ToString());
                return ERROR_EXCEPTION;
            }
        }

        /// <summary>
        /// Extracts from the cached zip at _geoDataDir/subDir only the entries whose names contain
        /// one of the fragments, ignoring case, into _workingDir/subDir. A missing zip returns
        /// silently, because tiles that were never downloaded simply contribute nothing.
        /// </summary>
        private void unzip(String zipFile, String subDir, String[] fileNameFragments)
        {
            String zipPath = Path.Combine(_geoDataDir, subDir, zipFile);
            if (!File.Exists(zipPath))
            {
                return;
            }

            String unzipDir = Path.Combine(_workingDir, subDir);

            Unzip unzip = new Unzip(zipPath);
            foreach (String file in unzip.GetFiles())
            {
                String tmpUnzipFile = Path.Combine(unzipDir, file);

                // An entry name such as "../x.tif" resolves outside unzipDir. Such entries are
                // logged and skipped instead of being written elsewhere.
                if (!isInsideDirectory(unzipDir, tmpUnzipFile))
                {
                    _logger.WarnFormat("unzip(): Skipping entry {0} from {1} outside of {2}", file, zipPath, unzipDir);
                    continue;
                }

                // Files that already exist are never overwritten, so a rerun skips extraction. A
                // file left incomplete by an earlier failure would also be kept.
                if (File.Exists(tmpUnzipFile))
                {
                    continue;
                }

                // The match is a plain substring test on lower-cased names, so an entry
                // "CTR_S001010.TIF" matches the fragment ".tif". Extract is called once for each
                // fragment that matches.
                String lowerFile = file.ToLowerInvariant();
                foreach (String fragment in fileNameFragments)
                {
                    String lowerFragment = fragment.ToLowerInvariant();
                    if (lowerFile.Contains(lowerFragment) && !unzip.Extract(file, unzipDir))
                    {
                        _logger.WarnFormat("unzip(): Problems to unzip file {0} from {1}", file, zipPath);
                    }
                }
            }
        }

        /// <summary>
        /// The base path gets exactly one trailing separator, so a sibling such as "Raster_10K_old"
        /// does not pass a prefix test against "Raster_10K". Both paths are made absolute first,
        /// which resolves ".." parts, and the comparison ignores case.
        /// </summary>
        private static Boolean isInsideDirectory(String baseDir, String path)
        {
            String fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private Int32 process()
        {
            // Every later step writes into this directory, so it must exist before the first one
            // runs.
            String intermediateDir = Path.Combine(_workingDir, INTERMEDIATE_SUBDIR);
            if (!Directory.Exists(intermediateDir))
            {
                Directory.CreateDirectory(intermediateDir);
            }

            // Progress counters kept by the base class and reset here for this run.
            _totalStepNumber = 24;
            _currentStepNumber = 0;

            List<String> rasterList = new List<String>();

            raiseActionIndicationEvent("About downloading geo data of the region of Piemonte");
            // download fills the cache before unzip reads from it, so the order of these two calls
            // matters.
            download();

            raiseActionIndicationEvent("About unzipping geo data of the region of Piemonte", true);
            unzip();

            // These patterns point at the extracted files in the working directory, not at the
            // cached zips.
            String rasterSearchPattern = Path.Combine(_workingDir, RASTER_SUBDIR, "CTR_s*.tif");
            String dem10SearchPattern = Path.Combine(_workingDir, DEM10_SUBDIR, "DTM10_f*.asc");

            raiseActionIndicationEvent("About merging the topographic raster map tiles", true);
            // The map tiles pass 0 and the DEM tiles pass 10 as the first argument of
            // gdalMerge_virtualRaster. Each result is written to Intermediate as {name}.jp2.
            String rasterMerged = mergeRasterTiles(rasterSearchPattern, _mapName + "_Raster", 0);

            raiseActionIndicationEvent("About merging the DEM tiles", true);
            String dem10File = mergeRasterTiles(dem10SearchPattern, _mapName + "_Dem", 10);
            // Processing stops with 16 when the map tiles or the DEM tiles were not found.
            if ((dem10File == null) || (rasterMerged == null))
            {
                return ERROR_MAP_NOT_AVAILABLE;
            }

            raiseActionIndicationEvent("About reprojecting the topographic raster map", true);
            // Map pixels are resampled with nearest neighbour, which copies existing colour values
            // without interpolating them. The hillshade below uses LANCZOS.
            String reprojectedFile = reproject(rasterMerged, _targetEpsg, _targetPixelSize,
                    GDALTypes.ResamplingAlgorithm.NEAR);

            raiseActionIndicationEvent("About translating the topographic raster map to GEOTIFF", true);
            String geotiffFile = toGeotiff(reprojectedFile);

            raiseActionIndicationEvent("About creating contour lines", true);
            // Writes Contour_Lines_10.shp in Intermediate, reprojected to the target projection.
            createContourLines(dem10File, 10);

            raiseActionIndicationEvent("About creating hillshades", true);
            String hillshadeFile = calculateHillshades(dem10File);

            raiseActionIndicationEvent("About reprojecting the hillshades", true);
            String hillshadeReprojectedFile = reproject(hillshadeFile, _targetEpsg, _targetPixelSize,
                    GDALTypes.ResamplingAlgorithm.LANCZOS);
            // Removes the .aux.xml sidecar next to the reprojected hillshade before that file is
            // passed to addHillshades.
            String hillshadeReprojectedXmlFile = hillshadeReprojectedFile + ".aux.xml";
            if (File.Exists(hillshadeReprojectedXmlFile))
            {
                File.Delete(hillshadeReprojectedXmlFile);
            }

            raiseActionIndicationEvent("About merging the forest vector data", true);
            // The second argument selects features whose TIPO field equals it. Forests, lakes and
            // rivers come from polygon files and streams from arc files. mergeShapeTiles returns
            // null when no tile holds features of that TIPO.
            String forestShapeMergedFile = mergeShapeTiles(SHAPE_PATTERN_POLYGON, "2.07.04", "Forests");

            raiseActionIndicationEvent("About merging the lakes vector data", true);
            String lakesShapesMergedFile = mergeShapeTiles(SHAPE_PATTERN_POLYGON, "2.03.02", "Lakes");

            raiseActionIndicationEvent("About merging the rivers vector data", true);
            String riversShapesMergedFile = mergeShapeTiles(SHAPE_PATTERN_POLYGON, "2.03.01", "Rivers");

            raiseActionIndicationEvent("About merging the streams vector data", true);
            String streamsShapesMergedFile = mergeShapeTiles(SHAPE_PATTERN_L_ARC, "1.03.01", "Streams");

            // First composite: the RGB map, followed by lake and river polygons burnt with the
            // same three band values, merged in this list order.
            rasterList.Clear();
            rasterList.Add(geotiffFile);

            raiseActionIndicationEvent("About rasterizing the lakes polygons", true);
            rasterList.Add(rasterizePolygons(lakesShapesMergedFile, new Double[] { 148, 248, 248 }));

            raiseActionIndicationEvent("About rasterizing the rivers polygons", true);
            rasterList.Add(rasterizePolygons(riversShapesMergedFile, new Double[] { 148, 248, 248 }));

            raiseActionIndicationEvent("About merging the polygon data into the topographic raster map", true);
            // Produces {map}_WithPolygons.tif in Intermediate.
            String coloredFileName = mergeRasters(rasterList.ToArray(), "WithPolygons");

            rasterList.Clear();
            rasterList.Add(coloredFileName);

            raiseActionIndicationEvent("About rasterizing the streams", true);
            // Streams use thickness 2, so they are rasterized at double the pixel size and come
            // out wider. Shores and forest borders use thickness 1. Only the R, G and B bytes of
            // each colour are used.
            rasterList.Add(rasterizeLines(streamsShapesMergedFile, 2, Color.FromArgb(0x0A0908)));
            raiseActionIndicationEvent("About rasterizing the lake shores", true);
            rasterList.Add(rasterizeLines(lakesShapesMergedFile, 1, Color.FromArgb(0x0A0908)));
            raiseActionIndicationEvent("About rasterizing the river shores", true);
            rasterList.Add(rasterizeLines(riversShapesMergedFile, 1, Color.FromArgb(0x0A0908)));
            raiseActionIndicationEvent("About rasterizing the forest borders", true);
            rasterList.Add(rasterizeLines(forestShapeMergedFile, 1, Color.FromArgb(0x389838)));

            raiseActionIndicationEvent("About merging the line data into the topographic raster map", true);
            // Produces {map}_WithPolygonsAndLines.tif, which toJp2 then converts to a .jp2 of the
            // same base name.
            coloredFileName = mergeRasters(rasterList.ToArray(), "WithPolygonsAndLines");

            coloredFileName = toJp2(coloredFileName);

            raiseActionIndicationEvent("About rasterizing the forest polygons", true);
            String mask = forestShapeMergedFile;
            // Forest polygons are burnt with the single value 100 to form the mask that is given
            // to ForestTool together with the map.
            String forestRasterizedFile = toJp2(rasterizePolygons(mask, new[] { 100.0 }));

            raiseActionIndicationEvent("About merging the forests into the topographic raster map", true);
            coloredFileName = addForests(coloredFileName, forestRasterizedFile);

            raiseActionIndicationEvent("About adding hillshades to the topographic raster map", true);
            // Hillshading is the last step. Its output is the only file written to the working
            // directory root, and addOutputFile registers it as the tool's result.
            coloredFileName = addHillshades(coloredFileName, hillshadeReprojectedFile);

            addOutputFile(coloredFileName);

            return 0;
        }

        /// <summary>
        /// Works in two stages, each skipped when its file exists: contours are traced in the
        /// source projection, then reprojected and clipped to the box. For interval 10 the files
        /// are Contour_Lines_EPSG32632_10.shp and then Contour_Lines_10.shp.
        /// </summary>
        private String createContourLines(String inputFile, Int32 contourInterval)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            String contourMergedShapeFile = String.Format(@"{0}\{1}\Contour_Lines_{2}.shp",
                    _workingDir, INTERMEDIATE_SUBDIR, contourInterval);
            if (File.Exists(contourMergedShapeFile))
            {
                return contourMergedShapeFile;
            }

            String contourShape32632File = String.Format(@"{0}\{1}\Contour_Lines_EPSG32632_{2}.shp",
                    _workingDir, INTERMEDIATE_SUBDIR, contourInterval);

            Int32 returnCode;
            if (!File.Exists(contourShape32632File))
            {
                returnCode = gdalIface.gdalContour(1, "ele", false, null, contourInterval, 0,
                        null, inputFile, contourShape32632File);
                if (returnCode != 0)
                {
                    throw new Exception(String.Format("createContourLines(): Problems for file {0}", inputFile));
                }
            }

            // The extent is computed in the source projection because it is passed together with
            // the source code to ogr2ogr, which clips the input before the result is reprojected.
            Double minHorizontal = 0, minVertical = 0, maxHorizontal = 0, maxVertical = 0;
            getExtent(out minHorizontal, out minVertical, out maxHorizontal, out maxVertical, SOURCE_EPSG);

            returnCode = gdalIface.ogr2ogr(SOURCE_EPSG, _targetEpsg, true,
                    minHorizontal, minVertical, maxHorizontal, maxVertical,
                    null, GDALTypes.LayerType.NONE, contourShape32632File, contourMergedShapeFile, null);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("createContourLines(): Can't reproject! mergedShape={0}",
                        contourShape32632File));
            }

            return contourMergedShapeFile;
        }

        /// <summary>
        /// The output keeps the input's base name with the JP2ECW extension in Intermediate. For
        /// example, Forests_Polygons.tif becomes Forests_Polygons.jp2, and an existing output makes
        /// this a no-op.
        /// </summary>
        private String toJp2(String inputFile)
        {
            GDALTypes.RasterFormat jp2Format = GDALTypes.RasterFormat.JP2ECW;
            String jp2Extension = GDALTypes.getRasterFormatExtension(jp2Format);
            String jp2File = String.Format(@"{0}\{1}\{2}.{3}", _workingDir,
                        INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(inputFile), jp2Extension);
            if (File.Exists(jp2File))
            {
                return jp2File;
            }

            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            Int32 returnCode = gdalIface.gdalTranslate(_targetEpsg, inputFile, null, new Double[] { 0 }, 0, 0, 0, 0,
                    jp2Format, jp2File, false, GDALTypes.ColorTable.DEFAULT);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("toJp2(): Problems for file {0}", inputFile));
            }

            return jp2File;
        }

        /// <summary>
        /// Burns the layer named after the shapefile's base name into a byte GeoTIFF covering the
        /// target extent at the target pixel size, using colors as burn values. "Lakes.shp" becomes
        /// Lakes_Polygons.tif. An existing output is returned unchanged.
        /// </summary>
        private String rasterizePolygons(String shapeFile, Double[] colors)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            GDALTypes.RasterFormat rasterFormat = GDALTypes.RasterFormat.GEOTIFF;
            String rasterExtension = GDALTypes.getRasterFormatExtension(rasterFormat);
            String rasterPolygonsFile = String.Format(@"{0}\{1}\{2}_Polygons.{3}", _workingDir,
                    INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(shapeFile), rasterExtension);
            Int32 returnCode;
            if (!File.Exists(rasterPolygonsFile))
            {
                Double minHorizontal = 0, minVertical = 0, maxHorizontal = 0, maxVertical = 0;
                getExtent(out minHorizontal, out minVertical, out maxHorizontal, out maxVertical, _targetEpsg);

                returnCode = gdalIface.gdalRasterize(
                        _targetEpsg,
                        null,
                        true,
                        colors,
                        new Double[] { 0 },
                        null,
                        Path.GetFileNameWithoutExtension(shapeFile),
                        _targetPixelSize,
                        _targetPixelSize,
                        minHorizontal,
                        minVertical,
                        maxHorizontal,
                        maxVertical,
                        shapeFile,
                        rasterFormat,
                        GDALTypes.OutputType.Byte,
                        rasterPolygonsFile);
                if (returnCode != 0)
                {
                    throw new Exception(String.Format(
                            "rasterizePolygons(): Can't rasterize shape file! shapeFile_Lines={0}", shapeFile));
                }
            }

            return rasterPolygonsFile;
        }

        /// <summary>
        /// Converts the features to line strings in {name}_Lines.shp, so polygons contribute only
        /// their outlines. It rasterizes the lines at thickness × pixel size, and for thickness
        /// above 1 it warps the result back to the target pixel size with nearest neighbour.
        /// </summary>
        private String rasterizeLines(String shapeFile, Int32 thickness, Color color)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            String shapeFile_Lines = String.Format(@"{0}\{1}\{2}_Lines.shp",
                    _workingDir, INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(shapeFile));
            Int32 returnCode;
            if (!File.Exists(shapeFile_Lines))
            {
                returnCode = gdalIface.ogr2ogr(0, 0, true, 0, 0, 0, 0, null, GDALTypes.LayerType.LINESTRING,
                        shapeFile, shapeFile_Lines, null);
                if (returnCode != 0)
                {
                    throw new Exception(String.Format("rasterizeLines(): Can't convert to only lines! shapeFile={0}",
                            shapeFile));
                }
            }

            GDALTypes.RasterFormat rasterFormat = GDALTypes.RasterFormat.GEOTIFF;
            String rasterExtension = GDALTypes.getRasterFormatExtension(rasterFormat);
            String rasterFile = String.Format(@"{0}\{1}\{2}.{3}",
                    _workingDir, INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(shapeFile_Lines), rasterExtension);
            if (!File.Exists(rasterFile))
            {
                // With thickness 2 and a pixel size of 1.25 the cell size is 2.5 m. After the warp
                // back to 1.25 m, each burnt cell covers 2×2 target pixels, which widens the line.
                Double cellSize = thickness * _targetPixelSize;

                Double minHorizontal = 0, minVertical = 0, maxHorizontal = 0, maxVertical = 0;
                getExtent(out minHorizontal, out minVertical, out maxHorizontal, out maxVertical, _targetEpsg);

                returnCode = gdalIface.gdalRasterize(
                               _targetEpsg,
                               null,
                               true,
                               new double[] { color.R, color.G, color.B },
                               new Double[] { 0 },
                               null,
                               Path.GetFileNameWithoutExtension(shapeFile_Lines),
                               cellSize,
                               cellSize,
                               minHorizontal,
                               minVertical,
                               maxHorizontal,
                               maxVertical,
                               shapeFile_Lines,
                               rasterFormat,
                               GDALTypes.OutputType.Byte,
                               rasterFile);
                if (returnCode != 0)
                {
                    throw new Exception(String.Format(
                            "rasterizeLines(): Can't rasterize shape file! shapeFile_Lines={0}", shapeFile_Lines));
                }
            }

            // With thickness 1 the raster already has the target pixel size, so no resampling is
            // needed and the unresampled file is returned.
            if (thickness == 1)
            {
                return rasterFile;
            }

            String rasterResampledFile = String.Format(@"{0}\{1}\{2}_Resampled.tif",
                    _workingDir, INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(shapeFile_Lines));
            if (!File.Exists(rasterResampledFile))
            {
                returnCode = gdalIface.gdalWarp(_targetEpsg, _targetEpsg, null, new Double[] { 0 }, 0, false, false,
                        GDALTypes.ResamplingAlgorithm.NEAR, 0, 0, 0, 0,
                        rasterFile, _targetPixelSize, _targetPixelSize,
                        GDALTypes.RasterFormat.GEOTIFF, rasterResampledFile, false);
                if (returnCode != 0)
                {
                    throw new Exception(String.Format("rasterizeLines(): Problems to warp! rasterResampled={0}",
                            rasterResampledFile));
                }
            }

            return rasterResampledFile;
        }

        /// <summary>
        /// Stacks the input rasters, in array order, into a VRT clipped to the target extent, then
        /// writes that VRT to {map}_{suffix}.tif. Only an existing final file short-circuits this
        /// method.
        /// </summary>
        private String mergeRasters(String[] inputFiles, String suffix)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            GDALTypes.RasterFormat rasterFormat = GDALTypes.RasterFormat.GEOTIFF;
            String rasterExtension = GDALTypes.getRasterFormatExtension(rasterFormat);

            String colorMergedFile = String.Format(@"{0}\{1}\{2}_{3}.{4}",
                    _workingDir, INTERMEDIATE_SUBDIR, _mapName, suffix, rasterExtension);
            if (File.Exists(colorMergedFile))
            {
                return colorMergedFile;
            }

            Double minHorizontal = 0, minVertical = 0, maxHorizontal = 0, maxVertical = 0;
            getExtent(out minHorizontal, out minVertical, out maxHorizontal, out maxVertical, _targetEpsg);

            String vrtFile = String.Format(@"{0}\{1}\{2}_{3}.vrt", _workingDir, INTERMEDIATE_SUBDIR, _mapName,
                    suffix, rasterExtension);
            // An old VRT is deleted rather than reused, so a rebuild always reflects the current
            // input list.
            if (File.Exists(vrtFile))
            {
                File.Delete(vrtFile);
            }
            Int32 returnCode = gdalIface.gdalMerge_virtualRaster(0, false, _targetEpsg, null, inputFiles,
                    minHorizontal, minVertical, maxHorizontal, maxVertical,
                    GDALTypes.RasterFormat.VRT, vrtFile, false);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("merge(): Problems to build vrt raster! rasterMergedVrt={0}", vrtFile));
            }

            returnCode = gdalIface.gdalTranslate(0, vrtFile, null, rasterFormat, colorMergedFile,
                    false, GDALTypes.ColorTable.DEFAULT);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("merge(): Problems to translate vrt raster! vs={0}",
                        colorMergedFile));
            }

            return colorMergedFile;
        }

        /// <summary>
        /// Copies features with the given TIPO from every vector tile matching the pattern into one
        /// temporary shapefile, then clips and reprojects it into Intermediate/{outputName}.shp.
        /// For example, "Forests" with "2.07.04" uses Vector_10K/Forests_Merged_2.07.04.shp. It
        /// throws when no tile matches the pattern and returns null when nothing was merged.
        /// </summary>
        private String mergeShapeTiles(String inputShapePattern, String tipoAttribute, String outputName)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            
            String outputShapeFile = String.Format(@"{0}\{1}\{2}.shp",
                    _workingDir, INTERMEDIATE_SUBDIR, outputName);
            if (File.Exists(outputShapeFile))
            {
                return outputShapeFile;
            }

            String vectorDir = Path.Combine(_workingDir, VECTOR_SUBDIR);
            String[] inputShapeFiles = Directory.GetFiles(vectorDir, inputShapePattern);
            
            if (inputShapeFiles.Length == 0)
            {
                throw new Exception(String.Format("mergeShape(): No shape files found for inputShapePattern={0}",
                        inputShapePattern));
            }

            String mergedFile = String.Format(@"{0}\{1}_Merged_{2}.shp", vectorDir, outputName, tipoAttribute);
            // The temporary file is removed first, because otherwise the appends below would add
            // the same features again on a rerun.
            if (File.Exists(mergedFile))
            {
                File.Delete(mergedFile);
            }

            for (Int32 i = 0; i < inputShapeFiles.Length; i++)
            {
                String inputShapeFile = inputShapeFiles[i];
                String tmpOutputLayer;
                // The first ogr2ogr call that writes creates the merged file with no layer name.
                // Later calls pass its layer name so their features are appended to it.
                if (File.Exists(mergedFile))
                {
                    tmpOutputLayer = Path.GetFileNameWithoutExtension(mergedFile);
                }
                else
                {
                    tmpOutputLayer = null;
                }

                Int32 returnCode = gdalIface.ogr2ogr(0, 0, true, 0, 0, 0, 0, String.Format("TIPO='{0}'", tipoAttribute),
                        GDALTypes.LayerType.NONE, inputShapeFile, mergedFile, tmpOutputLayer);

                if (returnCode != 0)
                {
                    throw new Exception(String.Format("mergeShape(): Can't append! inputShapeFile={0}," +
                            " tipoAttribute={1}, i={2}", inputShapeFile, tipoAttribute, i));
                }
            }

            if (!File.Exists(mergedFile))
            {
                _logger.WarnFormat("mergeShape(): No info found for tipoAttribute={0}", tipoAttribute);
                return null;
            }

            Double minHorizontal = 0, minVertical = 0, maxHorizontal = 0, maxVertical = 0;
            // The box is transformed into the source projection because the merged tiles are still
            // in the source projection when they are clipped.
            getExtent(out minHorizontal, out minVertical, out maxHorizontal, out maxVertical, SOURCE_EPSG);

            Int32 returnCode2 = gdalIface.ogr2ogr(SOURCE_EPSG, _targetEpsg, true,
                    minHorizontal, minVertical, maxHorizontal, maxVertical,
                    null, GDALTypes.LayerType.NONE, mergedFile, outputShapeFile, null);
            if (returnCode2 != 0)
            {
                throw new Exception(String.Format("mergeShape(): Can't reproject! mergedShape={0}", mergedFile));
            }

            return outputShapeFile;
        }

        /// <summary>
        /// Runs two translations. The first writes {name}.tif with the value array { 0 }. The
        /// second writes {name}_RGB.tif with the value array { 255 } and ColorTable.RGB. An
        /// existing intermediate .tif is reused, but the second pass reruns whenever the _RGB file
        /// is missing.
        /// </summary>
        private String toGeotiff(String inputFile)
        {
            GDALTypes.RasterFormat geotiffFormat = GDALTypes.RasterFormat.GEOTIFF;
            String geotiffExtension = GDALTypes.getRasterFormatExtension(geotiffFormat);
            String geotiffFile = String.Format(@"{0}\{1}\{2}_RGB.{3}", _workingDir,
                    INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(inputFile), geotiffExtension);
            if (File.Exists(geotiffFile))
            {
                return geotiffFile;
            }

            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            String tmpFile = String.Format(@"{0}\{1}\{2}.{3}", _workingDir,
                    INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(inputFile), geotiffExtension);
            if (!File.Exists(tmpFile))
            {
                Int32 returnCode1 = gdalIface.gdalTranslate(_targetEpsg, inputFile, null, new Double[] { 0 }, 0, 0, 0, 0,
                        geotiffFormat, tmpFile, false, GDALTypes.ColorTable.DEFAULT);
                if (returnCode1 != 0)
                {
                    throw new Exception(String.Format("toGeotiff(): Problems for file {0}", inputFile));
                }
            }

            Int32 returnCode = gdalIface.gdalTranslate(_targetEpsg, tmpFile, null, new Double[] { 255 }, 0, 0, 0, 0,
                    geotiffFormat, geotiffFile, false, GDALTypes.ColorTable.RGB);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("toGeotiff(): Problems for file {0}", tmpFile));
            }

            return geotiffFile;
        }

        /// <summary>
        /// Delegates to ForestTool, passing this tool's action handler and no progress handler, and
        /// writes {topo}_WithForests.jp2 in Intermediate.
        /// </summary>
        private String addForests(String topoFile, String forestFile)
        {
            String forestTopoFile = String.Format(@"{0}\{1}\{2}_WithForests.jp2",
                    _workingDir, INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(topoFile));
            if (File.Exists(forestTopoFile))
            {
                return forestTopoFile;
            }

            ForestTool forestTool = new ForestTool(raiseActionIndicationEvent, null);

            Int32 returnCode = forestTool.execute(topoFile, forestFile, forestTopoFile, 100, 100, 60, 240);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("addForests(): Problems for file {0}", forestTopoFile));
            }
            return forestTopoFile;
        }

        private String addHillshades(String colorFile, String hillshadeFile)
        {
            // The final map is written as .ecw when the target is EPSG_CODE_GOOGLE_MAPS and as
            // .jp2 otherwise.
            String extension = _targetEpsg == EPSG_CODE_GOOGLE_MAPS ? "ecw" : "jp2";

            String hillshadeColorFile = String.Format(@"{0}\{1}.{2}",
                    _workingDir, _mapName, extension);
            if (File.Exists(hillshadeColorFile))
            {
                return hillshadeColorFile;
            }

            HillshaderTool hillshader = new HillshaderTool(raiseActionIndicationEvent, null);

            Int32 returnCode = hillshader.execute(colorFile, hillshadeFile, hillshadeColorFile, _targetEpsg);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("addHillshades(): Problems for file {0}", hillshadeColorFile));
            }
            return hillshadeColorFile;
        }

        /// <summary>
        /// Warps directly from the source projection to targetEpsg into {name}_Reprojected.tif with
        /// GDAL, without clipping to the box.
        /// </summary>
        private String reprojectDirect(String inputFile, Int32 targetEpsg, Double pixelSize,
                GDALTypes.ResamplingAlgorithm resamplingAlgorithm)
        {
            String reprojectedFile = String.Format(@"{0}\{1}\{2}_Reprojected.tif", _workingDir,
                INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(inputFile));
            if (File.Exists(reprojectedFile))
            {
                return reprojectedFile;
            }

            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            Int32 returnCode = gdalIface.gdalWarp(SOURCE_EPSG, targetEpsg, null, null, 0, false, false,
                    resamplingAlgorithm, 0, 0, 0, 0,
                    inputFile, pixelSize, pixelSize,
                    GDALTypes.RasterFormat.GEOTIFF, reprojectedFile, false);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("rasterizeLines(): Problems to warp! rasterResampled={0}", inputFile));
            }

            return reprojectedFile;
        }

        /// <summary>
        /// Uses WarpEcwTool with the WGS84 box, so the result is clipped to the requested area, and
        /// writes {name}_Reprojected.jp2 in Intermediate.
        /// </summary>
        private String reproject(String inputFile, Int32 targetEpsg, Double pixelSize,
                GDALTypes.ResamplingAlgorithm resamplingAlgorithm)
        {
            String reprojectedFile = String.Format(@"{0}\{1}\{2}_Reprojected.jp2", _workingDir,
                INTERMEDIATE_SUBDIR, Path.GetFileNameWithoutExtension(inputFile));
            if (File.Exists(reprojectedFile))
            {
                return reprojectedFile;
            }

            WarpEcwTool warpTool = new WarpEcwTool(raiseActionIndicationEvent, null);

            Int32 returnCode = warpTool.execute(inputFile, SOURCE_EPSG, 0, reprojectedFile,
                    targetEpsg, pixelSize, resamplingAlgorithm, _ulx, _uly, _lrx, _lry);
            if (returnCode != 0)
            {
                throw new Exception(String.Format("reproject(): Problems for file {0}", inputFile));
            }

            return reprojectedFile;
        }

        /// <summary>
        /// Transforms the lower-right corner into maxHorizontal and minVertical, and the upper-left
        /// corner into minHorizontal and maxVertical, in the given EPSG projection. The out
        /// parameters are declared in the order min/max horizontal, then min/max vertical. An
        /// all-zero box yields four zeros without any transformation.
        /// </summary>
        private void getExtent(out Double minHorizontal, out Double maxHorizontal,
                out Double minVertical, out Double maxVertical, Int32 epsg)
        {
            if ((_ulx == 0) && (_uly == 0) && (_lrx == 0) && (_lry == 0))
            {
                minHorizontal = 0;
                maxHorizontal = 0;
                minVertical = 0;
                maxVertical = 0;
                return;
            }

            Double transformedX = _lrx;
            Double transformedY = _lry;
            Double z = 0;

            if (!DotNetProj4.Proj4.transform_degree(DotNetProj4.Proj4.WORLD_GEODETIC_SYSTEM, epsg,
                    ref transformedX, ref transformedY, ref z))
            {
                throw new Exception("getEcwFile(): Can't transform lower left");
            }

            maxHorizontal = transformedX;
            minVertical = transformedY;

            transformedX = _ulx;
            transformedY = _uly;
            z = 0;

            if (!DotNetProj4.Proj4.transform_degree(DotNetProj4.Proj4.WORLD_GEODETIC_SYSTEM, epsg,
                    ref transformedX, ref transformedY, ref z))
            {
                throw new Exception("getEcwFile(): Can't transform upper right");
            }

            minHorizontal = transformedX;
            maxVertical = transformedY;
        }

        /// <summary>
        /// Rejects the input when any corner lies outside longitude 6.6–9.25 or latitude
        /// 44.05–46.5. The comparisons are strict, so boundary values pass, and the default box
        /// 8.25–8.40 / 45.95–46.05 is accepted.
        /// </summary>
        private Boolean verifyExtremes()
        {
            const Double X_MIN = 6.6;
            const Double X_MAX = 9.25;
            const Double Y_MIN = 44.05;
            const Double Y_MAX = 46.5;

            if ((_ulx < X_MIN) || (_lrx < X_MIN))
            {
                _logger.ErrorFormat("verifyExtremes(): An x value is maller then {0}", X_MIN);
                return false;
            }

            if ((_ulx > X_MAX) || (_lrx > X_MAX))
            {
                _logger.ErrorFormat("verifyExtremes(): An x value is larger then {0}", X_MAX);
                return false;
            }

            if ((_uly < Y_MIN) || (_lry < Y_MIN))
            {
                _logger.ErrorFormat("verifyExtremes(): An y value is maller then {0}", Y_MIN);
                return false;
            }

            if ((_uly > Y_MAX) || (_lry > Y_MAX))
            {
                _logger.ErrorFormat("verifyExtremes(): An y value is larger then {0}", Y_MAX);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks, in order, the working directory, the box shape, the coordinate ranges, the cache
        /// directory and its three subdirectories. The subdirectories must already exist because
        /// download writes into them without creating them.
        /// </summary>
        private Boolean verifyArguments()
        {
            if (!verifyDir(_workingDir))
            {
                return false;
            }

            if (!verifyExtent(_ulx, _uly, _lrx, _lry))
            {
                return false;
            }

            if (!verifyExtremes())
            {
                return false;
            }

            if (!verifyDir(_geoDataDir))
            {
                return false;
            }

            if (!verifyDir(Path.Combine(_geoDataDir, VECTOR_SUBDIR)))
            {
                return false;
            }

            if (!verifyDir(Path.Combine(_geoDataDir, RASTER_SUBDIR)))
            {
                return false;
            }

            if (!verifyDir(Path.Combine(_geoDataDir, DEM10_SUBDIR)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For each major tile it fetches one vector zip and one DEM zip, plus 16 map zips with
        /// subtile numbers 10 to 160 in steps of 10. Each category is fetched only when its file
        /// count differs from the expected one, and downloadTile skips files already cached.
        /// </summary>
        private void download()
        {
            Boolean vectorsDownloaded = (Directory.GetFiles(Path.Combine(_geoDataDir, VECTOR_SUBDIR)).Length
                    == NUMBER_MAJOR_TILES);

            Boolean dem10Downloaded = (Directory.GetFiles(Path.Combine(_geoDataDir, DEM10_SUBDIR)).Length
                    == NUMBER_MAJOR_TILES);

            Boolean rastersDownloaded = (Directory.GetFiles(Path.Combine(_geoDataDir, RASTER_SUBDIR)).Length
                    == NUMBER_MINOR_TILES);

            if (vectorsDownloaded && dem10Downloaded && rastersDownloaded)
            {
                return;
            }

            foreach (Int32 tileNumber in _tileNumberingScheme.getMajorTileNumberList())
            {
                String uri;
                String fileName;

                if (!vectorsDownloaded)
                {
                    uri = String.Format("http://www.regione.piemonte.it/risorseApplicative/GEOSCA/CTRN50/" +
                            "CTRN50_f{0:D3}.zip", tileNumber);
                    fileName = String.Format(@"{0}\{1}\CTRN50_f{2:D3}.zip", _geoDataDir, VECTOR_SUBDIR, tileNumber);
                    downloadTile(uri, fileName);
                }

                if (!dem10Downloaded)
                {
                    uri = String.Format("http://www.regione.piemonte.it/risorseApplicative/GEOSCA/DTM10/" +
                            "DTM10_f{0:D3}.zip", tileNumber);
                    fileName = String.Format(@"{0}\{1}\DTM10_f{2:D3}.zip", _geoDataDir, DEM10_SUBDIR, tileNumber);
                    downloadTile(uri, fileName);
                }

                if (!rastersDownloaded)
                {
                    for (Int32 subTileNumber = 10; subTileNumber <= 160; subTileNumber += 10)
                    {
                        uri = String.Format("http://www.regione.piemonte.it/risorseApplicative/GEOSCA/CTR/" +
                                "CTR_s{0:D3}{1:D3}.zip", tileNumber, subTileNumber);
                        // Both numbers are zero-padded to three digits, so major tile 5 with
                        // subtile 20 gives CTR_s005020.zip.
                        fileName = String.Format(@"{0}\{1}\CTR_s{2:D3}{3:D3}.zip",
                                _geoDataDir, RASTER_SUBDIR, tileNumber, subTileNumber);
                        downloadTile(uri, fileName);
                    }
                }
            }
        }

        /// <summary>
        /// Downloads a single file unless it already exists. Nothing is rethrown, so a failed tile
        /// never stops processing. A 404 response is not logged at all, other web errors are logged
        /// as warnings, and any other exception is logged as an error.
        /// </summary>
        private void downloadTile(String uri, String fileName)
        {
            WebClient client = new WebClient();
            if (File.Exists(fileName))
            {
                return;
            }

            try
            {
                client.DownloadFile(uri, fileName);
                _logger.InfoFormat("downloadTile(): Downloaded successfully the file {0}", fileName);
            }
            catch (WebException e)
            {
                HttpWebResponse webResponse = e.Response as HttpWebResponse;
                if ((webResponse == null) || (webResponse.StatusCode != HttpStatusCode.NotFound))
                {
                    _logger.WarnFormat("downloadTile(): Problems to download file {0} because {1}",
                            fileName, e.Message);
                }
            }
            catch (Exception e)
            {
                String message = e.ToString();
                _logger.ErrorFormat("downloadTile(): Problems to download file {0}. Exception={1}",
                        fileName, message);
            }
        }

        /// <summary>
        /// Finds the major tile offsets of the south-west corner (ulx, lry) and the north-east
        /// corner (lrx, uly). It then visits every offset pair between them inclusively and
        /// extracts 16 map zips, one DEM zip and one vector zip per major tile. If a minimum offset
        /// exceeds its maximum, nothing is extracted.
        /// </summary>
        private void unzip()
        {
            Int32 minMajorXOffset = 0;
            Int32 minMajorYOffset = 0;
            _tileNumberingScheme.getMajorOffset(_ulx, _lry, out minMajorXOffset, out minMajorYOffset);

            Int32 maxMajorXOffset = 0;
            Int32 maxMajorYOffset = 0;
            _tileNumberingScheme.getMajorOffset(_lrx, _uly, out maxMajorXOffset, out maxMajorYOffset);
            
            // For example, corners falling in offsets (2,3) and (3,3) visit two major tiles, which
            // means 32 map zips, 2 DEM zips and 2 vector zips.
            for (Int32 majorOffsetY = minMajorYOffset; majorOffsetY <= maxMajorYOffset; majorOffsetY++)
            {
                for (Int32 majorOffsetX = minMajorXOffset; majorOffsetX <= maxMajorXOffset; majorOffsetX++)
                {
                    for (Int32 minorTileNumber = 1; minorTileNumber <= 16; minorTileNumber++)
                    {
                        String rasterFileName = _tileNumberingScheme.getRasterFileName(majorOffsetX, majorOffsetY, minorTileNumber);
                        unzip(rasterFileName, RASTER_SUBDIR, new String[] { ".tif", ".tfw" });
                    }

                    String demFileName = _tileNumberingScheme.getDemFileName(majorOffsetX, majorOffsetY);
                    unzip(demFileName, DEM10_SUBDIR, new String[] { ".asc" });

                    String vectorFileName = _tileNumberingScheme.getVectorFileName(majorOffsetX, majorOffsetY);
                    unzip(vectorFileName, VECTOR_SUBDIR, new String[] { "l_arc.", "_polygon." });
                }
            }
        }

        /// <summary>
        /// Writes its outputs next to the input DEM, so they land in Intermediate beside the merged
        /// DEM. The hillshade is first computed as GeoTIFF and then converted to JP2ECW, and each
        /// stage is skipped when its file exists.
        /// </summary>
        private String calculateHillshades(String inputFile)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            String hillshadesJp2File = String.Format("{0}\\{1}_Hillshades.jp2", Path.GetDirectoryName(inputFile),
                    Path.GetFileNameWithoutExtension(inputFile));
            if (File.Exists(hillshadesJp2File))
            {
                return hillshadesJp2File;
            }
            String hillshadesTiffFile = String.Format("{0}\\{1}_Hillshades.tif", Path.GetDirectoryName(inputFile),
                    Path.GetFileNameWithoutExtension(inputFile));
            if (!File.Exists(hillshadesTiffFile))
            {
                Int32 returnCode = gdalIface.gdaldemHillshade(SOURCE_EPSG, 1, 1, 315, 45, inputFile, GDALTypes.RasterFormat.GEOTIFF, hillshadesTiffFile);
                if (returnCode != 0)
                {
                    throw new Exception(String.Format("calculateHillshades(): Failed for file {0}", inputFile));
                }
            }

            Int32 returnCode2 = gdalIface.gdalTranslate(SOURCE_EPSG, hillshadesTiffFile, null, GDALTypes.RasterFormat.JP2ECW, hillshadesJp2File, false, GDALTypes.ColorTable.DEFAULT);
            if (returnCode2 != 0)
            {
                throw new Exception(String.Format("calculateHillshades(): Failed for file {0}", hillshadesJp2File));
            }

            return hillshadesJp2File;
        }

        /// <summary>
        /// Splits the path pattern into directory and wildcard and returns null when no file
        /// matches, which process treats as the map being unavailable. Otherwise it builds
        /// {mapName}.vrt, using the pattern itself as source, and then {mapName}.jp2 in
        /// Intermediate.
        /// </summary>
        private String mergeRasterTiles(String scheme, String mapName, Double pixelSize)
        {
            GDALInterface gdalIface = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            String directory = Path.GetDirectoryName(scheme);
            String pattern = Path.GetFileName(scheme);
            
            String[] fileNames = Directory.GetFiles(directory, pattern);
            if (fileNames.Length == 0)
            {
                return null;
            }

            String mergeVrtFile = String.Format(@"{0}\{1}\{2}.vrt", _workingDir,
                    INTERMEDIATE_SUBDIR, mapName);
            // Unlike mergeRasters, an existing VRT is reused here. A VRT built from an earlier set
            // of tiles would therefore still be used after new tiles are extracted.
            if (!File.Exists(mergeVrtFile))
            {
                Int32 returnCode1 = gdalIface.gdalMerge_virtualRaster(pixelSize, false, SOURCE_EPSG,
                        new Double[] { 0 }, new String[] { scheme }, 0, 0, 0, 0, GDALTypes.RasterFormat.VRT,
                        mergeVrtFile, false);
                if (returnCode1 != 0)
                {
                    throw new Exception(String.Format("merge(): Failed for file {0}", mergeVrtFile));
                }
            }

            String mergeJp2File = String.Format(@"{0}\{1}\{2}.jp2", _workingDir,
                    INTERMEDIATE_SUBDIR, mapName);
            if (!File.Exists(mergeJp2File))
            {
                Int32 returnCode2 = gdalIface.gdalTranslate(SOURCE_EPSG, mergeVrtFile, null, GDALTypes.RasterFormat.JP2ECW,
                        mergeJp2File, false, GDALTypes.ColorTable.DEFAULT);
                if (returnCode2 != 0)
                {
                    throw new Exception(String.Format("merge(): Failed for file {0}", mergeJp2File));
                }
            }
            return mergeJp2File;
        }
    }
}
