/*
 * Runs an avalanche risk evaluation of a set of tours as a command-line tool. execute copies its
 * twenty arguments into the fields, checks them, and runs process; any exception there becomes an
 * error exit code. process packs the numeric settings into one positional array, then prepares the
 * DEM, and then calls SwissDem.create, AvalancheInfo.create, SnowInfo.create and
 * RouteCollection.create in that order. It registers the result file of the route processing as
 * the tool's output. The DEM step reuses a hillshade raster in the working directory when one
 * exists and otherwise builds it with SrtmHillshadesTool. The field initializers are only
 * defaults, since execute overwrites every Display-annotated field.
 */
using System;
using System.IO;
using System.ComponentModel.DataAnnotations;
using log4net;
using SelnoVel.AvalancheRisk;

namespace SelnoVel.GeoTools
{
    /// <summary>
    /// When adding a setting, keep its Display field, its execute parameter, its assignment in
    /// execute and, for numeric settings, its entry in the settings array of process in step, since
    /// nothing links them by name.
    /// </summary>
    public class AvalancheRiskTool: BaseTool
    {

        #region private members
        private static readonly ILog _logger =  LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/avalancheRisk";

        [Display(Description = "Directory, where resulting files will be placed.", GroupName = "Directory")]
        private string _workingDir = @"D:\Secure\GPS\Projekte\Switzerland\AvalancheRisk";
        
        [Display(Description = "A directory, where downloaded SRTM digital elevation data are cached.", GroupName = "Directory")]
        private string _demDir = @"D:\Map\Dem\VFP";

        [Display(Description = "The shape file, that contains the tours to be evaluated.", GroupName = "File=shp")]
        private string _toursFile = @"D:\Secure\svn\SelnoVel\trunk\Data\TestData\AvalancheRiskTool\Zurich.shp";

        [Display(Description = "The file name of a specific avalanche info can be supplied. If empty, the most recent avalanche info gets fetched from the internet.", GroupName = "File=shp")]
        private string _avalancheInfoFile = "";

        [Display(Description = "Resampling distance to be applied to the tours.")]
        private double _routeResolution = 20;

        [Display(Description = "The parameters is used to find the most dangerous point in a slope (so called critical point). Doownhillzones get overjumped by maximally jumpFactor(5) * (routeResolution(20 m) = 100 m.")]
        private int _jumpFactor = 5;

        [Display(Description = "Core zone tolarance for the elevation value supplied by the avalanche info service. Example: If the zone starts above 1800 m, all elevations above 1600 m are gradually included to the core zone.")]
        private double _elevationTolerance = 200;

        [Display(Description = "Distance tolerance to be applied to danger districts. Example: We have district1 with \"considerable\" and district2 with \"moderate\". All tour points lying in district2, but within a distance lower then 3000 m from the distict1 receive a danger level between \"considerable\" and \"moderate\"")]
        private double _distanceTolerance = 3000;

        [Display(Description = "Core zone tolarance for the aspect value supplied by the avalanche info service. Example: If all northern aspects (-90°..+90°) are in the core zone, the core zone will be enlarged to  (-112.5°..+112.5°)")]
        private double _aspectTolerance = 22.5;

        [Display(Description = "Weight parameter used to define the most dangerous point ( so called critical point)  in a slope. The weight is given to the base angle from the current point to the potential critical point.")]
        private int _baseAngleWeight = 1;

        [Display(Description = "Weight parameter used to define the most dangerous point ( so called critical point) in a slope. The weight is given to the inclination angle of a potential critical point.")]
        private int _slopeInclinationWeight = 1;

        [Display(Description = "Average semaphore value (green: 0..1, orange: 1..2, red: 2..3) of the most dangerous 40 m of the tour. The value is significant for the most dangerous local zone (max).")]
        private double _maxDangerLength = 40;

        [Display(Description = "Average semaphore value (green: 0..1, orange: 1..2, red: 2..3) of the most dangerous 200 m of the tour. The value is significant for the most dangerous slope zone (average).")]
        private double _averageDangerLength = 200;

