/*------------------------------------------------------------------------------
 * description:
 * ------------
 * This is the ParseWaypointTool class with its dedicated methods
 *----------------------------------------------------------------------------*/
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using log4net;
using SelnoVel.DotNetProj4;
using SelnoVel.Waypoints;

namespace SelnoVel.GeoTools
{
   /// <summary>
   /// Class ParseWaypointTool is a tool for parsing Waypoints from a file
   /// </summary>
   public class ParseWaypointTool : BaseTool
   {
      #region members ..............................................................

      // The logger, log4net
      private static readonly ILog          _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

      private const string                  TOOL_COMMAND_LINE = "/parseWaypoints";
      
      // Waypoint tags, that mark the waypoints in the input file, so that they can be parsed
      private readonly string[]             WAYPOINT_PREFIX_TAGS = new string[2] { "MAP:", "GPS:" };

      private string                        _inputFile;             // Input file, where the waypoints should be taken from
      private string                        _outputName;            // Output file, where the found waypoints should be saved in
      private int                           _counter = 0;           // Global internal counter, to generate the waypoint name

      #endregion


      #region constructor ..........................................................

      /// <summary>
      /// Constructor of ParseWaypointTool
      /// </summary>
      public ParseWaypointTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : base(onActionIndicationHandler, onProgressIndicationHandler)
      {
         _toolCommandLine = TOOL_COMMAND_LINE;  
      }

      #endregion


      #region methods ..............................................................

      /// <summary>
      /// Method builds a number out of all numeric chars of the given text
      /// </summary>
      private int parseNumber(string text)
      {
         string number = "";

         // Scan every char from the string
         foreach (char c in text)
         {
            // Test, if char is a numeric number
            if ((c >= '0') && (c <= '9'))
             {
                // Append numeric number to result
                number = number + c;
             }
         }

         // End of method execution
         return System.Convert.ToInt32(number);
      }

      /// <summary>
      /// Method converts a match to a waypoint
      /// </summary>
      private Waypoint parseWaypoint(string match, string prefixTag)
      {
         // The match keeps its prefix tag and spaces, so it splits into exactly four parts only
         // when the tag is followed by four comma separated numbers, e.g. "GPS: 512, 345, 9876,
         // 123".
         string[] parts = match.Split(',');

         if (parts.Length != 4)
         {
            _logger.WarnFormat("parseWaypoint(): Parts in match are not 4! Match = {0}", match);
            // End of execution
            return null;
         }

         int[] numbers = new int[4];

         try
         {
            for (int i = 0; i < parts.Length; i++)
            {
               // Only the digits of each part are kept, so the tag and spaces in the first part do
               // not disturb the number; a part without digits or with too many digits for an int
               // throws and drops the match.
               numbers[i] = parseNumber(parts[i]);
            }
         } catch (Exception)
         {
            _logger.ErrorFormat("parseWaypoint(): Parsing error in match! Match = {0}", match);
            // End of execution
            return null;
         }

         // The name uses the count of waypoints added so far, e.g. "GPS_007" for the eighth one;
         // rejected and duplicate matches do not advance it.
         string tag = string.Format("{0}_{1:D3}", prefixTag.Replace(":", ""), _counter);
         double y, x;
         int epsg;

         // The first two numbers form the easting, e.g. 512 and 345 give 512345.
         x = numbers[0] * 1000 + numbers[1];

         // The leading part of the easting decides between the two projected systems, so eastings
         // below 400000 use 24878 and the rest use 24877.
         if (numbers[0] < 400)
         {
            epsg = 24878;
         } else
         {
            epsg = 24877;
         }

         // A third number of 100 or less gets 10000 added before scaling, e.g. 9 and 123 give
         // 10009123, while 9876 and 123 give 9876123.
         if (numbers[2] > 100)
         {
            y = numbers[2] * 1000 + numbers[3];
         } else
         {
            y = (numbers[2] + 10000) * 1000 + numbers[3];
         }

         Waypoint waypoint = new Waypoint(tag, "", 0, x, y, epsg, 100);

         try
         {
            double lat, lon, el;

            // The waypoint is converted to geodetic WGS84 only to test it against the fixed area;
            // the stored waypoint keeps its projected coordinates.
            waypoint.getCoordinates(Proj4.WORLD_GEODETIC_SYSTEM, out el, out lon, out lat);

            // Waypoints outside longitude -81 to -75 or latitude -5 to 1.5 are dropped, so matches
            // falling outside the regional area never reach the list.
            if ((lon < -81) || (lon > -75))
            {
               _logger.WarnFormat("parseWaypoint(): Horizontal coordinate of waypoint out of area! Match = {0}", match);
               // End of execution
               return null;
            }

            if ((lat < -5) || (lat > 1.5))
            {
               _logger.WarnFormat("parseWaypoint(): Vertical coordinate of waypoint out of area! Match = {0}", match);
               // End of execution
               return null;
            }
         } catch (Exception)
         {
            // A failed conversion drops this match only; the rest of the file is still parsed.
            _logger.WarnFormat("parseWaypoint(): Can't convert to WGS84/GEODETIC! Match = {0}", match);
            // End of execution
            return null;
         }

         return waypoint;
      }

