/*
 * Converts a delimited text file of waypoints into a GPX file written next to it. execute stores
 * the arguments and checks that the input file exists. process then reads every non-empty line
 * into a WaypointList, writes the GPX and registers it as an output. Each line is split into name,
 * altitude, coordinate pair and description, with quotes stripped. A parse error on any line
 * aborts the whole read and yields ERROR_DATA.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Text;
using SelnoVel.Utils;
using log4net;
using SelnoVel.Waypoints;
using SelnoVel.MapGenerators;


namespace SelnoVel.GeoTools
{
    public class CsvToGpxTool : BaseTool
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/gpx";

        [Display(Description = "The coma-separeted-value-file , that contains the waypoints.", GroupName = "File=csv")]
        private string _inputFile = @"D:\Secure\GPS\Doku\AAA_Servers\Huts\Alpi-Ticinesi\ValGrande.csv";

        [Display(Description = "The name of the resulting GPX file without extension.")]
        private string _outputName = @"Huts_ValGrande";

        [Display(Description = "The separator string for the coma-separeted-value-file. Normally a coma or a semicolon.")]
        private string _separator = @";";


        public CsvToGpxTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        [Display(Description = "The tool converts a list of waypoints (normally a coma-separated-value-file) to a GPX file")]
        public int execute(string inputFile, string outputName, string separator)
        {
            executionStarted();
            _inputFile = inputFile;
            _outputName = outputName;
            _separator = separator;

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
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return (int)ExitCode.ERROR_OTHER;
            }
        }



        private int process()
        {
            WaypointList waypoints = getWaypointsFromFile(_inputFile);
            if (waypoints == null) { return (int)ExitCode.ERROR_DATA; }

            // Output goes to the input file's directory: input C:\data\huts.csv with name Huts
            // gives C:\data\Huts.gpx, and an existing file of that name is deleted first.
            string fileGpx = Path.Combine(Path.GetDirectoryName(_inputFile), _outputName) + ".gpx";
            if (File.Exists(fileGpx))
            {
                File.Delete(fileGpx);
            }

            waypoints.writeToGpx(fileGpx);
            addOutputFile(fileGpx);

            return (int)ExitCode.OK;
        }


        private bool verifyArguments()
        {
            if (File.Exists(_inputFile) == false)
            {
                _logger.ErrorFormat("verifyArguments(): Sorry, but the search directory {0} doesn't exist", _inputFile);
                return false;
            }

            return true;
        }



        private void getLongLat(string coordinateString, out double horizontal, out double vertical)
        {
            // Dots and spaces are removed before parsing, so "600.000 / 200.000" becomes
            // "600000/200000" and yields 600000 and 200000; dots act as digit grouping, never as
            // decimal points.
            string help = coordinateString.Trim();
            help = help.Replace(".", "");
            help = help.Replace(" ", "");

            string sub;

            // Without a slash IndexOf returns -1 and Substring throws; the catch in
            // getWaypointsFromFile turns that into a logged error for the current line.
            int pos = help.IndexOf("/");
            sub = help.Substring(0, pos);
            horizontal = Convert.ToDouble(sub);

            sub = help.Substring(pos + 1, help.Length - pos - 1);
            // The part before the slash goes to the first out parameter and the rest to the
            // second, which the caller passes as longitude and latitude.
            vertical = Convert.ToDouble(sub);
        }

        private Waypoint getWaypointFromLine(string line)
        {
            string name, altitude, description;
            double alt;
            string  coordinateString;
            
            int startPos = 0;
            int endPos = 0;

            startPos = 0;
            // Fields are found left to right, and each search restarts one character past the
            // previous separator, so the separator is consumed as a single character. A missing
            // separator gives -1 and makes Substring throw.
            endPos = line.IndexOf(_separator, startPos);
            name = line.Substring(startPos, (endPos - startPos));
            name = name.Replace("\"", "");

            startPos = endPos + 1;
            endPos = line.IndexOf(_separator, startPos);
            altitude = line.Substring(startPos, (endPos - startPos));
            altitude = altitude.Replace("\"", "");
            // The unit suffix is removed, so "1200m" parses as 1200.
            altitude = altitude.Replace("m", "");
            alt = Convert.ToDouble(altitude);


            startPos = endPos + 1;
            endPos = line.IndexOf(_separator, startPos);
            coordinateString = line.Substring(startPos, (endPos - startPos));
            coordinateString = coordinateString.Replace("\"", "");

            startPos = endPos + 1;
            // The description runs to the end of the line, so any further separators stay inside
            // it.
            endPos = line.Length;
            description = line.Substring(startPos, (endPos - startPos));
            description = description.Replace("\"", "");

            double longitude, latitude;
            getLongLat(coordinateString, out longitude,  out latitude);

            return new Waypoint(name, description, alt, longitude, latitude, 21781, 100);
        }

        private WaypointList getWaypointsFromFile(string inputFile)
        {
            if (File.Exists(inputFile) == false)
            {
                throw new Exception("getWaypointsFromFile(): Sorry file doesn't exist");
            }

            // Counts every physical line, blank ones included, so the logged number is the line
            // that threw.
            int lineCount = 1;

            try
            {
                string line;

                WaypointList waypoints = new WaypointList();


                using (StreamReader inFile = new StreamReader(inputFile, Encoding.GetEncoding("iso-8859-1")))
                {
                    while ((line = inFile.ReadLine()) != null)
                    {
                        // Only exactly empty lines are skipped; a line of spaces still goes to the
                        // parser and fails there.
                        if (line != "")
                        {
                            Waypoint thisWaypoint = getWaypointFromLine(line);
                            if (thisWaypoint != null)
                            {
                                waypoints.add(thisWaypoint);
                            }
                        }
                        lineCount++;
                    }
                }

                // A file with no waypoints is reported as null, like a parse error, and process
                // maps both to ERROR_DATA.
                if (waypoints.count() == 0) { return null; }

                return waypoints;
            }
            catch (Exception)
            {
                _logger.ErrorFormat("getWaypointsFromFile(): Error on line {0}", lineCount);
                return null;
            }
        }
    }
}