        [Display(Description = "Uphill critical  points search within n meters from the tour. The value applies for zone with danger level LOW (0..1.5)")]
        private double _seachDistanceAtDangerLevel1 = 0;

        [Display(Description = "Uphill critical  points search within n meters from the tour. The value applies for zone with danger level MODERATE (1.5..2.5)")]
        private double _seachDistanceAtDangerLevel2 = 25;

        [Display(Description = "Uphill critical  points search within n meters the tour. The value applies for zone with danger level CONSIDERABLE (2.5..3.5)")]
        private double _seachDistanceAtDangerLevel3 = 250;

        [Display(Description = "Uphill critical points search within n meters from the tour. The value applies for zone with danger level HIGH (3.5..5)")]
        private double _seachDistanceAtDangerLevel4 = 500;

        [Display(Description = "Downhill critical points search within n meters from the tour. The value applies for zones with an uphill search distance biger then 0")]
        private double _seachDistanceDownhill = 25;

        [Display(Description = "A filter value applied to the semaphore profile. Peaks smaller then 20 m get eliminated, as these danger zones are to small to be effectively dangerous.")]
        private double _filterLength = 20;

        [Display(Description = "A value to define, if we are on a ridge or not.")]
        private double _ridgeLevel = 100;
        #endregion

        #region public methods
        //====================================================
        public AvalancheRiskTool( ActionIndicationDelegate       onActionIndicationHandler,
                                ProgressIndicationDelegate    onProgressIndicationHandler):
            base(onActionIndicationHandler, onProgressIndicationHandler)

        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        //====================================================
        [Display(Description = "Description of what the tool is doing.")]
        public int execute( string workingDir, string demDir, string toursFile, string avalancheInfoFile, double routeResolution, int jumpFactor, double elevationTolerance, double distanceTolerance, double aspectTolerance, int baseAngleWeight, int slopeInclinationWeight, double maxDangerLength, double averageDangerLength, double seachDistanceAtDangerLevel1, double seachDistanceAtDangerLevel2, double seachDistanceAtDangerLevel3, double seachDistanceAtDangerLevel4, double seachDistanceDownhill, double filterLength, double ridgeLevel)

        {
            // Runs before the arguments are stored and checked, so it is also called for runs that
            // end with INPUT_PARAMETERS_CORRUPT.
            executionStarted();

            // process and createDemFile read only these fields, so every argument is copied before
            // they run; the fields keep these values after the call, even when verification fails.
            _workingDir = workingDir;
            _demDir = demDir;
            _toursFile = toursFile;
            _avalancheInfoFile = avalancheInfoFile;
            _routeResolution  = routeResolution;
            _jumpFactor = jumpFactor;
            _elevationTolerance = elevationTolerance;
            _distanceTolerance = distanceTolerance;
            _aspectTolerance = aspectTolerance;
            _baseAngleWeight = baseAngleWeight;
            _slopeInclinationWeight = slopeInclinationWeight;
            _maxDangerLength = maxDangerLength;
            _averageDangerLength = averageDangerLength;
            _seachDistanceAtDangerLevel1 = seachDistanceAtDangerLevel1;
            _seachDistanceAtDangerLevel2 = seachDistanceAtDangerLevel2;
            _seachDistanceAtDangerLevel3 = seachDistanceAtDangerLevel3;
            _seachDistanceAtDangerLevel4 = seachDistanceAtDangerLevel4;
            _seachDistanceDownhill = seachDistanceDownhill;
            _filterLength = filterLength;
            _ridgeLevel = ridgeLevel;

            // Only a null working directory is rejected; empty paths, missing files and odd
            // numbers pass here and are left to process, where any exception becomes
            // UNKNOWN_PROBLEM_OCCURED.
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
                // Failures of the DEM build, the risk model classes and the route processing all
                // land here; the full exception text with its stack trace goes to the log, and the
                // caller only gets the generic exit code.
                _logger.ErrorFormat("execute(): Exception {0} ocurred!", ex.ToString());
                return (int)EXIT_CODE.UNKNOWN_PROBLEM_OCCURED;
            }
        }
        #endregion

