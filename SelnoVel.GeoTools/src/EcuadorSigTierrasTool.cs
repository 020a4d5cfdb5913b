using System;
using System.IO;
using System.ComponentModel.DataAnnotations;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Reflection;
using System.Xml;
using log4net;
using SelnoVel.Globals;
using SelnoVel.ImageHelpers;
using SelnoVel.MapGenerators;
using SelnoVel.Utils;
using OSGeo.OGR;
using SelnoVel.Interfaces;

/* ECUADOR Sig Tierras web pages

see also

http://www.sigtierras.gob.ec/cobertura/

http://www.sigtierras.gob.ec/geocatalogo/index.php/catalog/43

http://www.sigtierras.gob.ec/geocatalogo/index.php/catalog/43/study/CARTAS_TOPOGRAFICAS_2009?path=catalog/43

http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/GEOMASHUP/ECU1-2d.msh
http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/GEOMASHUP/ECU1-3d2e.msh

example for web path: "http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/raster1­50k/ECU1­3d2e.ecw?access_key=web-mercator" 

*/

namespace SelnoVel.GeoTools {
    /// <summary>
    /// This tool reads the Sigtierras web page and search for *.msh URIs. For each *.msh found in the HTML-code id reads the
    /// *.msh http response and parse the results to generate some URI prefix information for the specific block code (e.g. ECU1-2d).
    /// These information is used to extend the WebDownloader_SampleCode.cs methodes.
    /// </summary>
    public class EcuadorSigTierrasTool : SelnoVel.GeoTools.BaseTool {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/ecuadorSigTierrasTool";
        [Display(Description="The resulting table with the block code matching table.", GroupName="File=txt")]
        private string _outputFile = @"D:\Secure\GPS\Projekte\Ecuador\EcBook\EcaucdorSigTierras_Table.txt";

        private readonly string URI_PREFIX = "http://www.sigtierras.gob.ec/Servicios";

