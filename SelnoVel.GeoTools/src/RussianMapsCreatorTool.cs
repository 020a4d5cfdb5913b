/*
 * Builds a hillshaded raster map for a geographic extent by chaining four other tools. process
 * downloads map sheets of the chosen scale, which are expected as GIF files in the working
 * directory, and georeferences them. It then computes hillshades for the same extent from
 * elevation data and merges the georeferenced map with the hillshade into one ECW named after the
 * map. Inputs for later steps are picked from earlier tools' output lists by extension and name
 * tag. A pixel size derived from the scale is shared by the georeferencing and hillshade steps. A
 * step returning a non-OK code ends the run with that code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using SelnoVel.Utils;
using log4net;

namespace SelnoVel.GeoTools
{
    public class RussianMapsCreatorTool : BaseTool
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/russianMapCreatorTool";

        [Display(Description = "Working dir, where all resulting files will be placed.", GroupName = "Directory")]
        private string _workingDir = @"D:\Secure\GPS\Projekte\Greece\Lakonikos";
        
        [Display(Description = "Name of the map to be created.")]
        private string _mapName = "Lakonikos";
        
        [Display(Description = "Directory where geo data gets cached for future use.", GroupName = "Directory")]
        private string _geoDataDir = @"D:\Map";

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

        [Display(Description = "The DEM  height values get multiplied with this factor before the hillshading is created.")]
        private double _verticalExageration = 2.0;

        /// <summary>
        /// Passed unchanged to the hillshade tool, which applies the sign rule from the
        /// description.
        /// </summary>
        [Display(Description = "Horizontal resampling factor: Positive value lead to down-sampling of the DEM to (90 m * value). Negative values lead to up-sampling of the DEM to (90 m / -value)")]
        private int _horizontalResampling = 1;


        public RussianMapsCreatorTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        [Display(Description = "Downloads russian military maps (of the Scale 1:50K, 1:100K, 1:200K or 1:500K), automatically georeferences them and finally adds hillshades to the maps.")]
        public int execute(string geoDataDir, string workingDir, string mapName, double ulx, double uly, double lrx, double lry, RussianMapScalesEnum scale,
            double verticalExageration, int horizontalResampling)
        {
            executionStarted();
            _geoDataDir = geoDataDir;
            _workingDir = workingDir;
            _mapName = mapName;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;
            _scale = scale;
            _verticalExageration = verticalExageration;
            _horizontalResampling = horizontalResampling;

            if (verifyArguments() == false)
            {
                return (int)ExitCode.ERROR_INVALID_ARGUMENTS;
            }
            try
            {
                int retVal = process();
                return retVal;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception {0} ocurred!", ex.ToString());
                return (int)ExitCode.ERROR_OTHER;
            }
        }

        private int process()
        {
            int retVal = 0;
            // Four steps in total. The counter advances after each tool returns, even when that
            // tool failed, and only then is the return code checked.
            _totalStepNumber = 4;
            _currentStepNumber = 0;
            raiseProgressIndicationEvent();

            // Step 1: //
            RussianMapsDownloadTool russianMapsDownloadTool = new RussianMapsDownloadTool(raiseActionIndicationEvent, null);
            // The sheet tool gets the RUSSIAN_MAPS_SUBDIR folder under the geo data directory as
            // its first argument and the working directory as its second.
            retVal = russianMapsDownloadTool.execute(
                Path.Combine(_geoDataDir, BaseTool.RUSSIAN_MAPS_SUBDIR),
                _workingDir,
                _mapName,
                _ulx,
                _uly,
                _lrx,
                _lry,
                _scale
                );
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != (int)ExitCode.OK) { return retVal; }

            // A download that reports success but leaves no GIF files in the working directory
            // ends the run with ERROR_EMPTY_RESULT.
            string[] sourceFiles = Directory.GetFiles(_workingDir, "*.gif");
            if (sourceFiles.Length == 0) { return (int)ExitCode.ERROR_EMPTY_RESULT; }
            double pixelSize = calculatePixelSize(_scale);

            // Step 2: //
            GeoreferencingTool georeferencingTool = new GeoreferencingTool(raiseActionIndicationEvent, null);
            // Georeferences the GIF files in the working directory, using the pixel size computed
            // from the scale.
            retVal = georeferencingTool.execute(4284, 4284, _workingDir, "gif", _mapName, pixelSize);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != (int)ExitCode.OK) { return retVal; }

            IList<String> mapFiles = georeferencingTool.getOutputFiles();
            // The georeferenced map is the first ECW whose name contains the 900913 tag. If no
            // file matches, getFile throws and execute reports ERROR_OTHER.
            string mapFile = getFile(mapFiles, "ecw", "900913");

            // Step 3: //
            SrtmHillshadesTool hillshadesTool = new SrtmHillshadesTool(raiseActionIndicationEvent, null);
            // Hillshades go to a Hillshades subfolder of the working directory and use the same
            // extent and pixel size as the map step, in the EPSG_CODE_GOOGLE_MAPS projection.
            retVal = hillshadesTool.execute(
                Path.Combine(_geoDataDir, BaseTool.DEM_SUBDIR),
                Path.Combine(_workingDir, "Hillshades"),
                _mapName,
                _ulx,
                _uly,
                _lrx,
                _lry,
                EPSG_CODE_GOOGLE_MAPS,
                pixelSize,
                _verticalExageration,
                _horizontalResampling,
                SrtmHillshadesTool.DemResolution.ARCSEC3_M90);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != (int)ExitCode.OK) { return retVal; }

            IList<String> hillshadeFiles = hillshadesTool.getOutputFiles();
            // An empty tag matches every name, so the first ECW in the hillshade output list is
            // taken.
            string hillshadeFile = getFile(hillshadeFiles, "ecw", "");

            // Step 4: //
            string outFile = String.Format (@"{0}\{1}.ecw",
                _workingDir,
                _mapName);
            HillshaderTool hillshaderTool = new HillshaderTool(raiseActionIndicationEvent, null);
            retVal = hillshaderTool.execute(mapFile, hillshadeFile, outFile, 0);
            raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
            if (retVal != (int)ExitCode.OK) { return retVal; }
            // Only the merged file is registered as this tool's output; intermediate files stay on
            // disk but are not listed.
            addOutputFile(outFile);

            return (int)ExitCode.OK;
        }

        private string getFile(IList<String> files, string extension, string containsTagInName)
        {
            // Returns the first match in list order. The extension is compared without its dot and
            // ignoring case, while the tag test on the file name is case-sensitive.
            foreach (string file in files) //filter file list
            {
                _logger.InfoFormat("getFile(): file = {0}", file);
                string fileName = Path.GetFileNameWithoutExtension(file);
                string fileExtension = Path.GetExtension(file);
                fileExtension = fileExtension.Replace(".", "");
                if ((String.Compare(fileExtension, extension, StringComparison.OrdinalIgnoreCase) == 0) &&
                    (fileName.Contains(containsTagInName)))
                {
                    return file;
                }
            }
            throw new Exception(String.Format("getFile(): Couldn't find a file with extension {0} and tag {1}",
                extension, containsTagInName));
        }

        private double calculatePixelSize(RussianMapScalesEnum scale)
        {
            ZoomLevelEnum zoomLevel = calculateZoomLevel(scale);
            // Each zoom level halves the pixel size. If the zoom enum's value is 15, the divisor
            // is 2^14 * 256 = 4194304 and the result is about 4.777; one level lower doubles it.
            double pixelSize = 20037508.342789244 / (Math.Pow(2, (int)zoomLevel - 1) * 256);
            return pixelSize;
        }

        private ZoomLevelEnum calculateZoomLevel(RussianMapScalesEnum scale)
        {
            // 1:50K maps to the ZOOM15 level, 1:100K to ZOOM14, 1:200K to ZOOM13 and 1:500K to
            // ZOOM12; any other scale value throws.
            if (scale == RussianMapScalesEnum.SCALE_1_TO_050K)
            {
                return ZoomLevelEnum.ZOOM15_SCALE_1_TO_000040000;
            }
            else if (scale == RussianMapScalesEnum.SCALE_1_TO_100K)
            {
                return ZoomLevelEnum.ZOOM14_SCALE_1_TO_000080000;
            }
            else if (scale == RussianMapScalesEnum.SCALE_1_TO_200K)
            {
                return ZoomLevelEnum.ZOOM13_SCALE_1_TO_000160000;
            }
            else if (scale == RussianMapScalesEnum.SCALE_1_TO_500K)
            {
                return ZoomLevelEnum.ZOOM12_SCALE_1_TO_000320000;
            }
            throw new Exception(String.Format("calculateZoomLevel(): Unknown scale = {0}", (int)scale));
        }

        private bool verifyArguments()
        {
            // Checks stop at the first failure, and the extent is tested with the corner values
            // exactly as passed in.
            if (verifyDir(_workingDir) == false) { return false; }
            if (verifyDir(_geoDataDir) == false) { return false; }
            if (verifyExtent(_ulx, _uly, _lrx, _lry) == false) { return false; }

            return true;
        }
    }
}
