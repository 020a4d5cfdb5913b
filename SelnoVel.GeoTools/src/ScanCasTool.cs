/*
 * Scrapes hut listings from two fixed lists of regional web pages and writes each list's huts to a
 * CSV file and a GPX file. process runs scanCategory once per list. scanCategory starts a fresh
 * WaypointList and calls scanRegion for each page. scanRegion fetches the page, rewrites it as
 * XHTML with Tidy, loads it as XML, finds the table body and turns each row with enough cells into
 * a CasHutWaypoint added to the shared _waypointList. Failures of a single row, page or category
 * are logged and skipped, so process returns SUCCESS even when some or all pages fail.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using HtmlAgilityPack;
using log4net;
using TidyNet;
using SelnoVel.Waypoints;

namespace SelnoVel.GeoTools
{
    public class ScanCasTool : BaseTool
    {
        private const string TOOL_COMMAND_LINE = "/cas";
        /// <summary>
        /// Shared by scanCategory and scanRegion: it is replaced at the start of each category and
        /// set to null after that category is written, so scanRegion relies on being called between
        /// those two points.
        /// </summary>
        private WaypointList _waypointList = new WaypointList();

        public ScanCasTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        /// <summary>
        /// Pages of the category that process scans second, written to the "SwissAlpineCubHuts"
        /// files.
        /// </summary>
        private readonly string[] CAS_REGION_URIS = {
            "http://www.alternatives-wandern.ch/ausland_huetten/frankreich.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/waadt.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/wallis.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/bern.htm",
            "http://www.alternatives-wandern.ch/ausland_huetten/italien.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/nidwalden.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/schwyz.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/uri.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/tessin.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/glarus.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/stgallen.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/appenzell.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/liechtenstein.htm",
            "http://www.alternatives-wandern.ch/sac_huetten/graubuenden.htm",
            "http://www.alternatives-wandern.ch/ausland_huetten/oesterreich.htm"
        };

        /// <summary>
        /// Pages of the category that process scans first, written to the "SwissAlternativeHuts"
        /// files.
        /// </summary>
        private readonly string[] OTHER_REGION_URIS = {
            "http://www.alternatives-wandern.ch/huettenverzeichnis/aargau.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/appenzell.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/baselland.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/bern.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/fribourg.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/genf.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/glarus.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/graubuenden.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/jura.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/liechtenstein.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/luzern.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/neuenburg.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/nidwalden.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/schaffhausen.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/schwyz.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/solothurn.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/stgallen.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/tessin.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/thurgau.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/uri.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/waadt.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/wallis.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/zuerich.htm",
            "http://www.alternatives-wandern.ch/huettenverzeichnis/zug.htm"
        };

        /// <summary>
        /// Depth-first search that returns the first tbody in document order, or null if there is
        /// none. It descends only into the document and element nodes, and because it checks
        /// children by name, a tbody passed in directly is not returned.
        /// </summary>
        private XmlNode getTableNode(XmlNode xmlNode)
        {
            if (xmlNode.NodeType == XmlNodeType.Document || xmlNode.NodeType == XmlNodeType.Element)
            {
                foreach (XmlNode node in xmlNode)
                {
                    if (node.Name == "tbody")
                    {
                        return (node);
                    }
                    XmlNode ret = getTableNode(node);
                    if (ret != null)
                    {
                        return (ret);
                    }
                }
            }

            return (null);
        }

        /// <summary>
        /// Logs the path of every node below xmlNode, joining node names with backslashes; called
        /// with the document and an empty path, it logs "\#document", then "\#document\html" and so
        /// on.
        /// </summary>
        private void logNode(XmlNode xmlNode, string lastPath)
        {
            string nodePath = lastPath + @"\" + xmlNode.Name;
            _logger.InfoFormat("logNode(): nodePath={0}", nodePath);

            if (xmlNode.Attributes != null)
            {
                foreach (var xmlAttribute in xmlNode.Attributes)
                {
                    var attr = (XmlAttribute) xmlAttribute;
                }
            }

            switch (xmlNode.NodeType)
            {
                case XmlNodeType.Element:
                    {
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            if (xmlNode.HasChildNodes)
            {
                foreach (XmlNode node in xmlNode)
                {
                    logNode(node, nodePath);
                }
            }
        }

        private void scanRegion(string uri)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            // KeepAlive is false, so the connection is not kept for reuse after each page.
            request.KeepAlive = false;

            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream responseStream = response.GetResponseStream();
                // The page is decoded as ISO-8859-1, re-encoded as UTF-8 bytes for Tidy, and
                // Tidy's output is read back as UTF-8.
                Encoding encoding = Encoding.GetEncoding("iso-8859-1");
                StreamReader streamReader = new StreamReader(responseStream, encoding);

                Tidy clean = new Tidy();
                clean.Options.DocType = DocType.Strict;
                clean.Options.DropFontTags = true;
                clean.Options.LogicalEmphasis = true;
                clean.Options.Xhtml = true;
                clean.Options.XmlOut = true;
                clean.Options.MakeClean = true;
                clean.Options.TidyMark = false;
                TidyMessageCollection tidyMessages = new TidyMessageCollection();
                MemoryStream inStream = new MemoryStream();
                MemoryStream outStream = new MemoryStream();
                
                byte[] bytes = Encoding.UTF8.GetBytes(streamReader.ReadToEnd());
                // The response is closed only after the whole body has been read into memory by
                // ReadToEnd.
                response.Close();
                inStream.Write(bytes,0,bytes.Length);
                // Rewinds the input stream so Tidy reads from the first byte rather than the end
                // left by Write.
                inStream.Position = 0;
                clean.Parse(inStream, outStream, tidyMessages);

                string cleanedHtml = Encoding.UTF8.GetString(outStream.ToArray());
                outStream.Position = 0;

                cleanedHtml = cleanedHtml.Replace(@"http://www.w3.org/TR/html4/loose.dtd", @"loose.dtd");
                cleanedHtml = cleanedHtml.Replace(@"http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd", @"xhtml1-strict.dtd");

                XmlDocument xmlDoc = new XmlDocument();

                xmlDoc.LoadXml(cleanedHtml);
                // The fixed path, the table in the second div under body, is tried first; if the
                // page layout differs, the generic search takes the first tbody anywhere in the
                // document.
                XmlNode tableBody = xmlDoc.SelectSingleNode("/html/body/div[2]/table/tbody");

                if (tableBody == null)
                {
                    tableBody = getTableNode(xmlDoc);
                }

                if (tableBody == null)
                {
                    _logger.WarnFormat("scanRegion(): The region has no tbody uri {0}", uri);
                    return;
                }

                for (XmlNode node = tableBody.FirstChild; node != null; node = node.NextSibling)
                {
                    // Children of tbody with fewer than 11 child nodes of any kind are passed over
                    // without trying to build a waypoint.
                    if (node.ChildNodes.Count < 11)
                    {
                        continue;
                    }

                    try
                    {
                        // A row that CasHutWaypoint rejects by throwing is logged and skipped, and
                        // the loop goes on with the next row; the page uri is passed along with
                        // the row.
                        Waypoint waypoint = new CasHutWaypoint(node, uri);
                        _waypointList.add(waypoint);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorFormat("scanRegion(): ex={0}", ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("scanRegion(): uri = {0}, ex={1}", uri, ex.ToString());
            }
        }

        private void scanCategory(string[] regionUris, string fileName)
        {
            try
            {
                // A fresh list for each category keeps huts from the two categories out of each
                // other's files.
                _waypointList = new WaypointList();
                foreach (var uri in regionUris)
                {
                    scanRegion(uri);
                }

                // Output names are the category name plus ".csv" and ".gpx", with no directory
                // part.
                _waypointList.writeToCsv(fileName + ".csv");
                _waypointList.writeToGpx(fileName + ".gpx");
                _waypointList = null;
            }
            catch (Exception ex)
            {
                // A failure here ends only this category; process still goes on to scan the next
                // one.
                _logger.ErrorFormat("scanCategory(): Exception during execution = {0}", ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Takes no parameters and always scans the same two fixed categories.
        /// </summary>
        public int execute()
        {
            executionStarted();

            if (!verifyArguments())
            {
                return ((int)ReturnCodes.ERROR_PARAMETER);
            }

            try
            {
                return (process());
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return ((int)ReturnCodes.ERROR_EXECUTION);
            }
        }

        private int process()
        {
            scanCategory(OTHER_REGION_URIS, "SwissAlternativeHuts");
            scanCategory(CAS_REGION_URIS, "SwissAlpineCubHuts");

            return (int)ReturnCodes.SUCCESS;
        }

        /// <summary>
        /// There are no arguments to check, so execution is never rejected here.
        /// </summary>
        private bool verifyArguments()
        {
            return (true);
        }

        #region private members

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }


}