        public EcuadorSigTierrasTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : base(onActionIndicationHandler, onProgressIndicationHandler) {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        [Display(Description="Creates a matching table for block code uri segments. Can be used for the SelnoVel source code!")]
        public int execute(string outputFile) {
            executionStarted ();
            _outputFile = outputFile;
            if (!verifyArguments ()) {
                return ERROR_PARAMETER_VERIFICATION;
            }
            try {
                return process ();
            } catch (Exception e) {
                // Return codes: 0 success, 2 invalid arguments, 4 any exception during processing.
                _logger.ErrorFormat ("execute(): Exception {0} ocurred!", e.ToString ());
                return ERROR_EXCEPTION;
            }
        }

        private int process() {
            // The file is recreated on every run, so entries from an earlier run never carry over.
            if (File.Exists (_outputFile)) {
                File.Delete (_outputFile);
            }

            string outputDir = Path.GetDirectoryName(Path.GetFullPath(_outputFile));    // Filepath without filename.extension
            if (!Directory.Exists(outputDir)) {
                Directory.CreateDirectory(outputDir);
            }   

            // Prepare the output file
            StreamWriter sw = new StreamWriter (_outputFile);

            // Get web page from URL
            HtmlParser htmlParser = new HtmlParser ("http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/GEOMASHUP/");

            // Search msh files for analyzing
            HtmlAgilityPack.HtmlNode mshListNode = htmlParser.searchNodeByAttribute("href", "/Servicios/Cartas1_50k/");
            // The match is the link itself; two levels up is taken as the element holding one
            // child per listed file, which the loop below walks.
            mshListNode = mshListNode.ParentNode.ParentNode;

            _currentStepNumber = 0;
            _totalStepNumber = mshListNode.ChildNodes.Count;
            raiseProgressIndicationEvent (_currentStepNumber, _totalStepNumber);
            foreach (HtmlAgilityPack.HtmlNode Node in mshListNode.ChildNodes) {
                if (Node.HasChildNodes) {
                    HtmlAgilityPack.HtmlNode node = Node.ChildNodes [0];
                    if (node.HasAttributes) {
                        // Only the first attribute of the first child is read, taken to be the
                        // href of the listing link.
                        string uri = Node.ChildNodes [0].Attributes [0].Value;
                        string extension = Path.GetExtension (uri).Replace (".", "");
                        // Listing entries other than *.msh files, such as parent or folder links,
                        // are skipped but still count as a progress step.
                        if (string.Compare (extension, "msh", StringComparison.OrdinalIgnoreCase) == 0) {
                            _logger.InfoFormat ("process(): Found a new block code {0}", Path.GetFileNameWithoutExtension (uri));
                            string webUri = getWebUri (uri);
                            if (webUri != null) {
                                // Writes one C# initializer line such as {"ECU1-2d", "segment"},
                                // tabbed for pasting into a dictionary literal in the downloader
                                // source. Blocks whose path could not be resolved are left out,
                                // without a placeholder.
                                sw.WriteLine ("\t\t\t{{\"{0}\", \"{1}\"}},", Path.GetFileNameWithoutExtension (uri), webUri);
                            }
                        }
                    }
                }
                // Advances for every child node, matched or not, so the count ends at
                // _totalStepNumber.
                raiseProgressIndicationEvent (++_currentStepNumber, _totalStepNumber);
            }
            // The writer is closed only on success; an exception in the loop leaves it open, and
            // the partly written file is not registered as output.
            sw.Close ();
            addOutputFile (_outputFile);
            return 0;
        }
        
        /// <summary>
        /// This method gets the content of the uri *.msh, analyze the XML-code and extract the searched information.
        /// The msh file typically looks like:
        /// 
        /// <?xml version="1.0" encoding="ISO-8859-1" ?> 
        /// <Abstract>Based on the topographic series 1:50,000 from IGM and acquired between 1994 and 2006. </Abstract>
        /// <Publisher>Ecuadorian National Institute of Meteorology and Hydrology - INAMHI</Publisher>
        /// <Overlay location="off">
        /// <Set expanded="true">
        /// <Item select="true">
        /// <Name>1:50K Topographic maps</Name>
        /// <Server url="http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/Cartas1_50k.gwc/service/wms" service="WMS" serverType="GeoWebCache"/>
        /// <WmsReqFormat>image/gif</WmsReqFormat>
        /// <IsTransparent>false</IsTransparent>
        /// <WebPath type="raster">http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/raster1-50k/ECU1-2c.ecw?access_key=web-mercator</WebPath>
        /// </Item>
        /// </Set>
        /// </Overlay>
        /// </Publisher>
        /// </summary>
        /// <returns>The web URI.</returns>
        /// <param name="blockCode">Block code.</param>
        private string getWebUri(string blockCode) {
            // blockCode is the href from the listing; it becomes the service path only if that
            // href is a bare file name.
            string uri = URI_PREFIX + @"/Cartas1_50k/GEOMASHUP/" + blockCode;
            XmlWebPage xmlWebPage = XmlWebPage.create (uri, false);
            if (xmlWebPage == null) {
                _logger.WarnFormat("getWebUri(): Can't get XML for {0}", blockCode);
                return null;
            }
            xmlWebPage.logNode (true);

            XmlNode searchedItemNode = xmlWebPage.searchNodeByNodeName ("Item");
            if (searchedItemNode == null) {
                _logger.WarnFormat ("getWebUri(): Can't find the item node for {0}", blockCode);
                return null;
            }

            int itemNodeCount = 0;
            // This is the parent of the first Item found, not necessarily the Overlay element;
            // only Items that are its direct children are counted.
            XmlNode overlayNode = searchedItemNode.ParentNode;
            foreach (XmlNode childNode in overlayNode) {
                if (childNode.Name == "Item") {
                    itemNodeCount++;
                }
            }
            if (itemNodeCount > 1) {
                _logger.WarnFormat ("getWebUri(): More then one item ({1}) was found for {0}.", blockCode, itemNodeCount);
            }
            // getItemNode counts from zero, so itemNodeCount - 1 selects the last Item under the
            // parent. When several Items exist, the last one wins.
            searchedItemNode = getItemNode (overlayNode, itemNodeCount - 1);	// Does not belong to NET collection stuff --> thus (itemNodeCount - 1)
            XmlNode webpathNode = xmlWebPage.searchNodeByNodeName (searchedItemNode, "WebPath");
            if (webpathNode == null) {
                _logger.WarnFormat ("getWebUri(): Can't find WebPath node for {0}", blockCode);
                return null;
            }
            // Takes the first child's text only; a WebPath node without a text child would throw
            // here and end the whole run through the catch in execute.
            string webPath = webpathNode.FirstChild.Value;
            int index = webPath.IndexOf (URI_PREFIX);
            // The web path must start exactly with URI_PREFIX; a prefix found further in, or not
            // at all (-1), is rejected so the Substring below never cuts at a wrong offset.
            if (index != 0) {
                _logger.WarnFormat ("getWebUri(): Can't orient in web path for {0}", blockCode);
                return null;
            }
            // Drops the service prefix plus the slash after it, so a web path of prefix +
            // "/Cartas1_50k/raster1-50k/ECU1-2c.ecw?access_key=web-mercator" gives
            // "Cartas1_50k/raster1-50k/ECU1-2c.ecw?access_key=web-mercator".
            webPath = webPath.Substring (URI_PREFIX.Length + 1, webPath.Length - URI_PREFIX.Length - 1);
            return webPath;
        }

        /// <summary>
        /// Returns the Item child with zero-based index itemNodeNr among Item siblings only, or
        /// null if there are fewer.
        /// </summary>
        private XmlNode getItemNode(XmlNode overlayNode, int itemNodeNr) {
            int itemNodeCount = 0;
            foreach (XmlNode childNode in overlayNode) {
                if (childNode.Name == "Item") {
                    if (itemNodeCount == itemNodeNr) {
                        return childNode;
                    }
                    itemNodeCount++;
                }
            }
            return null;
        }


        private bool verifyArguments() {
            return true;
        }
    }
}
