/*
 * Base class for command-line geo tools that each expose a public method named execute and are
 * driven through reflection. A command line is matched by its first word, and the remaining words
 * are converted to the execute method's parameter types before the method is invoked and its boxed
 * int result is returned as a status code. Parameter descriptions, group names and default values
 * come from non-public instance fields named as an underscore plus the parameter name. While
 * running, a tool resets its step counters and output-file list with executionStarted, then
 * reports progress through two events supplied to the constructor.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using log4net;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools {

    public abstract class BaseTool {
        /// <summary>
        /// Each ERROR_ value is also an index into ERROR_STRINGS, so
        /// getErrorMessage(ERROR_DOWNLOAD) returns the entry at position 10.
        /// </summary>
        public const int ERROR_NONE = 0;
        public const int ERROR_PARAMETER_PARSING = 1;
        public const int ERROR_PARAMETER_VERIFICATION = 2;
        public const int ERROR_FILE_EXISTANCE = 3;
        public const int ERROR_EXCEPTION = 4;
        public const int ERROR_FILE_CURRUPT = 5;
        public const int ERROR_NO_OUTPUT = 6;
        public const int ERROR_DIFFERENT_PROJ = 7;
        public const int ERROR_DIFFERENT_CELLSIZE = 8;
        public const int ERROR_NO_OVERLAPPING = 9;
        public const int ERROR_DOWNLOAD = 10;
        public const int ERROR_EXTRACTION = 11;
        public const int ERROR_UNKNOWN = 12;
        public const int ERROR_EXTENT_TOO_SMALL_FOR_ZOOM = 13;
        public const int ERROR_COMMAND_DOESNT_EXIST = 14;
        public const int ERROR_TOOL_ABORTED = 15;
        public const int ERROR_MAP_NOT_AVAILABLE = 16;

        /// <summary>
        /// Lies above every ERROR_ value and past the end of ERROR_STRINGS, so getErrorMessage on
        /// any code from here up falls back to the generic numbered message.
        /// </summary>
        protected const int WARNING_START = 100;

        /// <summary>
        /// This enum and the four that follow only rename the shared ERROR_ integers, so a value
        /// cast to int matches the getErrorMessage index for that code.
        /// </summary>
        public enum ReturnCodes {
            SUCCESS = ERROR_NONE,
            ERROR_PARAMETER = ERROR_PARAMETER_VERIFICATION,
            ERROR_EXECUTION = ERROR_EXCEPTION,
            THREAD_ABORT = ERROR_TOOL_ABORTED
        }

        public enum EXIT_CODE {
            SUCCESS = ERROR_NONE,
            INPUT_PARAMETERS_CORRUPT = ERROR_PARAMETER_VERIFICATION,
            UNKNOWN_PROBLEM_OCCURED = ERROR_UNKNOWN
        }

        public enum ReturnCode {
            NoError = ERROR_NONE,
            BadInputParameter = ERROR_PARAMETER_VERIFICATION,
            SystemError = ERROR_EXCEPTION,
            InputFileProblem = ERROR_DIFFERENT_PROJ,
            CellSizeMismatch = ERROR_DIFFERENT_CELLSIZE,
            NoOverlap = ERROR_NO_OVERLAPPING
        }

        public enum ErrorCodes {
            OK = ERROR_NONE,
            WRONG_ARGUMENTS = ERROR_PARAMETER_VERIFICATION,
            EXECUTION_PROBLEM = ERROR_EXCEPTION
        }

        /// <summary>
        /// Several names share one value (OK and SUCCESS are both 0, HELP equals
        /// ERROR_INVALID_ARGUMENTS), so converting a value back to text may show a different name
        /// from the one the code used.
        /// </summary>
        public enum ExitCode {
            OK = ERROR_NONE,
            SUCCESS = ERROR_NONE,
            ERROR_INVALID_ARGUMENTS = ERROR_PARAMETER_VERIFICATION,
            HELP = ERROR_PARAMETER_VERIFICATION,
            ERROR_OTHER = ERROR_UNKNOWN,
            ERROR_DATA = ERROR_FILE_CURRUPT,
            ERROR_EMPTY_RESULT = ERROR_NO_OUTPUT,
            EXCEPTION = ERROR_EXCEPTION,
            REMOTE_SENSING_FAILED = ERROR_FILE_EXISTANCE
        }

        /// <summary>
        /// Positions must stay aligned with the ERROR_ constants 0 through 16; inserting or
        /// removing an entry shifts the message for every later code.
        /// </summary>
        private static readonly string[] ERROR_STRINGS = {
                                                             "Perfectly done",
                                                             "Problems to parse a parameter",
                                                             "A parameter has an invalid value",
                                                             "File or directory doensn't exist",
                                                             "An unknown exception ocurred",
                                                             "A file can not be read, as it is eventually corupt",
                                                             "An output  file supposed to be produced couldn't be created",
                                                             "Projections from different maps doesn't match",
                                                             "The cell size of different maps doesn't match",
                                                             "Two maps don't overlapp",
                                                             "Donwload error",
                                                             "Zip file extraction error",
                                                             "Unknown error",
                                                             "Extent is too small for the zoom",
                                                             "Command doesn't exist",
                                                             "Tool got aborted",
                                                             "Map is not available for the specified extent"
                                                         };

        /// <summary>
        /// Holds the arguments of the latest execute call; both execute overloads store them before
        /// invoking, so getParameters returns them while the tool is still running.
        /// </summary>
        protected object[] _parameters;

        // Each tool contributed with a reference to the files he produced
        private readonly List<string> _outputFiles = new List<string>();

        /// <summary>
        /// One logger shared by all tools, named after BaseTool itself rather than after the
        /// subclass.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public delegate void ActionIndicationDelegate(string currentActionMessage);

        public delegate void ProgressIndicationDelegate(int currentStepNumber, int totalStepNumber);

        public event ActionIndicationDelegate actionIndicationEvent;

        public event ProgressIndicationDelegate progressIndicationEvent;

        /// <summary>
        /// Either handler may be null, in which case that event simply starts with no subscriber.
        /// </summary>
        public BaseTool(ActionIndicationDelegate onActionIndicationHandler,
                        ProgressIndicationDelegate onProgressIndicationHandler) {
            if (onActionIndicationHandler != null)
                actionIndicationEvent += onActionIndicationHandler;

            if (onProgressIndicationHandler != null)
                progressIndicationEvent += onProgressIndicationHandler;
        }

        // Descriptions from http://wiki.openstreetmap.org/wiki/Zoom_levels
        public enum ZoomLevelEnum {
            /// <summary>
            /// Each enum value equals its zoom number, so casting a level to int yields the level
            /// used by getRecommendedContourInterval.
            /// </summary>
            ZOOM20_SCALE_1_TO_000000125 = 20,
            ZOOM19_SCALE_1_TO_000000250 = 19,
            ZOOM18_SCALE_1_TO_000005000 = 18, // about 5,000 w/ Mercator-Projection
            ZOOM17_SCALE_1_TO_000010000 = 17,
            ZOOM16_SCALE_1_TO_000020000 = 16,
            ZOOM15_SCALE_1_TO_000040000 = 15,
            ZOOM14_SCALE_1_TO_000080000 = 14,
            ZOOM13_SCALE_1_TO_000160000 = 13,
            ZOOM12_SCALE_1_TO_000320000 = 12,
            ZOOM11_SCALE_1_TO_000640000 = 11,
            ZOOM10_SCALE_1_TO_001280000 = 10,
            ZOOM09_SCALE_1_TO_002560000 = 9,
            ZOOM08_SCALE_1_TO_005120000 = 8,
            ZOOM07_SCALE_1_TO_010240000 = 7,
            ZOOM06_SCALE_1_TO_020480000 = 6,
            ZOOM05_SCALE_1_TO_040960000 = 5,
            ZOOM04_SCALE_1_TO_081920000 = 4,
            ZOOM03_SCALE_1_TO_163840000 = 3,
            ZOOM02_SCALE_1_TO_327680000 = 2,
            ZOOM01_SCALE_1_TO_655360000 = 1
        }

        public enum RussianMapScalesEnum {
            /// <summary>
            /// The value is the scale denominator in thousands, so SCALE_1_TO_100K is 100 for
            /// 1:100,000.
            /// </summary>
            SCALE_1_TO_050K = 50,
            SCALE_1_TO_100K = 100,
            SCALE_1_TO_200K = 200,
            SCALE_1_TO_500K = 500,
        }

        protected int getRecommendedContourInterval(int mobacZoomLevel) {
            // Position is 20 minus the zoom level: level 14 reads index 6 and gets 50, level 12
            // reads index 8 and gets 100, level 9 reads index 11 and gets 1000, and levels 4
            // through 8 read 0.
            int[] recommendedIntervals = { 20, 20, 20, 20, 20, 20, 50, 50, 100, 200, 500, 1000, 0, 0, 0, 0, 0 };
            // Levels below 4 return the coarsest entry, 0; levels above 20 the finest, 20.
            if (mobacZoomLevel < 4) {
                return recommendedIntervals[16];
            } else if (mobacZoomLevel > 20) {
                return recommendedIntervals[0];
            } else
                return recommendedIntervals[20 - mobacZoomLevel];
        }

        /// <summary>
        /// Scans the public methods of the runtime type and returns the first one named execute
        /// that reflection lists, or null if there is none; every other reflective helper here
        /// depends on this choice.
        /// </summary>
        public MethodInfo getExecuteMethodInfo() {
            MethodInfo[] infos = GetType().GetMethods();
            foreach (MethodInfo info in infos) {
                if (info.Name == "execute")
                    return info;
            }

            return null;
        }

        public object[] parseArguments(bool commandIncluded, string[] args)
        {
            // Every tool offers an execute method with the parameters needed
            // to execute the tool
            ParameterInfo[] paramInfos = getParameterInfos();

            // With commandIncluded set, args[0] is the command word and is skipped, so parameter i
            // is read from args[i + 1].
            int offset = commandIncluded ? 1 : 0;
            // The argument count must match the execute parameters exactly, plus one leading
            // command word when commandIncluded is true; any other count yields null rather than a
            // partial array.
            if (args.Length != paramInfos.Length + offset)
                return null;

            try
            {
                // The array length equals the execute parameter count, so it can be passed
                // straight to MethodInfo.Invoke.
                object[] parsedParameters = new object[args.Length - offset];
                for (int i = 0; i < paramInfos.Length; i++)
                {
                    // Enums are parsed by member name, int, byte and double by the invariant
                    // culture, and any other parameter type receives the raw string; for example
                    // execute(int, double) given "12" and "1.5" yields 12 and 1.5.
                    Type paramType = paramInfos[i].ParameterType;
                    if (paramType.IsEnum)
                        parsedParameters[i] = Enum.Parse(paramType, args[i + offset]);
                    else if (paramType == typeof(int))
                        parsedParameters[i] = Convert.ToInt32(args[i + offset], INVARIANT_CULTURE_INFO);
                    else if (paramType == typeof(byte))
                        parsedParameters[i] = Convert.ToByte(args[i + offset], INVARIANT_CULTURE_INFO);
                    else if (paramType == typeof(double))
                        parsedParameters[i] = Convert.ToDouble(args[i + offset], INVARIANT_CULTURE_INFO);
                    else
                        parsedParameters[i] = args[i + offset];
                }

                // Any conversion failure, such as "300" for a byte or an unknown enum name, lands
                // in the catch and turns the whole result into null.
                return parsedParameters;
            }
            catch (Exception)
            {
                // No way to process the string. The ecxeption is only there to
                // catch parsing errors!
                return null;
            }
        }

        // I need the static definition to allow the call within sub-classes
        public static string getErrorMessage(int result) {
            // Negative or too-large codes, for instance 100, produce the formatted fallback text
            // containing the number.
            if (result < ERROR_STRINGS.Length && result >= 0)
                return ERROR_STRINGS[result];

            return string.Format("An error with the following code happened: {0}", result);
        }

        protected void addOutputFile(string file) {
            _outputFiles.Add(file);
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers see later additions and the
        /// clearing done by executionStarted.
        /// </summary>
        virtual public IList<string> getOutputFiles() {
            return _outputFiles;
        }

        /// <summary>
        /// Expects the full command line including the command word; a wrong argument count or a
        /// failed conversion throws rather than returning an error code.
        /// </summary>
        public int execute(string[] args) {
            MethodInfo info = getExecuteMethodInfo();
            if (info == null)
                throw new Exception("execute(): Tool has no execute method!");

            object[] arg = parseArguments(true, args);
            if (arg == null)
                throw new Exception("execute(): Can't get the parameters");

            _parameters = arg;

            // The execute method has to return a boxed int, since the result is unboxed with a
            // direct cast.
            object result = info.Invoke(this, arg);
            return (int)result;
       }

        public int execute(object[] parameters) {
            ParameterInfo[] infos = getParameterInfos();
            // Reads parameters[i] for every execute parameter, so the array needs at least as many
            // entries as the method has parameters.
            for (int i = 0; i < infos.Length; i++) {
                _logger.InfoFormat("execute(): {0}.Parameter ({1}) = {2}", i, infos[i].Name, parameters[i]);
            }

            MethodInfo info = getExecuteMethodInfo();
            if (info == null)
                throw new Exception("execute(): Tool has no execute method!");

            _parameters = parameters;

            // Wall-clock timing around the reflective call only; the logged seconds exclude the
            // parameter logging above.
            DateTime toolStarted = DateTime.Now;
            object result = info.Invoke(this, parameters);
            DateTime toolEnded = DateTime.Now;
            TimeSpan elapsedTime = toolEnded.Subtract(toolStarted);
            _logger.InfoFormat("execute(): Needed {0} seconds to execute the command", elapsedTime.TotalSeconds);

            return (int)result;
        }

        public virtual object[] getParameters() {
            return _parameters;
        }

        /// <summary>
        /// True only when the first word equals _toolCommandLine ignoring case and the rest
        /// converts completely, so a right command with wrong argument types is reported as not
        /// handled.
        /// </summary>
        public bool handlesCommandLine(string[] args) {
            if (args == null || args.Length == 0)
                return false;

            // Subclasses have to assign _toolCommandLine before this is called, otherwise every
            // non-empty command line throws here.
            if (_toolCommandLine == null)
                throw new Exception("handlesCommandLine(): Tool has no cammand string defined");

            if (string.Compare(args[0], _toolCommandLine, StringComparison.OrdinalIgnoreCase) != 0) // ignore case
                return false;

            object[] arg = parseArguments(true, args);
            if (arg == null)
                return false;

            return true;
        }

        public void printCommandLine() {
            // Builds a usage line from the command word followed by each execute parameter name
            // separated by spaces.
            string commandLine = string.Format(">GeoToolsCmd {0} ", _toolCommandLine);
            ParameterInfo[] parameterInfos = null;
            MethodInfo methodInfo = getExecuteMethodInfo();
            if (methodInfo != null) {
                parameterInfos = methodInfo.GetParameters();
                if (parameterInfos != null) {
                    foreach (ParameterInfo paramInfo in parameterInfos) {
                        commandLine += paramInfo.Name;
                        commandLine += " ";
                    }
                }
            }

            _logger.Info(commandLine);

            commandLine = string.Format("Description: {0}", getMethodDescription());
            _logger.Info(commandLine);

            // The parameter list is logged only when there are at least two parameters; a
            // single-parameter tool shows just the usage and description lines.
            if (parameterInfos != null && parameterInfos.Length > 1) {
                _logger.Info("Parameters:");
                foreach (ParameterInfo paramInfo in parameterInfos) {
                    _logger.InfoFormat(" - {0}: {1}", paramInfo.Name, getParameterDescription(paramInfo.Name));
                }
            }

            _logger.Info("");
        }

        /// <summary>
        /// Uses the Description of the first DisplayAttribute on the execute method, falling back
        /// to the full type name when there is no method, attribute or non-empty description.
        /// </summary>
        public string getMethodDescription() {
            string description = GetType().ToString();
            MethodInfo methodInfo = getExecuteMethodInfo();
            if (methodInfo == null)
                return description;

            object[] attributes = methodInfo.GetCustomAttributes(typeof(DisplayAttribute), false);
            if (attributes == null || attributes.Length == 0)
                return description;

            DisplayAttribute displayAttribute = ((DisplayAttribute)attributes[0]);
            if (displayAttribute == null)
                return description;

            if (displayAttribute.Description == null || displayAttribute.Description == "")
                return description;

            return displayAttribute.Description;
        }

        public string getParameterDescription(string name) {
            // Parameter metadata lives on a non-public instance field named after the parameter,
            // so parameter "ulx" is described by field "_ulx"; a missing field or empty
            // description returns the name itself.
            string fieldName = "_" + name;

            FieldInfo fieldInfo = GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null)
                return name;

            object[] attributes = fieldInfo.GetCustomAttributes(typeof(DisplayAttribute), false);
            if (attributes == null || attributes.Length == 0)
                return name;

            DisplayAttribute displayAttribute = ((DisplayAttribute)attributes[0]);
            if (displayAttribute == null)
                return name;

            if (displayAttribute.Description == null || displayAttribute.Description == "")
                return name;

            return displayAttribute.Description;
        }

        /// <summary>
        /// Same field lookup as getParameterDescription, but reads the attribute's GroupName with
        /// the same fallback to the plain name.
        /// </summary>
        public string getParameterGroupName(string name) {
            string fieldName = "_" + name;

            FieldInfo fieldInfo = GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo == null)
                return name;

            object[] attributes = fieldInfo.GetCustomAttributes(typeof(DisplayAttribute), false);
            if (attributes == null || attributes.Length == 0)
                return name;

            DisplayAttribute displayAttribute = ((DisplayAttribute)attributes[0]);
            if (displayAttribute == null)
                return name;

            if (displayAttribute.GroupName == null || displayAttribute.GroupName == "")
                return name;

            return displayAttribute.GroupName;
        }

        public ParameterInfo[] getParameterInfos() {
            MethodInfo info = getExecuteMethodInfo();
            if (info == null)
                return null;

            ParameterInfo[] paramInfos = info.GetParameters();
            if (paramInfos == null)
                return null;

            return paramInfos;
        }

        /// <summary>
        /// Defaults are turned into strings first and then sent through parseArguments without a
        /// command word, so they are converted exactly as real command-line input would be and a
        /// bad default makes the whole result null.
        /// </summary>
        public object[] getDefaultParameterValues() {
            ParameterInfo[] paramInfos = getParameterInfos();
            if (paramInfos == null)
                return null;

            string[] stdParams = new string[paramInfos.Length];

            for (int y = 0; y < paramInfos.Length; y++) {
                stdParams[y] = getParameterDefaultValue(paramInfos[y].Name);
            }

            return parseArguments(false, stdParams);
        }

        private string getParameterDefaultValue(string name) {
            string fieldName = "_" + name;

            // Reads the current value of the matching underscore field on this instance, so
            // defaults reflect whatever the subclass has stored there.
            object fieldValue = GetType().GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);

            string val = Convert.ToString(fieldValue, INVARIANT_CULTURE_INFO);

            // When the text contains a plus sign only the part after the last one is kept, so
            // "A+B+C" becomes "C"; text without one is used unchanged.
            if (!val.Contains("+")) {
                return val;
            }

            string[] parts = val.Split('+');
            return parts[parts.Length - 1];
        }

        /// <summary>
        /// Prefix for every action message, for example "ContourTool()" for a tool class named
        /// ContourTool.
        /// </summary>
        protected virtual string getActionPrefix() {
            return getToolName() + "()";
        }

        /// <summary>
        /// Sends the message first and only then advances the step counter and reports progress, so
        /// the progress update follows the message it belongs to.
        /// </summary>
        protected void raiseActionIndicationEvent(string currentActionMessage, bool incrementStepNumber) {
            raiseActionIndicationEvent(currentActionMessage);

            if (incrementStepNumber) {
                _currentStepNumber++;
                raiseProgressIndicationEvent();
            }
        }

        protected void raiseActionIndicationEvent(string currentActionMessage) {
            // Copying the event into a local first means the null check and the call see the same
            // subscriber list even if one unsubscribes meanwhile.
            ActionIndicationDelegate handler = actionIndicationEvent;
            if (handler != null) {
                handler(getActionPrefix() + ": " + currentActionMessage);
            }
        }

        protected void raiseProgressIndicationEvent() {
            // A total of zero, which executionStarted sets, suppresses the report, so a tool must
            // set _totalStepNumber after calling executionStarted to get progress events.
            if (_totalStepNumber == 0)
                return;

            ProgressIndicationDelegate handler = progressIndicationEvent;
            if (handler != null) {
                handler(_currentStepNumber, _totalStepNumber);
            }
        }

        /// <summary>
        /// Reports the given numbers directly without touching the counters or checking for a zero
        /// total.
        /// </summary>
        protected void raiseProgressIndicationEvent(int currentStepNumber, int totalStepNumber) {
            ProgressIndicationDelegate handler = progressIndicationEvent;
            if (handler != null) {
                handler(currentStepNumber, totalStepNumber);
            }
        }

        public string getToolName() {
            // Keeps the text after the last dot of the full type name, so "A.B.ContourTool" gives
            // "ContourTool"; Split always returns at least one element.
            string name = GetType().ToString();

            string[] names = name.Split('.');
            if (names != null && names.Length >= 1) {
                name = names[names.Length - 1];
            }

            return name;
        }

        /// <summary>
        /// Intended as the first step inside a tool's execute: it zeroes both counters and empties
        /// the output list, so anything set before this call is lost.
        /// </summary>
        protected void executionStarted() {
            _currentStepNumber = 0;

            _totalStepNumber = 0;

            _outputFiles.Clear();

            raiseActionIndicationEvent(getMethodDescription());
        }

        protected bool verifyExtent(double ulx, double uly, double lrx, double lry) {
            // Upper-left and lower-right corners in a system where x grows to the right and y
            // grows upward; ulx 10, lrx 20, uly 50, lry 40 passes, while equal coordinates fail.
            if (lrx <= ulx) {
                _logger.ErrorFormat("verifyExtent(): Sorry, but lrx must be bigger then ulx");
                return false;
            }

            if (uly <= lry) {
                _logger.ErrorFormat("verifyExtent(): Sorry, but uly must be bigger then lry");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates the directory when it is missing; any exception from the creation is logged and
        /// reported as false instead of being rethrown.
        /// </summary>
        protected bool verifyDir(string dir) {
            if (Directory.Exists(dir))
                return true;

            try {
                Directory.CreateDirectory(dir);
                return true;
            }
            catch (Exception) {
                _logger.ErrorFormat("verifyDir(): Sorry, but can't create the following dir {0}", dir);
                return false;
            }
        }

        //
        // Linux / Windows independant directories
        //  From http://wiki.openstreetmap.org/wiki/Processing_Steps
        //      http://wiki.openstreetmap.org/wiki/Processing_Steps/DEM
        //      http://wiki.openstreetmap.org/wiki/Shapefiles
        //
        public static readonly string COASTLINES_SUBDIR = Path.Combine("Shape", "Coastlines");
        /// <summary>
        /// Path.Combine inserts the platform separator, giving "Dem/VFP" on Linux and "Dem\VFP" on
        /// Windows.
        /// </summary>
        public static readonly string DEM_SUBDIR = Path.Combine("Dem", "VFP");
        public static readonly string FORESTS_SUBDIR = Path.Combine("LandCover");
        public static readonly string RUSSIAN_MAPS_SUBDIR = Path.Combine("SowietMaps", "Afanas");

        public const string FILE_IDENTIFIER = "File";
        public const string DIRECTORY_IDENTIFIER = "Directory";

        public const GDALProvider.GdalProviderType GDAL_DEFAULT_PROVIDER = GDALProvider.GdalProviderType.GDAL_EMBEDDED_1_10_1;

        protected readonly int NR_DOWNLOAD_TRIALS = 3;

        public const int EPSG_CODE_GOOGLE_MAPS = SelnoVel.DotNetProj4.Proj4.EPSG_CODE_GOOGLE_MAPS;

        /// <summary>
        /// An empty culture name gives the invariant culture, so "1.5" parses as one and a half
        /// whatever the machine's regional settings are.
        /// </summary>
        protected readonly System.Globalization.CultureInfo INVARIANT_CULTURE_INFO = new System.Globalization.CultureInfo("");

        /// <summary>
        /// The word that must open a command line for this tool; compared case-insensitively in
        /// handlesCommandLine and shown in printCommandLine.
        /// </summary>
        protected string _toolCommandLine;
        
        /// <summary>
        /// Advanced by one in raiseActionIndicationEvent when incrementStepNumber is true, and
        /// reset to zero by executionStarted.
        /// </summary>
        protected int _currentStepNumber;
        
        protected int _totalStepNumber;
    }
}
