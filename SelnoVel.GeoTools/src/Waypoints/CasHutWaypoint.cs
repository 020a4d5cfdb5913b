using System;
using System.Globalization;
using System.Xml;

namespace SelnoVel.Waypoints
{
    /// <summary>
    /// One row of a hut table of the region pages: the cells hold the name, the altitude
    /// ("2100 m"), the Swiss grid coordinates ("683.400 / 248.100", EPSG 21781) and a description,
    /// followed by further cells that are not read. Throws when the row can't be read. The uri is
    /// the region page the row comes from.
    /// </summary>
    public class CasHutWaypoint : HutWaypoint
    {
        public CasHutWaypoint(XmlNode row, string uri)
        {
            name = row.ChildNodes[0].InnerText.Trim();
            altitude = Convert.ToDouble(row.ChildNodes[1].InnerText.Replace("m", "").Trim(), CultureInfo.InvariantCulture);
            string[] coordinates = row.ChildNodes[2].InnerText.Replace(".", "").Replace(" ", "").Split('/');
            _x = Convert.ToDouble(coordinates[0], CultureInfo.InvariantCulture);
            _y = Convert.ToDouble(coordinates[1], CultureInfo.InvariantCulture);
            _epsg = 21781;
            description = row.ChildNodes[3].InnerText.Trim();
        }
    }
}
