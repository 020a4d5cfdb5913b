/*
 * Checks the waypoint tools. The /gpx command turns a semicolon-separated hut list in Swiss grid
 * coordinates into GPX, and /parseWaypoints picks tagged positions out of free text. WaypointList
 * matches places across coordinate systems and writes WGS84 GPX. Every result is read back with
 * LINQ to XML.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SelnoVel.Waypoints;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class WaypointToolTests
    {
        /// <summary>
        /// The written GPX elements sit in this namespace, so Elements and Element find nothing
        /// without it.
        /// </summary>
        private static readonly XNamespace GPX = "http://www.topografix.com/GPX/1/1";

        [Fact]
        public void ConvertsSwissHutListToGpx()
        {
            string dir = TestData.newDir();
            // Each row holds a name, a height with its unit, and grid coordinates in kilometres
            // separated by a slash. The first row's 683.400 / 248.100 must come out near 47.378 N,
            // 8.543 E, with the height as the bare number 2100.
            File.WriteAllText(Path.Combine(dir, "huts.csv"), "Capanna A;2100 m;683.400 / 248.100;test\nCapanna B;1800 m;700.000 / 250.000;other one\n");
            int exitCode;
            Start.run(out exitCode, "/gpx", Path.Combine(dir, "huts.csv"), "Huts", ";");
            Assert.Equal(0, exitCode);
            XElement first = XDocument.Load(Path.Combine(dir, "Huts.gpx")).Root.Elements(GPX + "wpt").First();
            Assert.Equal(47.378, (double)first.Attribute("lat"), 3);
            Assert.Equal(8.543, (double)first.Attribute("lon"), 3);
            Assert.Equal("2100", first.Element(GPX + "ele").Value);
            Assert.Equal("Capanna A", first.Element(GPX + "name").Value);

            // One row without coordinates fails the whole file, and no partial Broken.gpx is left
            // behind.
            File.AppendAllText(Path.Combine(dir, "huts.csv"), "no coordinates here\n");
            Assert.Contains("A file can not be read", Start.run(out exitCode, "/gpx", Path.Combine(dir, "huts.csv"), "Broken", ";"));
            Assert.False(File.Exists(Path.Combine(dir, "Broken.gpx")));
            // A missing input file is reported as an invalid parameter.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/gpx", Path.Combine(dir, "none.csv"), "Huts", ";"));
        }

        [Fact]
        public void ParsesTaggedPositionsOnceAndOnlyInsideEcuador()
        {
            string dir = TestData.newDir();
            // The first GPS line has trailing text but the same four numbers as the third, so the
            // third is dropped as a repeat. The last GPS line lies outside Ecuador and is also
            // dropped, which leaves two points.
            File.WriteAllText(Path.Combine(dir, "notes.txt"), "Notes\nGPS: 512, 345, 9876, 123 near the river\nMAP: 300, 100, 9900, 0\nGPS: 512, 345, 9876, 123\nGPS: 900, 100, 5000, 100\n");
            int exitCode;
            Start.run(out exitCode, "/parseWaypoints", Path.Combine(dir, "notes.txt"), "wps");
            Assert.Equal(0, exitCode);
            XElement[] points = XDocument.Load(Path.Combine(dir, "wps.gpx")).Root.Elements(GPX + "wpt").ToArray();
            // Each name is the tag plus a three-digit running number counted over the points kept.
            Assert.Equal(new[] { "GPS_000", "MAP_001" }, points.Select(p => p.Element(GPX + "name").Value));
            Assert.Equal(-80.891, (double)points[0].Attribute("lon"), 3);
            Assert.Equal(-1.124, (double)points[0].Attribute("lat"), 3);
            Assert.Equal(-76.798, (double)points[1].Attribute("lon"), 3);
        }
    }

    public class WaypointListTests
    {
        [Fact]
        public void ContainsAPlaceWhateverItsNameAndWritesWgs84()
        {
            WaypointList list = new WaypointList();
            list.add(new Waypoint("A", "", 500, 683400, 248100, 21781, 100));
            // The same place given in WGS84 degrees, under another name and height, counts as
            // contained. A point 200 grid units east does not, so matching compares positions
            // only, within a limit below 200 units.
            Assert.True(list.contains(new Waypoint("B", "", 0, 8.54301, 47.37846, 4326, 100)));
            Assert.False(list.contains(new Waypoint("A", "", 500, 683600, 248100, 21781, 100)));

            string file = Path.Combine(TestData.newDir(), "a.gpx");
            // The GPX output converts the grid position to longitude and latitude.
            list.writeToGpx(file);
            XElement point = XDocument.Load(file).Root.Elements().First();
            Assert.Equal(8.543, (double)point.Attribute("lon"), 3);
            Assert.Equal(47.378, (double)point.Attribute("lat"), 3);
        }
    }
}
