/*
 * Builds a hillshade raster for a longitude/latitude box from zipped ASCII elevation tiles and
 * converts it into a final raster in the EPSG_CODE_GOOGLE_MAPS projection. process only fixes five
 * file names in the working directory and calls translateHillshades, which heads a chain. Each
 * step returns early if its own output file exists and otherwise first calls the step before it:
 * translate calls warpHillshades, which calls buildHillshades, which calls mergeDem, which may
 * call getAsciiFiles. getAsciiFiles unpacks the tiles and deletes those outside the box, and the
 * last step removes the .asc files again. Every GDAL error throws, and execute turns exceptions
 * into an error exit code.
 */
using System;
using System.IO;
using log4net;
using SelnoVel.DotNetProj4;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.MapGenerators;
using System.ComponentModel.DataAnnotations;

namespace SelnoVel.GeoTools
{
    // Expects 5 zip files (DEM30*.zip) holding the 30 m ArcView ASCII raster format.
    public class EcuadorHillshadesTool: BaseTool
    {
        #region private members
        private const string TOOL_COMMAND_LINE = "/createEcuadorHillshades";
        private static readonly ILog _logger =  LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Paths of the intermediate and final rasters, set by process; each file doubles as a
        /// marker that lets its step be skipped on a later run.
        /// </summary>
        private string _virtualDem;
        private string _mergedDem;
        private string _mergedHillshades;
        private string _warpedMergedHillshades;
        private string _translatedWarpedMergedHillshades;

        private string _demDir;
        private string _workingDir;
        private string _rasterName;
        /// <summary>
        /// Box in degrees: ulx and lrx are longitudes, uly and lry latitudes; verifyArguments
        /// requires ulx &lt; lrx and lry &lt; uly.
        /// </summary>
        private double _ulx;
        private double _uly;
        private double _lrx;
        private double _lry;
        #endregion
        #region public methods
        //====================================================
        public EcuadorHillshadesTool( ActionIndicationDelegate     onActionIndicationHandler,
                                    ProgressIndicationDelegate    onProgressIndicationHandler):
            base(onActionIndicationHandler, onProgressIndicationHandler)

        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        //====================================================
        public int execute( string demDir,
                            string workingDir,
                            string rasterName,
                            double ulx,
                            double uly,
                            double lrx,
                            double lry)


        {
            executionStarted();

            _demDir = demDir;
            _workingDir = workingDir;
            _rasterName = rasterName;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;

            if (verifyArguments() == false)
            {
                return (int)EXIT_CODE.INPUT_PARAMETERS_CORRUPT;
            }

            try
            {
                return process();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return (int)EXIT_CODE.UNKNOWN_PROBLEM_OCCURED;
            }
        }
        #endregion

        #region private methods
        //====================================================
        private int process()
        {
            // Example: working directory W and raster name R give the final file
            // W\R_translatedWarpedMergedHillshades.ecw.
            _virtualDem = String.Format(@"{0}\{1}_virtualDem.vrt", _workingDir, _rasterName);
            _mergedDem = String.Format(@"{0}\{1}_mergedDem.tif", _workingDir, _rasterName);
            _mergedHillshades = String.Format(@"{0}\{1}_mergedHillshades.tif", _workingDir, _rasterName);
            _warpedMergedHillshades = String.Format(@"{0}\{1}_warpedMergedHillshades.pci", _workingDir, _rasterName);
            _translatedWarpedMergedHillshades = String.Format(@"{0}\{1}_translatedWarpedMergedHillshades.ecw", _workingDir, _rasterName);

            
            translateHillshades();

            return (int)EXIT_CODE.SUCCESS;
        }

        //====================================================
        private void translateHillshades()
        {
            // An existing final file ends the run at once, skipping every earlier step and the
            // .asc clean-up. To rebuild from scratch, the intermediate files must be deleted as
            // well, since each step checks only its own output.
            if(File.Exists(_translatedWarpedMergedHillshades) == true)
            {
                return;
            }

            warpHillshades();
            GDALInterface gdalProvider = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            // Converts the warped PCIDSK file into the ECW result in the EPSG_CODE_GOOGLE_MAPS
            // projection.
            int err = gdalProvider.gdalTranslate(EPSG_CODE_GOOGLE_MAPS, _warpedMergedHillshades, null, GDALTypes.RasterFormat.ECW, _translatedWarpedMergedHillshades, true, GDALTypes.ColorTable.DEFAULT);
            if (err != (int)GDALTypes.ErrorCode.ERROR_NONE)
            {
                throw new Exception(String.Format("translateHillshades(): Failed to generate file {0}", _translatedWarpedMergedHillshades));
            }

            // Removes the side file written next to the ECW result.
            string auxFile = _translatedWarpedMergedHillshades + ".aux.xml";
            if(File.Exists(auxFile) == true)
            {
                File.Delete(auxFile);
            }

            // Deletes every .asc file in the working directory, not only those this run extracted.
            string[] ascFiles = Directory.GetFiles(_workingDir, "*.asc");
            foreach(string f in ascFiles)
            {
                File.Delete(f);
            }
        }