      /// <summary>
      /// Method parses a match for waypoint properties and if successful appends them to the given waypoint list
      /// </summary>
      private void parseWaypoint(string match, string prefixTag, ref WaypointList waypointList)
      {
         // Start info
         _logger.InfoFormat("parseWaypoint(): Line holds a waypoint = {0}", match);

         // Parsing the line
         Waypoint waypoint = parseWaypoint(match, prefixTag);

         // If parsing produced waypoint, then the waypoint gets appended to the list
         if (waypoint == null)
         {
            // End of execution
            return;
         }

         // If waypoint is already there, then nothing more to do
         if (waypointList.contains(waypoint))
         {
            // A duplicate is skipped before the counter is incremented, so names stay consecutive
            // with no gaps.
            return;
         }

         // Append the waypoint to the list
         waypointList.add(waypoint);

         // Increment
         _counter++;
      }

      /// <summary>
      /// Method parses the given line for a given prefixTag and append the resulting waypoints to the waypointList
      /// </summary>
      private void parseWaypointsFromLine(string line, string prefixTag, ref WaypointList waypointList)
      {
         // A cheap substring test skips the regular expression on most lines.
         if (!line.Contains(prefixTag))
         {
            // End of execution
            return;
         }
         
         // The tag is used as a literal start of the pattern; "MAP:" and "GPS:" hold no regular
         // expression metacharacters, and any new tag holding one would need escaping.
         string searchPattern = prefixTag + " *[0-9]+, *[0-9]+, *[0-9]+, *[0-9]+";
         MatchCollection matches = Regex.Matches(line, searchPattern);

         // If there are no matches then end of execution
         if (matches.Count == 0)
         {
            // End of execution
            return;
         }

         // There is at least one match, lets parse them
         foreach (Match m in matches)
         {
            // Parse match for waypoint properties and if successful append them to the list
            parseWaypoint(m.Value, prefixTag, ref waypointList);
         }
      }

      /// <summary>
      /// Method parses the given line for all given prefixTags and append the resulting waypoints to the waypointList
      /// </summary>
      private void parseWaypointsFromLine(string line, string[] prefixTags, ref WaypointList waypointList)
      {
         // Scan prefixTags
         foreach (string s in prefixTags)
         {
            // Each tag is searched independently, so one line may give waypoints for several tags.
            parseWaypointsFromLine(line, s, ref waypointList);
         }
      }

      /// <summary>
      /// Method iterates over the given file and parses it to find waypoints to append to the given list
      /// </summary>
      private void parseWaypointsFromFile(string inputFile, string[] prefixTags, ref WaypointList waypointList)
      {
         string sourceBuffer = "";
         string line;
         string source;

         using (StreamReader sourceStream = new StreamReader(inputFile))
         {
            // Read one line from file
            while ((line = sourceStream.ReadLine()) != null)
            {
               // Concatenate the contents of the read line, apart from the previous one
               source = sourceBuffer + " " + line;

               // Remove carriage return and line feed from the content
               source = source.Replace("\r", "");
               source = source.Replace("\n", "");
               
               // Start parsing the read line
               parseWaypointsFromLine(source, prefixTags, ref waypointList);

               // Update source buffer
               sourceBuffer = line;
            }
         }
      }

      /// <summary>
      /// Method executes ParseWaypointTool
      /// </summary>
      public int execute(string inputFile, string outputName)
      {
         // Announce execution to base tool
         executionStarted();

         // Prepare parameters
         _inputFile = inputFile;
         _outputName = outputName;

         // Verify that all arguments are fine
         if (!verifyArguments())
         {
            // Return code 2 means invalid arguments, 4 an exception during processing and 0
            // success.
            return ERROR_PARAMETER_VERIFICATION;
         }

         // Process stuff
         try
         {
            return process();
         } catch (Exception e)
         {
            // Info action
            _logger.ErrorFormat("execute(): Exception during execution = {0}", e.ToString());

            // End of method execution
            return ERROR_EXCEPTION;
         }
      }

      /// <summary>
      /// Processes the action
      /// </summary>
      private int process()
      {
         // Instantiate waypointList
         WaypointList waypointList = new WaypointList();

         // Parse the given file
         parseWaypointsFromFile(_inputFile, WAYPOINT_PREFIX_TAGS, ref waypointList);

         // Build output filename
         string outputFile = Path.Combine(Path.GetDirectoryName(_inputFile), _outputName) + ".gpx";

         // An existing output file is removed before writing so that a stale file is never
         // extended.
         if (File.Exists(outputFile))
         {
            File.Delete(outputFile);
         }
         
         // Write waypoints to output file
         waypointList.writeToGpx(outputFile);

         // Info action
         _logger.InfoFormat("execute(): Could parse {0} waypoints", waypointList.count());

         // End of method execution
         return 0;
      }

      /// <summary>
      /// Method verifies if the input file exists
      /// </summary>
      private bool verifyArguments()
      {
         // Verify input file
         if (!File.Exists(_inputFile))
         {
            _logger.ErrorFormat("verifyArguments(): Sorry, but the search directory {0} doesn't exist", _inputFile);
            // End of method execution
            return false;
         }

         // End of method execution
         return true;
      }

      #endregion
   }
}