        #region private methods

        //====================================================
        private int process()
        {
            // The settings travel by position: every receiver gets this same array, so inserting
            // or reordering an entry shifts all later indices. Each value is boxed with its field
            // type, so _jumpFactor and the two weights arrive as int and the others as double.
            object[] settingArray = new object[]{
                            _routeResolution,                       // 0.
                            _jumpFactor,                            // 1.
                            _elevationTolerance,                    // 2.
                            _distanceTolerance,                     // 3.
                            _aspectTolerance,                       // 4.
                            _baseAngleWeight,                       // 5.
                            _slopeInclinationWeight,                // 6.
                            _maxDangerLength,                       // 7.
                            _averageDangerLength,                   // 8.
                            _seachDistanceAtDangerLevel1,           // 9.
                            _seachDistanceAtDangerLevel2,           // 10.
                            _seachDistanceAtDangerLevel3,           // 11.
                            _seachDistanceAtDangerLevel4,           // 12.
                            _seachDistanceDownhill,                 // 13.
                            _filterLength,                          // 14.
                            _ridgeLevel                         // 15.
                        };

            // the dem is a must have, so download it , if it does'nt exist, so the tool can run per se on autopilot
            string vfpDem = createDemFile();

            // create a SwissDem, if it does not exist:
            SwissDem.create(_workingDir, vfpDem, settingArray);

            // Runs after the DEM path has been prepared and SwissDem.create has run; an empty
            // _avalancheInfoFile is passed through unchanged.
            AvalancheInfo avalancheInfo = AvalancheInfo.create(_workingDir, _avalancheInfoFile, settingArray);

            // Must follow AvalancheInfo.create, since it takes the edition that call returned.
            SnowInfo.create(_workingDir, avalancheInfo.edition, settingArray);

            // The tours are loaded last, after all model data have been created; process on the
            // collection returns the path of the result file, which is registered as the tool's
            // output.
            RouteCollection routeCollection = RouteCollection.create(_workingDir, _toursFile, settingArray);
            string resultFile = routeCollection.process();


            addOutputFile(resultFile);

            // Reached only when no step threw.
            return (int)EXIT_CODE.SUCCESS;
        }

        /// <summary>
        /// Returns the path of the hillshade raster in the DEM subdirectory of the working
        /// directory and builds it only when that file is missing, so later runs reuse it. Example:
        /// working directory W, subdirectory S and name H give W\S\H_warpedMergedDem.tif.
        /// </summary>
        private string createDemFile()
        {
            string demDir = Path.Combine(_workingDir, SwissDem.DEM_SUBDIR);
            string hillshadeSrtmMw = String.Format(@"{0}\{1}_warpedMergedDem.tif", demDir, SwissDem.HILLSHADE_NAME);

            if(File.Exists(hillshadeSrtmMw) == true)
            {
                return hillshadeSrtmMw;
            }

            // Created without action or progress handlers; it reads from or caches into _demDir
            // and writes into the DEM subdirectory.
            SrtmHillshadesTool srtmTool = new SrtmHillshadesTool(null, null);

            // The numeric arguments are fixed constants, independent of the settings array, so
            // changing a tolerance or resolution setting does not change this raster.
            int res = srtmTool.execute(_demDir, demDir, SwissDem.HILLSHADE_NAME, 5.95, 47.82, 10.5, 45.8, 21781, 30, 2, 1, SrtmHillshadesTool.DemResolution.ARCSEC1_M30);
            // Any exit code other than SUCCESS aborts the whole run through this exception, which
            // execute catches.
            if(res != (int)EXIT_CODE.SUCCESS)
            {
                throw new Exception("createDem(): Couldn't create the DEM");
            }

            // After a successful run the expected path is returned without checking that the file
            // now exists.
            return hillshadeSrtmMw;
        }
        //====================================================
        private bool verifyArguments()
        {
            if(_workingDir == null)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
