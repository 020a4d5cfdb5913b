/*
 * Produces an OSM file for a bounding box given by upper-left and lower-right coordinates, either
 * by posting an Overpass query or by cutting the box out of a local OSM file with osmconvert.
 * execute stores the arguments, verifies them, and calls process, which picks the source: an empty
 * or quoted-empty input path means download, and any other path means extraction. A successful
 * result is registered through addOutputFile. When the output already exists, nothing is fetched;
 * instead, minus signs on node ids and references are stripped into a corrected copy if any are
 * found, and whichever file results is registered.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.ComponentModel.DataAnnotations;
using log4net;
using System.Reflection;
using System.Net;
using SelnoVel.Utils;
using System.Text;
using System.Collections;
using SelnoVel.GeoDataAbstractionLayer;
using System.Xml;
using System.Collections.Generic;
using SelnoVel.Configuration;

namespace SelnoVel.GeoTools
{
    /// <summary>
    /// This tool generates or downloads an OSM file of the specified extent
    /// </summary>
    public class OsmDownloadTool : BaseTool
    {
        private const string TOOL_COMMAND_LINE = "/downloadOsm";
        private const string OSM_API_URL = "http://api.openstreetmap.org/";
        /// <summary>
        /// Endpoint to which the download posts its XML query.
        /// </summary>
        private const string OSM_OVERPASS_API_URL = "http://overpass-api.de/api/interpreter";
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private string _inputFile;
        private string _workingDir;
        private string _outputFile;
        /// <summary>
        /// Bounding box corners; verifyArguments requires lrx &gt; ulx and uly &gt; lry, and they
        /// are passed on as left = ulx, bottom = lry, right = lrx, top = uly.
        /// </summary>
        private double _ulx;
        private double _uly;
        private double _lrx;
        private double _lry;

        public OsmDownloadTool(ActionIndicationDelegate onActionIndicationHandler,
            ProgressIndicationDelegate onProgressIndicationHandler) : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        /// <summary>
        /// Returns 0 on success, ERROR_PARAMETER_VERIFICATION on bad arguments, ERROR_DOWNLOAD or
        /// ERROR_EXTRACTION from process, or ERROR_EXCEPTION if processing throws.
        /// </summary>
        [Display(Description = "Generates or downloads an OSM file of the specified extent.")]
        public int execute(string inputFile, string outputFile, double ulx, double uly, double lrx, double lry)
        {
            executionStarted();
            _inputFile = inputFile;
            _outputFile = outputFile;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;
            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }
            try
            {
                return process();
            }
            catch (Exception exp)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", exp.ToString());
                return ERROR_EXCEPTION;
            }
        }

        /// <summary>
        /// Copies the file line by line to &lt;name&gt;_Corrected.osm in the same folder, removing
        /// the minus sign after ref=' and &lt;node id='; only single-quoted attributes match. If at
        /// least one line changed, the copy's path is returned; otherwise the copy is deleted and
        /// the original path is returned.
        /// </summary>
        private string correctNegativeReferences(string file)
        {
            int negRefCount = 0;
            // Folder and name are joined with a backslash, so the path is built in Windows form.
            string correctedFile = String.Format(@"{0}\{1}_Corrected.osm", Path.GetDirectoryName(Path.GetFullPath(file)), Path.GetFileNameWithoutExtension(file));
            using (StreamReader sr = new StreamReader(file))
            {
                if (File.Exists(correctedFile))
                {
                    File.Delete(correctedFile);
                }
                using (StreamWriter sw = new StreamWriter(correctedFile))
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        if(line.Contains("ref='-") || line.Contains("<node id='-"))
                        {
                            // Counted per line, not per occurrence, so a line holding several
                            // negative values adds one.
                            negRefCount++;
                            line = line.Replace("ref='-", "ref='");
                            line = line.Replace("<node id='-", "<node id='");
                        }
                        sw.WriteLine(line);
                    }
                }
            }
            if (negRefCount > 0)
            {
                _logger.WarnFormat("correctNegativeReferences(): Found {0} negative references", negRefCount);
                return correctedFile;
            }
            else
            {
                if (File.Exists(correctedFile))
                {
                    File.Delete(correctedFile);
                }
                return file;
            }
        }

        private int process()
        {
            // An existing output is never downloaded or extracted again; only the
            // negative-reference pass runs on it.
            if (File.Exists(_outputFile))
            {
                _logger.InfoFormat("process(): The output file {0} exists already", _outputFile);
                string outputFile = correctNegativeReferences(_outputFile);
                addOutputFile(outputFile);
                return 0;
            }
            // A path made of just two quote characters is treated like an empty path.
            if (_inputFile == "\"\"" || _inputFile == "")
            {
                _inputFile = null;
            }
            _workingDir = Path.GetDirectoryName(_outputFile);
            if (_inputFile == null)
            {
                raiseActionIndicationEvent("Will download now an osm file of the desired extent, which can take some time");
                bool gotOsmMapSuccessfully = getOsmMapByOverpassApi(_outputFile, _ulx, _lry, _lrx, _uly);
                if (!gotOsmMapSuccessfully)
				{
                    _logger.ErrorFormat("process(): Sorry had a problem to download the requested osm extent");
                    return ERROR_DOWNLOAD;
                }
            }
            else
            {
                raiseActionIndicationEvent(String.Format("Will extract now an osm file of the desired extent from \"{0}\", which can take 10 to 30 minutes", _inputFile));
                bool gotOsmMapSuccessfully = extractMap(_inputFile, _outputFile, _ulx, _lry, _lrx, _uly);
                if (!gotOsmMapSuccessfully)
				{
                    _logger.ErrorFormat("process(): Sorry had a problem to extract the requested osm extent");
                    return ERROR_EXTRACTION;
                }
            }
            addOutputFile(_outputFile);
            return 0;
        }

        /// <summary>
        /// Posts the query built by createXmlRequestContent and streams the response body into
        /// file; a non-200 status or an exception while fetching returns false. Writing the request
        /// body happens outside the try, so failures there propagate up to execute.
        /// </summary>
        private bool getOsmMapByOverpassApi(string file, double left, double bottom, double right, double top)
        {
            byte[] requestContent = createXmlRequestContent(left, bottom, right, top);
            var myUri = new Uri(OSM_OVERPASS_API_URL);
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(myUri);
            request.Method = "POST";
            request.ContentType = "text/xml; encoding='utf-8'";
            request.ContentLength = requestContent.Length;
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(requestContent, 0, requestContent.Length);
            requestStream.Close();
            
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK)
				{
                    response.Close();
                    return false;
                }
                Stream responseStream = response.GetResponseStream();
                using (Stream file1 = File.Create(file))
                    responseStream.CopyTo(file1);
                response.Close();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("getOsmMapByOverpassApi(): Exception = {0}", e.ToString());
                return false;
            }
            // Download a file which size is less then 1000 - bad, since there must be a ocean somewhere in every file
            System.IO.FileInfo info = new System.IO.FileInfo(file);
            // A body under 1000 bytes is rejected even with status 200, and the small file stays
            // on disk.
            if (info.Length < 1000)
            {
                _logger.ErrorFormat("getOsmMapByOverpassApi(): OSM responded with a file, that has a very small size! May be the Overpass API request is wrong!!!");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds an Overpass XML script: a union of a bbox-query (e, n, s, w) with recursion up
        /// and down from its results, followed by a print in meta mode ordered by id. Coordinates
        /// are formatted with INVARIANT_CULTURE_INFO.
        /// </summary>
        private byte[] createXmlRequestContent(double left, double bottom, double right, double top)
        {
            MemoryStream ms = new MemoryStream();
            ms.Position = 0;
            byte[] rawContent = null;
            // UTF-8 without a byte order mark, so the body starts directly with the osm-script
            // element.
            UTF8Encoding utf8NonBOM = new UTF8Encoding(false);
            XmlTextWriter xtw = new XmlTextWriter(ms, utf8NonBOM);
            xtw.WriteStartElement("osm-script");
            xtw.WriteStartElement("union");
            xtw.WriteStartAttribute("into");
            xtw.WriteString("_");
            xtw.WriteEndAttribute();
            xtw.WriteStartElement("bbox-query");
            xtw.WriteStartAttribute("e");
            xtw.WriteString(Convert.ToString(right, INVARIANT_CULTURE_INFO));
            xtw.WriteEndAttribute();
            xtw.WriteStartAttribute("n");
            xtw.WriteString(Convert.ToString(top, INVARIANT_CULTURE_INFO));
            xtw.WriteEndAttribute();
            xtw.WriteStartAttribute("s");
            xtw.WriteString(Convert.ToString(bottom, INVARIANT_CULTURE_INFO));
            xtw.WriteEndAttribute();
            xtw.WriteStartAttribute("w");
            xtw.WriteString(Convert.ToString(left, INVARIANT_CULTURE_INFO));
            xtw.WriteEndAttribute();
            xtw.WriteEndElement();
            xtw.WriteStartElement("recurse");
            xtw.WriteStartAttribute("type");
            xtw.WriteString("up");
            xtw.WriteEndAttribute();
            xtw.WriteEndElement();
            xtw.WriteStartElement("recurse");
            xtw.WriteStartAttribute("type");
            xtw.WriteString("down");
            xtw.WriteEndAttribute();
            xtw.WriteEndElement();
            xtw.WriteEndElement();
            xtw.WriteStartElement("print");
            xtw.WriteStartAttribute("limit");
            xtw.WriteString("");
            xtw.WriteEndAttribute();
            xtw.WriteStartAttribute("mode");
            xtw.WriteString("meta"); // xml (= meta data) ? body, skeleton
            xtw.WriteEndAttribute();
            xtw.WriteStartAttribute("order");
            xtw.WriteString("id");
            xtw.WriteEndAttribute();
            xtw.WriteEndElement();
            xtw.WriteEndElement();
            // Flush moves the writer's buffered output into the memory stream; taking ToArray
            // before it could miss the end of the document.
            xtw.Flush();
            rawContent = ms.ToArray();
            xtw.Close();

            // Debug
            string str = "";
            // Each byte becomes one char, used for logging only, so a multi-byte UTF-8 character
            // would show as several chars.
            foreach (byte b in rawContent)
            {
                str += Convert.ToChar(b);
            }
            _logger.InfoFormat("createXmlRequestContent(): xml content is {0}", str);
            return rawContent;
        }

        /// <summary>
        /// --complete-ways is used only for .o5m input; on a 64-bit OS it is always used, and on a
        /// 32-bit OS only for files up to 2,000,000,000 bytes.
        /// </summary>
        private bool isOsmOption_CompleteWays_supported(string inputFile)
        {
            string extension = Path.GetExtension(inputFile);
            extension = extension.Replace(".", "");
            extension = extension.ToLower();
            if(extension != "o5m")
			{
                return false;
            }
            // Needed much memory (3.5 * input file raises quite fast) - OSMConvert is 32-Bit ! IN problem for big extracts !
            if (Environment.Is64BitOperatingSystem)
			{
                return true;
            }
            System.IO.FileInfo info = new System.IO.FileInfo(inputFile);
            if (info.Length > 2000000000)
			{
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the osmconvert argument list and runs osmconvert.exe from the executing
        /// assembly's folder; any nonzero exit code returns false.
        /// </summary>
        private bool extractMap(string inputFile, string outputFile, double left, double bottom, double right, double top)
        {
            string assemblyFile = System.Reflection.Assembly.GetExecutingAssembly().Location;
            ArrayList args = new ArrayList();
            args.Add("-v");
            // The path is wrapped in quotes so that a name with spaces stays one argument.
            args.Add("\"" + inputFile + "\"");
            if(isOsmOption_CompleteWays_supported(inputFile))
			{
                args.Add("--complete-ways");
            }
            args.Add("--drop-author");
            args.Add("--drop-broken-refs");
            // The box in osmconvert's -b=left,bottom,right,top form, for example
            // -b=7.1,50.2,7.5,50.4.
            args.Add(string.Format(INVARIANT_CULTURE_INFO, "-b={0},{1},{2},{3}", left, bottom, right, top));
            // The output path comes from the _outputFile field; process passes the same value as
            // outputFile.
            args.Add("-o=\"" + _outputFile + "\"");
            string[] argArray = new string[args.Count];
            args.CopyTo(argArray);
            string osmConvertLocation = Path.Combine(Path.GetDirectoryName(assemblyFile), "osmconvert.exe");
            int rc = ProcessUtils.runProcess(true, osmConvertLocation, argArray);
            if (rc != 0)
            {
                _logger.ErrorFormat("extractMap(): osmconvert returned with exit code {0}", rc);
                return false;
            }

            return true;
		}

        /// <summary>
        /// The input file is optional; when given, it must exist and end in one of the listed OSM
        /// extensions, compared without regard to case. An exception while checking returns false.
        /// </summary>
        private bool verifyArguments()
        {
            try
            {
                if (!string.IsNullOrEmpty(_inputFile) && _inputFile != "\"\"")
                {
                    if (!File.Exists(_inputFile))
                    {
                        _logger.ErrorFormat("verifyArguments(): Sorry, but the  input file {0} doesn't exist!", _inputFile);
                        return false;
                    }
                    string extension = Path.GetExtension(_inputFile);
                    extension = extension.Replace(".", "");
                    extension = extension.ToUpper();
                    if (extension != "OSM" && extension != "OSC" && extension != "OSH" && extension != "O5M" && extension != "O5C" && extension != "PBF")
                    {
                        _logger.ErrorFormat("verifyArguments(): Sorry, but the  input file {0} has an unsupported extension!", _inputFile);
                        return false;
                    }
                }
                // The comparisons are strict, so equal coordinates such as ulx = lrx = 7.0 are
                // rejected as an empty box.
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
                return true;
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("verifyArguments(): Problems to verify. Exception = {0}", e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Tests whether the interval min..max overlaps minReference..maxReference on one axis;
        /// intervals that only touch at an end count as not overlapping. With reference 0..10,
        /// -5..0 returns false, -5..1 true, 12..15 false and -5..15 true.
        /// </summary>
        private bool isOverlapping(double minReference, double maxReference, double min, double max)
        {
            if (min < minReference)
            {
                if (max <= minReference)
                {
                    return false;
                }
            }
            if (max > maxReference)
            {
                if (min >= maxReference)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