        //====================================================
        private void warpHillshades()
        {
            if(File.Exists(_warpedMergedHillshades) == true)
            {
                return;
            }

            buildHillshades();

            GDALInterface gdalProvider = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            // 20037508.342789244 / (2^15 · 256) = 20037508.342789244 / 8388608 ≈ 2.3887, doubled
            // on the next line to ≈ 4.7773; the warp uses it for both the x and y resolution.
            double pixelScale = 20037508.342789244 / (Math.Pow(2, 15) * 256);
            pixelScale *= 2;
            // Warps the hillshades from 24877 to EPSG_CODE_GOOGLE_MAPS with cubic resampling into
            // a PCIDSK file.
            int err = gdalProvider.gdalWarp(24877, EPSG_CODE_GOOGLE_MAPS, null, null, 0, false, false, GDALTypes.ResamplingAlgorithm.CUBIC, 0.0, 0.0, 0.0, 0.0, 
                                _mergedHillshades, pixelScale, pixelScale, GDALTypes.RasterFormat.PCIDSK, _warpedMergedHillshades, false);
            
            if (err != (int)GDALTypes.ErrorCode.ERROR_NONE)
            {
                throw new Exception(String.Format("resampleHillshades(): Failed to generate file {0}", _warpedMergedHillshades));
            }


        }
        //====================================================
        private void buildHillshades()
        {
            if(File.Exists(_mergedHillshades) == true)
            {
                return;
            }
            mergeDem();

            GDALInterface gdalProvider = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
            int err =gdalProvider.gdaldemHillshade(24877, 1, 1, 315, 45, _mergedDem, GDALTypes.RasterFormat.GEOTIFF, _mergedHillshades);
            if (err != (int)GDALTypes.ErrorCode.ERROR_NONE)
            {
                throw new Exception(String.Format("buildHillshades(): Failed to generate file {0}", _mergedHillshades));
            }

        }
        //====================================================
        private void mergeDem()
        {
            if(File.Exists(_mergedDem) == true)
            {
                return;
            }
            int err;
            GDALInterface gdalProvider = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

            // The virtual raster is kept between runs, so the zips are unpacked only when it is
            // missing; otherwise the GeoTIFF is rebuilt straight from it.
            if(File.Exists(_virtualDem) == false)
            {
                getAsciiFiles();

                string[] ascFiles = Directory.GetFiles(_workingDir, "*.asc");
                // Merges every .asc file now in the working directory, including any left from
                // earlier runs, into one virtual raster.
                err = gdalProvider.gdalMerge_virtualRaster(0, false, 24877, null, ascFiles, 0, 0, 0, 0, GDALTypes.RasterFormat.VRT, _virtualDem, true);
                if (err != (int)GDALTypes.ErrorCode.ERROR_NONE)
                {
                    throw new Exception(String.Format("mergeDem(): Failed to generate file {0}", _virtualDem));
                }
            }
            err = gdalProvider.gdalTranslate(24877, _virtualDem, null, GDALTypes.RasterFormat.GEOTIFF, _mergedDem, false, GDALTypes.ColorTable.DEFAULT);
            if (err != (int)GDALTypes.ErrorCode.ERROR_NONE)
            {
                throw new Exception(String.Format("mergeDem(): Failed to generate file {0}", _mergedDem));
            }
        }


        //====================================================
        private bool verifyArguments()
        {
            try 
            {
                if(Directory.Exists(_demDir)== false)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but the dem directory {0} doesn't exist", _demDir);
                    return false;
                }
                if(Directory.Exists(_workingDir)== false)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but the working directory {0} doesn't exist", _workingDir);
                    return false;
                }

                // Equal values are rejected too, so the box always has a positive width and
                // height.
                if(_lrx <= _ulx)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but lrx must be bigger then ulx");
                    return false;
                }

