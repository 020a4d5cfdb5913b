/*
 * Loads ground control points from a comma-separated text file into the list kept by the
 * Georeference base. Each non-header, non-empty line becomes one point made of map and pixel
 * coordinates plus an enable flag.
 */
using System;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    public class PointsGeoreference : Georeference
    {
        public PointsGeoreference(string file, int mapEpsg, int gcpEpsg) : base (file, mapEpsg, gcpEpsg)
        {
            _isTransformed = false;
        }

        /// <summary>
        /// Expects exactly five comma-separated fields: mapX, mapY, pixelX, pixelY and enable. A
        /// missing comma makes IndexOf return -1, and the Substring call then throws.
        /// </summary>
        private GroundControlPoint getGroundControlPointFrom_PointsFileLine(string line)
        {
            double mapx = 0.0;
            double mapy = 0.0;
            double pixelx = 0.0;
            double pixely = 0.0;
            int cellStart = 0;
            int cellEnd = 0;

            cellStart = 0;
            cellEnd = line.IndexOf(",");
            String cell = line.Substring(cellStart, cellEnd - cellStart);
            // The invariant culture makes "." the decimal separator whatever the machine's locale.
            mapx = Convert.ToDouble(cell, CultureInfo.InvariantCulture);

            cellStart = cellEnd + 1;
            cellEnd = line.IndexOf(",", cellStart);
            cell = line.Substring(cellStart, cellEnd - cellStart);
            mapy = Convert.ToDouble(cell, CultureInfo.InvariantCulture);
            cellStart = cellEnd + 1;
            cellEnd = line.IndexOf(",", cellStart);
            cell = line.Substring(cellStart, cellEnd - cellStart);
            pixelx = Convert.ToDouble(cell, CultureInfo.InvariantCulture);
            cellStart = cellEnd + 1;
            cellEnd = line.IndexOf(",", cellStart);
            cell = line.Substring(cellStart, cellEnd - cellStart);
            pixely = Convert.ToDouble(cell, CultureInfo.InvariantCulture);
            cellStart = cellEnd + 1;
            cellEnd = line.Length;
            cell = line.Substring(cellStart, cellEnd - cellStart);
            int iEnable = Convert.ToInt32(cell);


            // Any nonzero value enables the point, so both "1" and "2" count as enabled.
            bool bEnable = ((iEnable == 0) ? false : true);
            // The GroundControlPoint constructor takes pixel coordinates first, which is the
            // reverse of the file's column order.
            return new GroundControlPoint(pixelx, pixely, mapx, mapy, bEnable);
        }

        /// <summary>
        /// Reads the file named by the base's _file line by line, so one malformed line stops the
        /// parse with an exception, and points already added stay in _gcps.
        /// </summary>
        protected override void parse()
        {
            using (StreamReader sr = new StreamReader(_file))
            {
                string read = null;
                while ((read = sr.ReadLine()) != null)
                {
                    // Only this exact header text and truly empty lines are skipped. A header with
                    // spaces or different casing is parsed as data and throws.
                    if (read != "mapX,mapY,pixelX,pixelY,enable" && read != "")
                    {
                        GroundControlPoint newGcp = getGroundControlPointFrom_PointsFileLine(read);
                        if (newGcp != null)
                        {
                            _gcps.Add(newGcp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A log4net logger named after this class through reflection.
        /// </summary>
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
