/*
 * Collects hut waypoints by requesting a detail page for every id from 1 to 826 from one fixed web
 * address, one request after another. getHutWaypoint() decodes each response as ISO-8859-1 and
 * hands the reader to CaiHutWaypoint, which reads the data from it; ids that yield an empty name,
 * and requests that throw, are skipped. process() gathers the rest in a WaypointList and writes it
 * to a CSV file. verifyArguments() accepts everything, so execute() always reaches process().
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using log4net;
using SelnoVel.Interfaces;
using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.Waypoints;

namespace SelnoVel.GeoTools
{
    public class ScanCaiTool: BaseTool
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/cai";

        public ScanCaiTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        private HutWaypoint getHutWaypoint(int id)
        {
            var url = string.Format("http://testdb.lanponet.it/caipiemonte/index.php?option=com_Rifugi&view=dettaglio&id={0}", id);
            var webRequest = (HttpWebRequest)HttpWebRequest.Create(url);
            // Each request opens its own connection, which is not kept alive for the next id.
            webRequest.KeepAlive = false;
            try
            {
                var response = (HttpWebResponse)webRequest.GetResponse();
                Stream responseStream = response.GetResponseStream();
                Encoding encode = System.Text.Encoding.GetEncoding("iso-8859-1");
                // Pipes the stream to a higher level stream reader with the required encoding format. 
                StreamReader readStream = new StreamReader(responseStream, encode);

                    
                HutWaypoint wp = new CaiHutWaypoint(url, id, readStream);
                response.Close();
                // An empty name is taken as an id with no entry.
                if (wp.name == "") return null; //as this is no existing Id
                return wp;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("getHutWaypoint(): id = {0}, ex={1}", id, ex.ToString());
                return null;
            }
        }

        // **************************************
        public int execute()
        {
            executionStarted();
            if (!verifyArguments())
            {
                return ERROR_PARAMETER_VERIFICATION;
            }
            try
            {
                return process();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return ERROR_EXCEPTION; // Mono Interruption
            }
        }

        private int process()
        {
            var waypoints = new WaypointList();
            // The id range is fixed at 1..826 inclusive; no argument changes it.
            for (int i = 1; i <= 826; i++)
            {
                var wp=getHutWaypoint(i);
                if (wp != null)
                {
                    waypoints.add(wp);
                    _logger.InfoFormat("getHutWaypoint(): Id={0}, Name={1}", i, wp.name);
                }
            }
            // A relative path, so the file lands in the process's current directory.
            waypoints.writeToCsv(@"ItalyHuts.csv");
            return 0;
        }

        // ***********************************************************
        private bool verifyArguments()
        {
            return true;
        }

    }

}