                if(_uly <= _lry)
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but uly must be bigger then lry");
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

        /// <summary>
        /// Transforms the point from the given code to 4248 with Proj4 and scales the result by
        /// 180/π to degrees before comparing it with the box; points on the edges count as inside.
        /// </summary>
        private bool isCoordinateInArea(double x, double y, int epsg)
        {
            double lon = x;
            double lat = y;
            double height = 0;
            if(Proj4.transform(epsg, 4248, ref lon, ref lat, ref height) == false)
            {
                throw new Exception("isCoordinateInArea(): Can't transform coordinate");
            }

            lon = lon *(180/Math.PI);
            lat = lat *(180/Math.PI);

            if(lon < _ulx || lon > _lrx)
            {
                return false;
            }
            if(lat < _lry || lat > _uly)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tests the tile's four corners, starting at the lower-left cell corner (center minus half
        /// a cell), then moving up by nrows cells, right by ncols and down again. Example:
        /// xllcenter 1000 and cellsize 30 give x0 = 985. Any corner inside the box counts as
        /// overlap.
        /// </summary>
        private bool isOverlapping(string fullPathAsciiFile)
        {
            double x0, y0;
            ArcViewAsciiRaster avr = new ArcViewAsciiRaster(fullPathAsciiFile, 24877);
            x0 = avr.xllcenter - avr.cellsize/2;
            y0 = avr.yllcenter - avr.cellsize/2;
            if(isCoordinateInArea(x0, y0, 24877))
            {
                return true;
            }
            y0 += avr.cellsize * avr.nrows;
            if(isCoordinateInArea(x0, y0, 24877))
            {
                return true;
            }
            x0 += avr.cellsize * avr.ncols; 
            if(isCoordinateInArea(x0, y0, 24877))
            {
                return true;
            }
            y0 -= avr.cellsize * avr.nrows;
            if(isCoordinateInArea(x0, y0, 24877))
            {
                return true;
            }

            // An area inside the tile holds none of its corners, but the tile holds the area's.
            double lon = _ulx * Math.PI / 180, lat = _uly * Math.PI / 180, height = 0;
            // Converts the box's upper-left corner from degrees to radians and transforms it into
            // the tile's coordinates.
            if(Proj4.transform(4248, 24877, ref lon, ref lat, ref height) == false)
            {
                throw new Exception("isOverlapping(): Can't transform coordinate");
            }
            // x0 and y0 now hold the tile's right and bottom edges, so this checks whether that
            // corner lies within the tile's extent.
            return lon >= x0 - avr.cellsize * avr.ncols && lon <= x0 && lat >= y0 && lat <= y0 + avr.cellsize * avr.nrows;
        }

        //====================================================
        private void getAsciiFiles()
        {
            // Exactly five zip files matching DEM30*.zip must be present; any other count aborts
            // the run.
            string[] zipFiles = System.IO.Directory.GetFiles(_demDir, "DEM30*.zip");
            if(zipFiles == null || zipFiles.Length != 5)
            {
                throw new Exception("getAsciiFiles(): Didn't find 30 m ArcView ASCII raster format zip files of Ecuador");
            }

            foreach(string zf in zipFiles)
            {
                SelnoVel.Utils.Unzip unzip = new SelnoVel.Utils.Unzip(zf);
                string[] extractedFiles = unzip.GetFiles();
                if(extractedFiles == null)
                {
                    throw new Exception(String.Format("getAsciiFiles(): There are no files in the zip file {0}", zf));
                }
                
                foreach(string ef in extractedFiles)
                {
                    // An older copy at the target path is deleted first, so the extraction writes
                    // a fresh file.
                    string destAsciiRasterFile = Path.Combine(_workingDir, ef);

                    // delete any existing ascii rasters in the working dir:
                    if(File.Exists(destAsciiRasterFile))
                    {
                        File.Delete(destAsciiRasterFile);
                    }

                    if(unzip.Extract(ef, _workingDir) == true)
                    {
                        // Is the just extracted ascii raster overlapping to our boundaries? If not we delete it ...
                        if(isOverlapping(destAsciiRasterFile) == false)
                        {
                            // Tiles outside the box are removed right away, so only overlapping
                            // tiles are left for mergeDem.
                            File.Delete(destAsciiRasterFile);
                        }
                    } 
                    else 
                    {
                        throw new Exception(String.Format("getAsciiFiles(): Couldn't extract the file {0} from the zip file {1}", ef , zf));
                    }
                }
            }
        }
        #endregion
    }
}
