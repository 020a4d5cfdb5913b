/*
 * Builds small synthetic inputs with GDAL tools and checks two whole-map commands end to end. The
 * Piemonte test registers zipped sheet, elevation and vector data with TestData.serve under a
 * regional server path. It then runs /createPiemonteMap and inspects the JPEG 2000 map and the
 * intermediate shape files. The zoom-level test lays out coastline, SRTM, land-cover and OSM
 * inputs under a geo folder. It runs /createSelnoVel once for a GeoTIFF and once for a tile
 * database.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class WholeMapTests : FolderTest
    {
        public WholeMapTests()
        {
            TestData.installGdal();
            TestData.display();
        }

        /// <summary>
        /// Returns a GeoJSON Feature whose polygon is a square with lower-left corner (x, y) and
        /// side size, written as a closed ring of five positions. For example, square(p, 10, 42, 1)
        /// runs 10,42 → 11,42 → 11,43 → 10,43 → 10,42.
        /// </summary>
        private static string square(string properties, int x, int y, int size)
        {
            return "{\"type\":\"Feature\",\"properties\":{" + properties + "},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[[" + x + "," + y + "],[" + (x + size) + "," + y + "],[" +
                (x + size) + "," + (y + size) + "],[" + x + "," + (y + size) + "],[" + x + "," + y + "]]]}}";
        }

        [Fact]
        public void AssemblesThePiemonteSheetWithWaterForestsAndHillshades()
        {
            // Creates an 800 by 800 grid of 10 m cells starting at 428000, 5082000. A cell is
            // black wherever its 20-cell block indices sum to a multiple of 7, and white
            // elsewhere.
            TestData.asciiGrid(file("ctr.asc"), 428000, 5082000, 10, 800, "corner", (r, c) => (c / 20 + r / 20) % 7 == 0 ? 0 : 255);
            // Copying band 1 three times gives an RGB image, which is then reduced to a
            // four-colour paletted sheet.
            TestData.run("gdal_translate", "-ot", "Byte", "-b", "1", "-b", "1", "-b", "1", file("ctr.asc"), file("ctr.tif"));
            TestData.run("rgb2pct.py", "-n", "4", file("ctr.tif"), file("CTR_s072060.tif"));
            // The world file places the centre of the top-left pixel half a cell in: 428000 + 5 =
            // 428005, and 5082000 + 800 × 10 − 5 = 5089995.
            File.WriteAllText(file("CTR_s072060.tfw"), "10\n0\n0\n-10\n428005\n5089995\n");
            TestData.asciiGrid(file("DTM10_f072.asc"), 428000, 5082000, 10, 800);
            // Three squares with different TIPO codes; the second spans 432500–433300 east and
            // 5086000–5086800 north.
            shapes("f072_polygon", "", square("\"TIPO\":\"2.07.04\"", 430500, 5084000, 1500), square("\"TIPO\":\"2.03.02\"", 432500, 5086000, 800), square("\"TIPO\":\"2.03.01\"", 431000, 5087000, 600));
            shapes("f072l_arc", "", "{\"type\":\"Feature\",\"properties\":{\"TIPO\":\"1.03.01\"},\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[430000,5083500],[433500,5088500]]}}");
            string server = "www.regione.piemonte.it/risorseApplicative/GEOSCA/";
            TestData.serve(server + "CTR/CTR_s072060.zip", File.ReadAllBytes(TestData.zip(file("CTR_s072060.zip"), file("CTR_s072060.tif"), file("CTR_s072060.tfw"))));
            TestData.serve(server + "DTM10/DTM10_f072.zip", File.ReadAllBytes(TestData.zip(file("DTM10_f072.zip"), file("DTM10_f072.asc"))));
            TestData.serve(server + "CTRN50/CTRN50_f072.zip", File.ReadAllBytes(TestData.zip(file("CTRN50_f072.zip"),
                new[] { "f072_polygon", "f072l_arc" }.SelectMany(name => new[] { "shp", "shx", "dbf" }.Select(e => file(name + "." + e))).ToArray())));

            string work = Path.Combine(_dir, "work");
            int exitCode;
            // The extent is given as west, north, east, south in degrees. It is followed by the
            // target EPSG code for UTM zone 32N and a 10 m cell size, which the output's pixel
            // size must match.
            Start.run(out exitCode, "/createPiemonteMap", Path.Combine(_dir, "geo"), work, "T", "8.10", "45.95", "8.15", "45.90", "32632", "10");
            Assert.Equal(0, exitCode);
            string map = Path.Combine(work, "T.jp2");
            Assert.Contains("Pixel Size = (10.000", TestData.run("gdalinfo", map));
            // The point 432900, 5086400 lies inside the second square, so its hillshaded colour
            // must keep blue equal to green and above red.
            int[] lake = TestData.run("gdallocationinfo", "-valonly", "-geoloc", map, "432900", "5086400").Split('\n').Where(v => v != "").Select(int.Parse).ToArray();
            Assert.True(lake[0] < lake[1] && lake[1] == lake[2], "lake colour 148/248/248 with hillshade: " + string.Join(",", lake));
            // Exactly one of the three polygons ends up as a forest.
            Assert.Contains("Feature Count: 1", TestData.run("ogrinfo", "-so", "-al", Path.Combine(work, "Intermediate", "Forests.shp")));
            string contours = TestData.run("ogrinfo", "-so", "-al", Path.Combine(work, "Intermediate", "Contour_Lines_10.shp"));
            // More than 100 contours must come out of the elevation grid; fewer means the relief
            // was not used.
            Assert.True(int.Parse(Regex.Match(contours, @"Feature Count: (\d+)").Groups[1].Value) > 100, "the relief is lost: " + contours);

            // The same call moved two degrees east is rejected.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/createPiemonteMap", Path.Combine(_dir, "geo"), work, "T", "10.10", "45.95", "10.15", "45.90", "32632", "10"));
        }

        [Fact]
        public void CreatesTheMapOfAZoomLevelAndItsMobileMap()
        {
            string geo = Path.Combine(_dir, "geo");
            string coastlines = Path.Combine(geo, "Shape", "Coastlines");
            string dem = Path.Combine(geo, "Dem", "VFP");
            string corine = Path.Combine(geo, "LandCover", "Corine_100");
            Directory.CreateDirectory(coastlines);
            Directory.CreateDirectory(dem);
            Directory.CreateDirectory(Path.Combine(corine, "Vector"));
            // One coastline square, from 10 to 11 east and 42 to 43 north, covers the whole map
            // extent.
            shapes("processed_p", "", square("\"id\":1", 10, 42, 1));
            foreach (string extension in new[] { "shp", "shx", "dbf" })
            {
                File.Copy(file("processed_p." + extension), Path.Combine(coastlines, "processed_p." + extension));
            }
            TestData.srtmZip(dem);
            // A land-cover grid in EPSG:3035 whose 40-cell blocks cycle through six class values.
            TestData.asciiGrid(file("g100_06.asc"), 4330000, 2170000, 100, 400, "corner", (r, c) => new[] { 12, 23, 24, 25, 31, 32 }[(c / 40 + r / 40) % 6]);
            TestData.run("gdal_translate", "-ot", "Byte", "-a_srs", "EPSG:3035", file("g100_06.asc"), Path.Combine(corine, "g100_06.tif"));
            foreach (int code in new[] { 311, 312, 313, 332, 335 })
            {
                // Each class square is 4000 m wide and shifted east by 1000 m per code above 311.
                // So 311, 312 and 313 overlap, while 332 starts at 4361000 and 335 at 4364000.
                TestData.run("ogr2ogr", "-a_srs", "EPSG:3035", Path.Combine(corine, "Vector", "clc06_c" + code + ".shp"), shapes("c" + code, "", square("\"code\":" + code, 4340000 + (code - 311) * 1000, 2180000, 4000)));
            }
            File.WriteAllText(file("elba.osm"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<osm version=\"0.6\" generator=\"test\">\n" +
                string.Concat(Enumerable.Range(0, 15).Select(i => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "  <node id=\"{0}\" version=\"1\" timestamp=\"2020-01-01T00:00:00Z\" uid=\"1\" user=\"u\" changeset=\"1\" lat=\"{1}\" lon=\"{2}\"/>\n", i + 1, 42.77 + i % 3 * 0.02, 10.31 + i / 3 * 0.02))) + "</osm>\n");

            string work = Path.Combine(_dir, "work");
            string[] arguments = { "/createSelnoVel", file("elba.osm"), work, "T", geo, "10.30", "42.82", "10.40", "42.76", "50", "ZOOM13_SCALE_1_TO_000160000", "ZOOM13_SCALE_1_TO_000160000", "127", "2.0", "1", "GEOTIFF" };
            int exitCode;
            // The renderer finds its style sheet and fonts beside the program, so it runs on its own.
            TestData.runProgram(out exitCode, arguments);
            Assert.Equal(0, exitCode);
            string info = TestData.run("gdalinfo", Path.Combine(work, "T_13.tif"));
            // 19.1092570712 m is the Web Mercator resolution at zoom 13: 156543.03 / 2^13.
            Assert.Contains("Pixel Size = (19.1092570712", info);
            Assert.Contains("Pseudo-Mercator", info);

            // Only the output format changes, so the same run now writes a tile database.
            arguments[arguments.Length - 1] = "ORUXMAPS";
            TestData.runProgram(out exitCode, arguments);
            Assert.Equal(0, exitCode);
            // The grouped query must start with a row for zoom 13.
            Assert.StartsWith("13|", TestData.run("sqlite3", Path.Combine(work, "T_OSM_13", "OruxMapsImages.db"), "SELECT z, COUNT(*) FROM tiles GROUP BY z"));
        }
    }
}
