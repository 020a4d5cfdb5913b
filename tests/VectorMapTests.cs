/*
 * Runs the two map commands end to end in a fresh folder with GDAL installed. The first test
 * compiles a one-node OSM file together with a forest shape layer. The second turns a compiled map
 * into an ECW raster, which gdalinfo and gdallocationinfo then check. Each test reruns its command
 * with bare file names from inside the folder, and each ends with one rejected call whose error
 * text is asserted.
 */
using System.IO;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class VectorMapTests : FolderTest
    {
        public VectorMapTests()
        {
            TestData.installGdal();
        }

        [Fact]
        public void CompilesTheOsmDataWithTheShapeLayers()
        {
            File.WriteAllText(file("in.osm"), "<?xml version=\"1.0\"?><osm version=\"0.6\"><node id=\"1\" lat=\"46.05\" lon=\"8.1\"/></osm>");
            shapes("forest", "", "{\"type\":\"Feature\",\"properties\":{},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[[0,0],[1,0],[1,1],[0,0]]]}}");
            int exitCode;
            // The extent arguments are west 8.0, north 46.1, east 8.2 and south 46.0. The compiled
            // output lists them as west, south, east, north and drops trailing zeros, so they come
            // back as /extent=8,46,8.2,46.1.
            Start.run(out exitCode, "/osmToCartotype", file("in.osm"), "", file("forest.shp"), "", "", "", "", "8.0", "46.1", "8.2", "46.0", file("out.ctm1"));
            Assert.Equal(0, exitCode);
            // The shape layer is written into forestlines.xml with a spherical Mercator projection
            // whose radius equals the WGS84 semi-major axis.
            Assert.Contains("Proj4='+proj=merc +a=6378137 +b=6378137", File.ReadAllText(file("forestlines.xml")));
            string compiled = File.ReadAllText(file("out.ctm1"));
            Assert.Contains("/extent=8,46,8.2,46.1", compiled);
            Assert.Contains("/input=forestlines.xml", compiled);

            // Files named without a folder lie in the current one.
            TestData.runProgramIn(_dir, null, out exitCode, "/osmToCartotype", "in.osm", "", "forest.shp", "", "", "", "", "8.0", "46.1", "8.2", "46.0", "bare.ctm1");
            Assert.Equal(0, exitCode);
            // Run from inside the folder, the bare name forest.shp still resolves to the full
            // folder path, and it is stored without its extension.
            Assert.Contains("Name='" + _dir + "\\forest'", File.ReadAllText(file("forestlines.xml")));
            // With no shape layer and a .map output, the call returns this error text instead of
            // writing a map.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/osmToCartotype", file("in.osm"), "", "", "", "", "", "", "8.0", "46.1", "8.2", "46.0", file("out.map")));
        }

        [Fact]
        public void StitchesTheRenderedTilesIntoARaster()
        {
            File.WriteAllText(file("out.ctm1"), "CTM1 stand-in\n");
            int exitCode;
            // The renderer's style sheet and fonts are found beside the program, so it runs on its own.
            TestData.runProgram(out exitCode, "/cartotypeToEcw", file("out.ctm1"), file("map.ecw"), "8.0", "46.1", "8.2", "46.0", "14", "0");
            Assert.Equal(0, exitCode);
            string info = TestData.run("gdalinfo", file("map.ecw"));
            // The pixel size is the Web Mercator resolution at zoom 14: 156543.03 / 2^14 ≈ 9.5546
            // metres.
            Assert.Contains("Size is 2048, 1280", info);
            Assert.Contains("Pixel Size = (9.5546", info);
            Assert.Contains("Pseudo-Mercator", info);
            // White, the background that ForestTool tints where the land cover has forests.
            Assert.Equal("255\n255\n255\n", TestData.run("gdallocationinfo", "-valonly", file("map.ecw"), "10", "10"));
            TestData.runProgramIn(_dir, null, out exitCode, "/cartotypeToEcw", "out.ctm1", "bare.ecw", "8.0", "46.1", "8.2", "46.0", "14", "0");
            Assert.Contains("Size is 2048, 1280", TestData.run("gdalinfo", file("bare.ecw")));
            // Zoom 4 is refused for this 0.2 by 0.1 degree extent.
            Assert.Contains("Extent is too small for the zoom", TestData.runProgram(out exitCode, "/cartotypeToEcw", file("out.ctm1"), file("map4.ecw"), "8.0", "46.1", "8.2", "46.0", "4", "0"));
        }
    }
}
