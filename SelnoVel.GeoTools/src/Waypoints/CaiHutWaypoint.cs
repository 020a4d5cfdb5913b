using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HtmlAgilityPack;
using SelnoVel.DotNetProj4;

namespace SelnoVel.Waypoints
{
    /// <summary>
    /// One hut page of the CAI Piemonte list. The page holds a table of two-cell rows, a label
    /// and its value: Nome, Quota (m), Latitudine and Longitudine (WGS84 degrees). A page of an
    /// id without a record has no name, and the hut's name is then "". The description is the
    /// page's address.
    /// </summary>
    public class CaiHutWaypoint : HutWaypoint
    {
        public CaiHutWaypoint(string url, int id, StreamReader page)
        {
            HtmlDocument document = new HtmlDocument();
            document.LoadHtml(page.ReadToEnd());
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (HtmlNode row in document.DocumentNode.SelectNodes("//tr") ?? new HtmlNodeCollection(null))
            {
                HtmlNodeCollection cells = row.SelectNodes("td|th");
                if (cells != null && cells.Count == 2)
                {
                    fields[HtmlEntity.DeEntitize(cells[0].InnerText).Trim()] = HtmlEntity.DeEntitize(cells[1].InnerText).Trim();
                }
            }

            string value;
            name = fields.TryGetValue("Nome", out value) ? value : "";
            description = url;
            _epsg = Proj4.WORLD_GEODETIC_SYSTEM;
            if (name == "")
            {
                return;
            }
            altitude = number(fields["Quota"].Replace("m", ""));
            _y = number(fields["Latitudine"]);
            _x = number(fields["Longitudine"]);
        }

        private static double number(string text)
        {
            return Convert.ToDouble(text.Trim().Replace(',', '.'), CultureInfo.InvariantCulture);
        }
    }
}
