/*
 * Turns a directory of ECW or JP2 raster files, one per zoom level, into a tiled map for a chosen
 * mobile app. MapComposition describes that source to a map generator: it holds one selected layer
 * per zoom level found by MapSourceDescriptor, fixed 256×256 output tiles, and an extent taken
 * from the source. EcwToMobileTool.process walks the layers from last to first, opens each level's
 * file as a tile cache, and feeds it to a single generator created on the first layer. The tool is
 * also the IMap that the generator reports progress to, and it turns those reports into progress
 * and action events.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using log4net;
using SelnoVel.DotNetEcwLib;
using SelnoVel.Interfaces;
using SelnoVel.MapGenerators;
using SelnoVel.Globals;
using SelnoVel.Utils;

namespace SelnoVel.GeoTools
{
    public class MapComposition : IMapComposition
    {
        private MapSourceDescriptor _singleMapSourceDescriptor;

        private MapCompositionLayer[] _mapCompositionLayers;

        private MapGeneratorDescriptor _mapGeneratorDescriptor;

        private string _outputName;

        public IMapSourceDescriptor selectedMapSourceObject
        {
            get
            {
                return _singleMapSourceDescriptor;
            }
        }

        public IMapCompositionLayer[] layers
        {
            get
            {
                return _mapCompositionLayers;
            }
        }

        /// <summary>
        /// All four extent properties read the source descriptor's extremes, so the composition
        /// covers the whole source extent.
        /// </summary>
        public double lonUpperLeft
        {
            get
            {
                return _singleMapSourceDescriptor.lonUpperLeftExtreme;
            }
        }

        public double latUpperLeft
        {
            get
            {
                return _singleMapSourceDescriptor.latUpperLeftExtreme;
            }
        }

        public double lonLowerRight
        {
            get
            {
                return _singleMapSourceDescriptor.lonLowerRightExtreme;
            }
        }

        public double latLowerRight
        {
            get
            {
                return _singleMapSourceDescriptor.latLowerRightExtreme;
            }
        }

        public IMapGeneratorDescriptor selectedMapGeneratorObject
        {
            get
            {
                return _mapGeneratorDescriptor;
            }
        }

        public string outputName
        {
            get
            {
                return _outputName;
            }
        }

        public int xPixelOut
        {
            get
            {
                return 256;
            }
        }

        public int yPixelOut
        {
            get
            {
                return 256;
            }
        }


        /// <summary>
        /// The source descriptor is built first because the layers come from its zoom levels. Every
        /// layer starts selected and keeps its IZoomLevel as metadata, which the tool later uses to
        /// locate the raster file and to drive the generator.
        /// </summary>
        public MapComposition(string workingDir, string mapName, MapGeneratorDescriptor mapGeneratorDescriptor, int forceEpsg)
        {
            _outputName = mapName;
            _mapGeneratorDescriptor = mapGeneratorDescriptor;

            _singleMapSourceDescriptor = new MapSourceDescriptor(workingDir, mapName, mapGeneratorDescriptor,
                forceEpsg);

            IZoomLevel[] zoomLevels = _singleMapSourceDescriptor.availableZoomLevels;
            int zoomLevelCount = zoomLevels.Length;
            _mapCompositionLayers = new MapCompositionLayer[zoomLevelCount];
            for (int pos = 0; pos < zoomLevelCount; pos++)
            {
                _mapCompositionLayers[pos] = new MapCompositionLayer(zoomLevels[pos].mobacLevel);
                _mapCompositionLayers[pos].isSelected = true;
                _mapCompositionLayers[pos].metadata = zoomLevels[pos];
            }
        }
    }

    public class EcwToMobileTool : BaseTool, IMap
    {
        public enum MobileAppType
        {
            ORUXMAPS_ANDROID = 0,
            GALILEO_IPHONE = 1,
            NAVIMAP_WINPHONE = 2
        };

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/ecwToMobile";

        /// <summary>
        /// Rebuilt on each process call. _currentLayer keeps pointing at the last layer handled,
        /// and getActionPrefix reads it.
        /// </summary>
        private MapComposition _mapComposition;
        private IMapCompositionLayer _currentLayer;
        
        /// <summary>
        /// One generator serves all layers; it stays null until the first selected layer creates
        /// it.
        /// </summary>
        private Format _mapFormat;
        
        [Display(Description = "Working dir, where the ECW files are located.", GroupName = "Directory")]
        private string _workingDir = @"D:\Secure\GPS\Projekte\Italy\Elba";
        
        [Display(Description = "Name of the final GALILEO/ORUXMAPS map.")]
        private string _mapName = "Elba";
        
        /// <summary>
        /// Replaced in process by the descriptor that matches _mobileAppType.
        /// </summary>
        private MapGeneratorDescriptor _mapGeneratorDescriptor = MapGeneratorDescriptor.ORUXMAPS_MAP_GENERATOR_DESCRIPTOR;
        
        [Display(Description = "The desired output format GALILEO, ORUXMAPS or NMAVIMAP")]
        private MobileAppType _mobileAppType;
        
        [Display(Description = "An EPSG projection code, to be taken to overwrite the EPSG projection code derived from the ECW files")]
        private int _forceEpsg;

        /// <summary>
        /// Progress counters for the current step; startProgress resets them and updateProgress
        /// advances them.
        /// </summary>
        private int _totalNumber;
        private int _successfullNumber;
        private int _failedNumber;
        private double _percentDone;
        private int _successfullNumberStartTime;
        
        private DateTime _startTime;


        public EcwToMobileTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        [Display(Description = "Converts a pyramide of ECW raster maps to a ORUXMAPS or GALILEO compliant map.")]
        public int execute(string workingDir, string mapName, MobileAppType mobileAppType, int forceEpsg)
        {
            executionStarted();
            
            _workingDir = workingDir;
            _mapName = mapName;
            _mobileAppType = mobileAppType;
            _forceEpsg = forceEpsg;
            
           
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


        private ITileCache getCurrentTileCache(IZoomLevel currentZoomLevel)
        {
            // The zoom level's display name is used as the path of the raster file to open.
            string currentEcwFullFileName = currentZoomLevel.displayName;
            EcwFileReader currentEcwFileReader = EcwFileReader.Create(currentEcwFullFileName);

            ITileCache tileCache = new TileCache.EcwTileCache(currentEcwFileReader);
            tileCache.setZoomLevel(currentZoomLevel);
            return tileCache;
        }

        private int process()
        {
            _mapGeneratorDescriptor = getGeneratorDescriptor(_mobileAppType);

            _mapComposition = new MapComposition(_workingDir, _mapName, _mapGeneratorDescriptor, _forceEpsg);
            _mapFormat = null;

            int mapCompositionLayerCount = _mapComposition.layers.Length;
            for (int pos = 0; pos < mapCompositionLayerCount; pos++)
            {
                // Layers are taken from the end of the array backwards: with three layers the
                // order is index 2, then 1, then 0.
                _currentLayer = _mapComposition.layers[(mapCompositionLayerCount - 1) - pos];
                if (_currentLayer.isSelected == true)
                {
                    _logger.InfoFormat("process(): will create output: {0}, output format: \"{1}\", output name: \"{2}\"",
                        2,
                        _mapComposition.selectedMapGeneratorObject.displayName,
                        _mapComposition.outputName);

                    ITileCache tileCache = getCurrentTileCache(_currentLayer.metadata);
                    tileCache.setMapDescriptor(_mapComposition.selectedMapSourceObject);

                    // The generator is created once, with this tool as its IMap callback. Later
                    // layers only swap in their own tile cache, so any state the generator holds
                    // carries over between layers.
                    if (_mapFormat == null)
                    {
                        _mapFormat = _mapGeneratorDescriptor.createMapGenerator(
                            _mapComposition,
                            tileCache,
                            this);
                    }
                    else
                    {
                        _mapFormat.setTileCache(tileCache);
                    }

                    // processMap and afterProcessMap run only when beforeProcessMap accepts the
                    // layer; a rejected layer is skipped without error.
                    if (_mapFormat.beforeProcessMap(_currentLayer.metadata) == true)
                    {
                        _mapFormat.processMap(_currentLayer.metadata);

                        _mapFormat.afterProcessMap(_currentLayer.metadata);
                    }
                }
            }

            // Files the generator lists for display become the tool's outputs once all layers are
            // done.
            foreach (string fileNameForGui in _mapFormat.fileNamesForGui) { addOutputFile(fileNameForGui); }
            return (int)ExitCode.OK;
        }

        private MapGeneratorDescriptor getGeneratorDescriptor(MobileAppType mobileAppType)
        {
            // A value outside the three named members, such as (MobileAppType)3, falls through to
            // the exception, which execute turns into ERROR_OTHER.
            switch (mobileAppType)
            {
                case MobileAppType.ORUXMAPS_ANDROID:
                    return MapGeneratorDescriptor.ORUXMAPS_MAP_GENERATOR_DESCRIPTOR;
                case MobileAppType.GALILEO_IPHONE:
                    return MapGeneratorDescriptor.GALILEO_MAP_GENERATOR_DESCRIPTOR;
                case MobileAppType.NAVIMAP_WINPHONE:
                    return MapGeneratorDescriptor.NAVIMAP_MAP_GENERATOR_DESCRIPTOR;
            }
            throw new Exception("getGeneratorDescriptor(): Unsupported mobile app");
        }

        private bool verifyArguments()
        {
            if (Directory.Exists(_workingDir) == false)
            {
                _logger.ErrorFormat("verifyArguments(): Working dir {0} doesn't exist", _workingDir);
                return false;
            }

            // At least one .ecw or .jp2 file must be present; the combined pattern string is
            // handed to FileSystem.GetFilesInDirectory unchanged.
            string[] files = FileSystem.GetFilesInDirectory(_workingDir, "*.ecw|*.jp2");
            if ((files == null) || (files.Length == 0))
            {
                _logger.ErrorFormat("verifyArguments(): No ecw files found in dir {0}", _workingDir);
                return false;
            }

            if (_mapGeneratorDescriptor == null)
            {
                _logger.ErrorFormat("verifyArguments(): Unknown output format string");
                return false;
            }

            return true;
        }


        /// <summary>
        /// successfullNumberStartTime seeds the success count so that work already done counts
        /// toward progress: with total 200 and a start of 50 the initial percentage is 25. The
        /// percentage is computed in integer arithmetic before it is stored as a double.
        /// </summary>
        public void startProgress(int step, int total, int successfullNumberStartTime)
        {
            _startTime = DateTime.Now;
            _totalNumber = total;
            _successfullNumberStartTime = successfullNumberStartTime;
            _successfullNumber = _successfullNumberStartTime;
            _failedNumber = 0;
            _percentDone = (100 * (_successfullNumber + _failedNumber)) / _totalNumber;
            _logger.InfoFormat("startProgress(): The Step {0} is beginning. TotalNumber = {1}, SuccessfullNumber = {2}, FailedNumber = {3}",
                step,
                _totalNumber,
                _successfullNumber,
                _failedNumber);
        }

        public void updateProgress(int step, bool successfull)
        {
            if (successfull == true)
            {
                _successfullNumber++;
            }
            else
            {
                _failedNumber++;
            }
            // A progress event goes out on every call, but the log line and action text appear
            // only when the whole percentage rises. With total 300, calls 1 and 2 both give 0 and
            // call 3 gives 1, so there is one message per percent.
            double percentDone = (100 * (_successfullNumber + _failedNumber)) / _totalNumber;
            raiseProgressIndicationEvent(_successfullNumber + _failedNumber, _totalNumber);

            if (Math.Floor(percentDone) > Math.Floor(_percentDone))
            {
                _percentDone = percentDone;
                _logger.InfoFormat("updateProgress(): Performed {0} percent of the current layer", _percentDone);
                String actionDescription = String.Format("About converting a pyramide of ECW raster maps to a {0} compliant map. {1:F1} % done!",
                    _mobileAppType,
                    _percentDone);
                raiseActionIndicationEvent(actionDescription);
            }
        }

        public void stopProgress(int step)
        {
            _logger.InfoFormat("stopProgress(): The Step {0} is ending. TotalNumber = {1}, SuccessfullNumber = {2}, FailedNumber = {3}", 
                step,
                _totalNumber,
                _successfullNumber,
                _failedNumber);
        }



        /// <summary>
        /// The generator must not call this; every call throws.
        /// </summary>
        public void push(GlobalTypes.CallbackDelegate callback)
        {
            throw new Exception("Map.push shall nat be used!");
        }

        protected override string getActionPrefix()
        {
            // Before any layer is processed the base prefix is used; after that the prefix carries
            // the tool name and the current layer's zoom level in parentheses.
            if (_currentLayer == null)
            {
                return base.getActionPrefix();
            }
            else
            {
                return String.Format("{0}({1})",
                getToolName(),
                _currentLayer.mobacZoomLevel);
            }
        }
    }
}
