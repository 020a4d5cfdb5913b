/*
 * Collects waypoints in the order they are added and writes them out either as a GPX 1.1 file or
 * as semicolon-separated text lines. Both writers ask each waypoint for its position in WGS84
 * through getCoordinates, so an exception thrown there for a waypoint that can't be transformed
 * ends the writing. contains compares waypoints by distance, not by name, so whether a duplicate
 * gets added is the caller's choice.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SelnoVel.DotNetProj4;

namespace SelnoVel.Waypoints
{
    public class WaypointList
    {
        private readonly List<Waypoint> _waypoints = new List<Waypoint>();

        public void add(Waypoint waypoint)
        {
            _waypoints.Add(waypoint);
        }

        public int count()
        {
            return _waypoints.Count;
        }

        /// <summary>
        /// Whether a waypoint at the same place is in the list; the names don't count.
        /// </summary>
        public bool contains(Waypoint waypoint)
        {
            // Linear scan with one haversine distance per entry. The limit is the list entry's
            // proximity, not the argument's: a hut with 100 m in the list matches a point 80 m
            // away, even when the argument's own proximity is 50.
            return _waypoints.Any(w => w.isAtSamePlace(waypoint));
        }

        /// <summary>
        /// Writes the waypoints as GPX 1.1 in WGS84 with name, description and elevation.
        /// </summary>
        public void writeToGpx(string file)
        {
            const string GPX = "http://www.topografix.com/GPX/1/1";
            // UTF8Encoding(false) writes no byte order mark.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(file, settings))
            {
                writer.WriteStartElement("gpx", GPX);
                writer.WriteAttributeString("version", "1.1");
                writer.WriteAttributeString("creator", "GeoToolsCmd");
                foreach (Waypoint waypoint in _waypoints)
                {
                    double elevation, lon, lat;
                    // Only lon and lat are transformed; elevation is the stored altitude,
                    // unchanged.
                    waypoint.getCoordinates(Proj4.WORLD_GEODETIC_SYSTEM, out elevation, out lon, out lat);
                    writer.WriteStartElement("wpt", GPX);
                    // Seven decimals of a degree come to about a centimetre. The invariant culture
                    // keeps the dot as the decimal separator on every machine locale.
                    writer.WriteAttributeString("lat", lat.ToString("0.0000000", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("lon", lon.ToString("0.0000000", CultureInfo.InvariantCulture));
                    writer.WriteElementString("ele", GPX, elevation.ToString(CultureInfo.InvariantCulture));
                    writer.WriteElementString("name", GPX, waypoint.name);
                    writer.WriteElementString("desc", GPX, waypoint.description);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Writes one line per waypoint: name;description;elevation;longitude;latitude (WGS84).
        /// </summary>
        public void writeToCsv(string file)
        {
            using (StreamWriter writer = new StreamWriter(file, false, new UTF8Encoding(false)))
            {
                foreach (Waypoint waypoint in _waypoints)
                {
                    double elevation, lon, lat;
                    waypoint.getCoordinates(Proj4.WORLD_GEODETIC_SYSTEM, out elevation, out lon, out lat);
                    // Fields go out without quoting, so a semicolon inside a name or description
                    // adds a column.
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0};{1};{2};{3:0.0000000};{4:0.0000000}",
                        waypoint.name, waypoint.description, elevation, lon, lat));
                }
            }
        }
    }
}
