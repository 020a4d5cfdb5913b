/*
 * Builds a CartoType .ctm1 map by running an external map generator on an OSM file, with optional
 * DEM terrain and optional shapefile layers. execute stores the arguments and validates them.
 * process then turns empty optional paths into null, writes one XML metadata file per given
 * shapefile layer into the output's directory, and calls createCartotypeFile. That method
 * assembles the generator's command line, referring to metadata files by file name only, and runs
 * the generator with the output's directory as working directory. The generator's exit code
 * becomes the tool's result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.ComponentModel.DataAnnotations;
using log4net;
using SelnoVel.Utils;
using System.IO;
using System.Xml;
using System.Collections;
using SelnoVel.DotNetProj4;
using SelnoVel.Configuration;

namespace SelnoVel.GeoTools
{
    public class OsmToCartotypeTool : BaseTool
    {
        #region Private members

        /// <summary>
        /// Assigned to _toolCommandLine in the constructor.
        /// </summary>
        private const string    TOOL_COMMAND_LINE = "/osmToCartotype";
        private String          _osmFile;
        private String          _demDir;
        /// <summary>
        /// Optional layer shapefiles. An empty string or a pair of quote characters means the layer
        /// is absent.
        /// </summary>
        private String          _forestLines;
        private String          _iceLines;
        private String          _rockLines;
        private String          _contourLines;
        private String          _coastLines;
        /// <summary>
        /// Region of interest. It must satisfy lrx &gt; ulx and uly &gt; lry, and is passed to the
        /// generator as /extent=ulx,lry,lrx,uly.
        /// </summary>
        private double          _ulx;
        private double          _uly;
        private double          _lrx;
        private double          _lry;
        private String          _cartoTypeFile;

        private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region Constructors & Destructor

        public OsmToCartotypeTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : 
            base(onActionIndicationHandler, onProgressIndicationHandler)
        {
           // Sets the command-line switch used by the base tool.
           _toolCommandLine = TOOL_COMMAND_LINE;
        }


        #endregion

        #region Public methods

        /// <summary>
        /// Stores all arguments in fields, validates them and runs process. Exceptions are logged
        /// and mapped to SystemError; otherwise the result is process's return value, which can be
        /// the generator's exit code.
        /// </summary>
        [Display(Description = "Converts an OSM vector map to a Cartotype vector map.")]
        public int execute(
            [Display(Description = "OSM input map file")]
            String osmFile,
            [Display(Description = "DEM (hgt) input directory")]
            String demDir,
            [Display(Description = "Forestlines input shape map file.")]
            String forestLines,
            [Display(Description = "Icelines input shape map file.")]
            String iceLines,
            [Display(Description = "Rocklines input shape map file.")]
            String rockLines,
            [Display(Description = "Contourlines input shape map file.")]
            String contourLines,
            [Display(Description = "Coastlines input shape map file.")]
            String coastLines,
            [Display(Description = "Roi UL X")]
            double ulx,
            [Display(Description = "Roi UL Y")]
            double uly,
            [Display(Description = "Roi LR X")]
            double lrx,
            [Display(Description = "Roi LR Y")]
            double lry,
            [Display(Description = "Output file name.")]
            String cartoTypeFile)
        {
            executionStarted();
            _osmFile = osmFile;
            _demDir = demDir;
            _forestLines = forestLines;
            _iceLines = iceLines;
            _rockLines = rockLines;
            _contourLines = contourLines;
            _coastLines = coastLines;
            _ulx = ulx;
            _uly = uly;
            _lrx = lrx;
            _lry = lry;
            _cartoTypeFile = cartoTypeFile;

            // Validation runs before process turns empty optional paths into null, so
            // checkFileExistance must itself accept "" and a pair of quote characters.
            if (!verifyArguments())
            {
                return (int)ReturnCode.BadInputParameter;
            }

            try
            {
                return process();
            }
            catch (Exception e)
            {
                _logger.ErrorFormat(
                    "execute(): Exception during execution = {0}",
                    e.ToString());
            }


            return (int)ReturnCode.SystemError;
        }

        #endregion


        #region Private methods

        private int process()
        {
            // If params are empty terminate them first...
            if (_forestLines == "" || _forestLines == "\"\"")
            {
                _forestLines = null;
            }
            if (_iceLines == "" || _iceLines == "\"\"")
            {
                _iceLines = null;
            }
            if (_rockLines == "" || _rockLines == "\"\"")
            {
                _rockLines = null;
            }
            if (_contourLines == "" || _contourLines == "\"\"")
            {
                _contourLines = null;
            }
            if (_coastLines == "" || _coastLines == "\"\"")
            {
                _coastLines = null;
            }
            // If output Cartotype file exists - skip processing
            if (File.Exists(_cartoTypeFile))
            {
                return (int)ReturnCode.NoError;
            }
            // Create metadata xml file describing inputs

            string workingDir = Path.GetDirectoryName(_cartoTypeFile);
            
            // Forest lines
            string forestLinesXmlMetaFile = null;
            if (_forestLines != null)
            {
                forestLinesXmlMetaFile = Path.Combine(workingDir, "forestlines.xml");
                // Forest, ice, rock and coast layers are described with EPSG_CODE_GOOGLE_MAPS,
                // which createShapeMetaFile writes as mercator points. Contours use
                // Proj4.WORLD_GEODETIC_SYSTEM, which it writes as degrees.
                createShapeMetaFile(_forestLines, forestLinesXmlMetaFile, "forestlines", EPSG_CODE_GOOGLE_MAPS);
            }
            string iceLinesXmlMetaFile = null;
            if (_iceLines != null)
            {
                iceLinesXmlMetaFile = Path.Combine(workingDir, "icelines.xml");
                createShapeMetaFile(_iceLines, iceLinesXmlMetaFile, "icelines", EPSG_CODE_GOOGLE_MAPS);
            }
            string rockLinesXmlMetaFile = null;
            if (_rockLines != null)
            {
                rockLinesXmlMetaFile = Path.Combine(workingDir, "rocklines.xml");
                createShapeMetaFile(_rockLines, rockLinesXmlMetaFile, "rocklines", EPSG_CODE_GOOGLE_MAPS);
            }
            // Countour lines
            string contourLinesXmlMetaFile = null;
            if (_contourLines != null)
            {
                contourLinesXmlMetaFile = Path.Combine(workingDir, "contourlines.xml");
                createShapeMetaFile(_contourLines, contourLinesXmlMetaFile, "contourlines", Proj4.WORLD_GEODETIC_SYSTEM);
            }
            // Coast lines
            string coastLinesXmlMetaFile = null;
            if (_coastLines != null)
            {
                coastLinesXmlMetaFile = Path.Combine(workingDir, "coastlines.xml");
                // The coastline layer is named "outline" in its metadata, unlike the other layers,
                // which use their own names.
                createShapeMetaFile(_coastLines, coastLinesXmlMetaFile, "outline", EPSG_CODE_GOOGLE_MAPS);
            }

            // All five metadata paths are passed in a fixed order; createCartotypeFile skips the
            // null ones.
            return createCartotypeFile(workingDir, forestLinesXmlMetaFile, iceLinesXmlMetaFile, rockLinesXmlMetaFile, contourLinesXmlMetaFile, coastLinesXmlMetaFile);
        }

        /// <summary>
        /// Returns false on the first failed check. Any exception while checking is logged and also
        /// yields false.
        /// </summary>
        private bool verifyArguments()
        {
            try
            {
                // Check OSM input file...
                if (!File.Exists(_osmFile))
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but the osm input file {0} doesn't exist!", _osmFile);
                    return false;
                }
                // Check Hgt Dir input file...
                if(_demDir != null && _demDir != "")
                {
                    if (!Directory.Exists(_demDir))
                    {
                        _logger.ErrorFormat("verifyArguments(): Sorry, but the dem dir {0} doesn't exist!", _demDir);
                        return false;
                    }
                    string[] files = Directory.GetFiles(_demDir, "*.hgt");
                    if (files == null || files.Length == 0)
                    {
                        _logger.ErrorFormat("verifyArguments(): Sorry, but the dem dir {0} doesn't contain any hgt files!", _demDir);
                        return false;
                    }
                }
                // For example, ulx 10, lrx 12, uly 47 and lry 45 pass; equal values fail.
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
                // Check forest lines file if defined
                bool rc = checkFileExistance(_forestLines);
                if (rc == false)
                {
                    return false;
                }

                rc = checkFileExistance(_iceLines);
                if (rc == false)
                {
                    return false;
                }

                rc = checkFileExistance(_rockLines);
                if (rc == false)
                {
                    return false;
                }

                rc = checkFileExistance(_contourLines);
                if (rc == false)
                {
                    return false;
                }

                rc = checkFileExistance(_coastLines);
                if (rc == false)
                {
                    return false;
                }

                // Check Cartotype output file...
                String ext = Path.GetExtension(_cartoTypeFile);
                ext = ext.Replace(".", "");
                ext = ext.ToLower();
                if (ext != "ctm1")
                {
                    _logger.ErrorFormat("verifyArguments(): Sorry, but cartotype output file {0} must be of type *.ctm1", _cartoTypeFile);
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.ErrorFormat("verifyArguments(): Problems to parse. Exception = {0}", e.ToString());

                return false;
            }
        }

        /// <summary>
        /// Builds the generator's argument list in order: fixed switches, extent, optional terrain,
        /// metadata inputs, rules file, the OSM input and then the output. It runs the generator
        /// and returns its exit code, logging any non-zero code.
        /// </summary>
        private int createCartotypeFile(
            String workingDir,
            params string[] xmlMetaFiles)
        {
            string execDir = Assembly.GetExecutingAssembly().Location;
            execDir = Path.GetDirectoryName(execDir);
            // Prepare list of input files and geojson files
            ArrayList arguments = new ArrayList();
            arguments.Add("/lowreslayers=yes");
            arguments.Add("/compress=a");
            arguments.Add("/project=m");
            arguments.Add("/clip=yes");
            // The extent is written as ulx, lry, lrx, uly, which is min x, min y, max x, max y
            // given the checks in verifyArguments. For example: /extent=10,45,12,47.
            arguments.Add(string.Format(INVARIANT_CULTURE_INFO, "/extent={0},{1},{2},{3}", _ulx, _lry, _lrx, _uly));
            // Terrain shadow
            if (_demDir != null && _demDir != "")
            {
                // The DEM directory is passed twice, once after each /terrain switch.
                arguments.Add("/interval=100");
                arguments.Add("/terrain=shadow");
                arguments.Add(String.Format("/usgs=\"{0}\"", _demDir));
                arguments.Add("/sun=315");
                arguments.Add("/terrain=height-feet");
                arguments.Add(String.Format("/usgs=\"{0}\"", _demDir));
            }
            // Simbols file - forest etc...
            if (xmlMetaFiles != null)
            {
                foreach (string xmlMetaFile in xmlMetaFiles)
                {
                    if (xmlMetaFile != null)
                    {
                        // Only the file name is passed. It resolves against the working directory,
                        // which is where process wrote the metadata files.
                        arguments.Add(String.Format("/input=\"{0}\"", Path.GetFileName(xmlMetaFile)));
                    }
                }
            }
            // Osm rules
            String rulesFile = String.Format("{0}\\standard.osm_to_ctm1_rules", execDir);
            arguments.Add(String.Format("/input=\"{0}\"", rulesFile));
            // Input file
            arguments.Add(String.Format("\"{0}\"", _osmFile));
            // Output file
            arguments.Add(String.Format("\"{0}\"", _cartoTypeFile));
            // The ArrayList is copied into a string array for runProcess.
            string[] argumentsArray = new string[arguments.Count];
            arguments.CopyTo(argumentsArray);
            // Prepare which binary to execute
            String execMapMakerFile = Environment.Is64BitOperatingSystem ? "generate_map_data_type1_x64.exe" : "generate_map_data_type1.exe";
            String execFile = Path.Combine(execDir, execMapMakerFile);

            int result = ProcessUtils.runProcess(true, execFile, workingDir, argumentsArray);
            if (result != 0)
            {
                _logger.ErrorFormat("createCartotypeFile(): Returned with exit code {0}", result);
            }

            return result;
        }

        /// <summary>
        /// Treats null, "" and a pair of quote characters as an absent optional file, which passes.
        /// Any other path must exist.
        /// </summary>
        private bool checkFileExistance(
            String file)
        {
            if (file == null)
            {
                return true;
            }
            if (file == "" || file == "\"\"")
            {
                return true;
            }
            if (!File.Exists(file))
            {
                _logger.ErrorFormat("checkFileExistance(): Sorry, but the file {0} doesn't exist!", file);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a metadata XML file describing one shapefile layer. It contains a DataSet
        /// element, then a ShpFileGroup with the point format, Proj4 string and axis directions,
        /// and then a FILE_IDENTIFIER element naming the shapefile and its layer. Any existing file
        /// at xmlFile is replaced.
        /// </summary>
        private void createShapeMetaFile(
            string shapeFile, 
            string xmlFile,
            string layerName,
            int epsg)
        {
            if (File.Exists(xmlFile))
            {
                File.Delete(xmlFile);
            }
            string workingDir = Path.GetDirectoryName(Path.GetFullPath(xmlFile));
            if (!Directory.Exists(workingDir))
            {
                Directory.CreateDirectory(workingDir);
            }
            // Prepare XmlTextWriter Instance
            XmlTextWriter textWriter = new XmlTextWriter(xmlFile, System.Text.Encoding.UTF8);
            // Prepare the formatting of the XML File using XmlFormatting Enum.
            textWriter.Formatting = Formatting.Indented;
            // Attributes use double quotes by default. The quote character is switched to single
            // quotes around the Proj4 and file-entry attributes and then restored.
            textWriter.QuoteChar = '\"';
            // Writes the XML Document declaration.
            textWriter.WriteStartDocument(true);
            // Writes out the specified start tag for the Data set element.
            textWriter.WriteStartElement("DataSet");
            textWriter.WriteStartAttribute("Version");
            textWriter.WriteString("1.0");
            textWriter.WriteEndAttribute();
            textWriter.WriteStartAttribute("Name");
            textWriter.WriteString(Path.GetFileNameWithoutExtension(xmlFile));
            textWriter.WriteEndAttribute();
            textWriter.WriteStartAttribute("Copyright");
            textWriter.WriteString("unknown");
            textWriter.WriteEndAttribute();

            textWriter.WriteStartElement("ShpFileGroup");
            // PointFormat is written only for these two EPSG codes; any other code produces no
            // PointFormat attribute.
            if (epsg == EPSG_CODE_GOOGLE_MAPS)
            {
                textWriter.WriteStartAttribute("PointFormat");
                textWriter.WriteString("mercator");
                textWriter.WriteEndAttribute();
            } 
            else if (epsg == Proj4.WORLD_GEODETIC_SYSTEM)
            {
                textWriter.WriteStartAttribute("PointFormat");
                textWriter.WriteString("degree");
                textWriter.WriteEndAttribute();
            }
            textWriter.QuoteChar = '\'';
            textWriter.WriteStartAttribute("Proj4");
            textWriter.WriteString(Proj4.getProj4String(epsg));
            textWriter.WriteEndAttribute();
            textWriter.QuoteChar = '\"';
            textWriter.WriteStartAttribute("XAxisDirection");
            textWriter.WriteString("right");
            textWriter.WriteEndAttribute();
            textWriter.WriteStartAttribute("YAxisDirection");
            textWriter.WriteString("up");
            textWriter.WriteEndAttribute();

            // The Name attribute holds the shapefile's full directory and base name without its
            // extension.
            textWriter.WriteStartElement(FILE_IDENTIFIER);
            textWriter.QuoteChar = '\'';
            textWriter.WriteStartAttribute("Name");
            // The shapefile is named by its full directory plus base name, without the extension.
            textWriter.WriteString(String.Format("{0}\\{1}", Path.GetDirectoryName(Path.GetFullPath(shapeFile)), Path.GetFileNameWithoutExtension(shapeFile)));
            textWriter.WriteEndAttribute();
            textWriter.WriteStartAttribute("Layer");
            textWriter.WriteString(String.Format("{0}", layerName));
            textWriter.WriteEndAttribute();
            textWriter.QuoteChar = '\"';
            // Closes the file entry, then ShpFileGroup, then DataSet, in that order.
            textWriter.WriteEndElement();

            textWriter.WriteEndElement();
            textWriter.WriteEndElement();
            // Ends the document.
            textWriter.WriteEndDocument();
            // close writer
            textWriter.Flush();
            // Closing the writer finishes and releases the XML file before the generator reads it.
            textWriter.Close();
        }
        #endregion
    }
}
