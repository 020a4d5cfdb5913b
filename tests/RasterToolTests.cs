/*
 * Checks the raster command-line tools end to end. Each test writes small JPEG 2000 inputs with
 * TestData, runs a tool either in-process through Start.run or as a separate process through
 * TestData.runProgramIn, and reads the products back with GDAL's command-line programs. Failures
 * are checked by searching the log text that Start.run returns. GeoreferenceTests instead calls
 * Georeference.create directly on hand-written QGIS points and OziExplorer map files.
 */
using System.IO;
using System.Linq;
using SelnoVel.DotNetEcwLib;
using SelnoVel.GeoDataAbstractionLayer;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    /// <summary>
    /// Each test instance gets its own new folder from FolderTest, so file names can repeat across
    /// tests without clashing.
    /// </summary>
    public class RasterToolTests : FolderTest
    {
        /// <summary>
        /// Asks gdallocationinfo for every band's value at column x and row y and returns one
        /// integer per band, in band order. The empty entry after the final newline is dropped
        /// before parsing.
        /// </summary>
        private static int[] pixel(string raster, int x, int y)
        {
            return TestData.run("gdallocationinfo", "-valonly", raster, x.ToString(), y.ToString()).Split('\n').Where(v => v != "").Select(int.Parse).ToArray();
        }

        public RasterToolTests()
        {
            // The GDAL programs used below need GDAL installed first; installGdal does this once
            // per test process.
            TestData.installGdal();
        }

        [Fact]
        public void DarkensTheColourByTheShade()
        {
            // color.jp2 has the bands 200, column and 100, and hill.jp2 has one band of twice the
            // row, wrapped at 256. At column 0, row 0 the shade is 0, and the expected output
            // halves each colour band: 200, 0, 100 become 100, 0, 50.
            TestData.jp2(file("color.jp2"), (r, c) => 200, (r, c) => c, (r, c) => 100);
            TestData.jp2(file("hill.jp2"), (r, c) => r * 2 % 256);
            int exitCode;
            Start.run(out exitCode, "/hillshader", file("color.jp2"), file("hill.jp2"), file("out.jp2"), "0");
            Assert.Equal(0, exitCode);
            Assert.Contains("Size is 255, 255", TestData.run("gdalinfo", file("out.jp2")));
            Assert.Equal(new[] { 100, 0, 50 }, pixel(file("out.jp2"), 0, 0));
            // At column 50, row 100 the input colour is 200, 50, 100 under a shade of 200, and the
            // expected output is lighter than the halved colour.
            Assert.Equal(new[] { 178, 44, 89 }, pixel(file("out.jp2"), 50, 100));

            // A hillshade in three bands, and an output named without a folder.
            TestData.jp2(file("hill3.jp2"), (r, c) => c, (r, c) => c, (r, c) => c);
            // This run is a separate process with the test folder as its working directory, so the
            // bare file names must be resolved against that folder. The three-band shade equals
            // the column, which is 50 at the checked pixel.
            TestData.runProgramIn(_dir, null, out exitCode, "/hillshader", "color.jp2", "hill3.jp2", "bare.jp2", "0");
            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { 119, 29, 59 }, pixel(file("bare.jp2"), 50, 100));

            // Resampling to 20 m cells gives the shade a cell size unlike the 10 m colour map,
            // which the tool must refuse.
            TestData.run("gdal_translate", "-tr", "20", "20", file("hill.jp2"), file("coarse.tif"));
            TestData.run("gdal_translate", "-of", "JP2OpenJPEG", file("coarse.tif"), file("coarse.jp2"));
            Assert.Contains("The cell size of different maps doesn't match", Start.run(out exitCode, "/hillshader", file("color.jp2"), file("coarse.jp2"), file("out2.jp2"), "0"));
            // This keeps the same 2560 m extent but moves it to 700000/5100000, far from the
            // colour map's 600000..602560 east and 5000000..5002560 north, so the two maps share
            // no area.
            TestData.run("gdal_translate", "-a_ullr", "700000", "5100000", "702560", "5097440", "-of", "JP2OpenJPEG", file("hill.jp2"), file("far.jp2"));
            Assert.Contains("Two maps don't overlapp", Start.run(out exitCode, "/hillshader", file("color.jp2"), file("far.jp2"), file("out3.jp2"), "0"));
        }

        [Fact]
        public void TintsWhitePixelsWhereTheForestIsInRange()
        {
            // Red is 255 only left of column 200, and forest density is column × 100 / 255,
            // truncated. At column 10 the density is 3, outside 50..100, so the pixel stays 255,
            // 255, 250. At column 150 it is 58, inside the range, and the white pixel is tinted.
            // At column 220 it is 86, but red is 100, so the pixel stays unchanged.
            TestData.jp2(file("topo.jp2"), (r, c) => c < 200 ? 255 : 100, (r, c) => 255, (r, c) => 250);
            TestData.jp2(file("forest.jp2"), (r, c) => c * 100 / 255);
            int exitCode;
            Start.run(out exitCode, "/mergeForests", file("topo.jp2"), file("forest.jp2"), file("out.jp2"), "50", "100", "60", "240");
            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { 255, 255, 250 }, pixel(file("out.jp2"), 10, 5));
            Assert.Equal(new[] { 221, 240, 207 }, pixel(file("out.jp2"), 150, 5));
            Assert.Equal(new[] { 100, 255, 250 }, pixel(file("out.jp2"), 220, 5));
            TestData.runProgramIn(_dir, null, out exitCode, "/mergeForests", "topo.jp2", "forest.jp2", "bare.jp2", "50", "100", "60", "240");
            Assert.Equal(new[] { 221, 240, 207 }, pixel(file("bare.jp2"), 150, 5));
            // Here the first range bound, 90, lies above the second, 50, and the parameters are
            // refused.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/mergeForests", file("topo.jp2"), file("forest.jp2"), file("out2.jp2"), "90", "50", "60", "240"));
        }

        [Fact]
        public void ReprojectsTheWholeMapOrItsExtent()
        {
            // The single-band grid is given a WGS 84 frame from 8.0 to 8.1 east and 46.0 to 46.1
            // north.
            TestData.jp2(file("utm.jp2"), (r, c) => c);
            TestData.run("gdal_translate", "-a_srs", "EPSG:4326", "-a_ullr", "8.0", "46.1", "8.1", "46.0", "-of", "JP2OpenJPEG", file("utm.jp2"), file("src.jp2"));
            int exitCode;
            // The four zeros ask for the whole map, and the out folder does not exist yet. The
            // expected 111 columns equal 0.1° of longitude, about 11132 web Mercator metres,
            // divided by 100.
            Start.run(out exitCode, "/warpEcw", file("src.jp2"), "4326", "0", Path.Combine(_dir, "out", "dst.jp2"), "900913", "100", "BILINEAR", "0", "0", "0", "0");
            Assert.Equal(0, exitCode);
            string info = TestData.run("gdalinfo", Path.Combine(_dir, "out", "dst.jp2"));
            Assert.Contains("Pseudo-Mercator", info);
            Assert.Contains("Size is 111, 160", info);
            // No Temp folder may remain beside the output once the run ends.
            Assert.False(Directory.Exists(Path.Combine(_dir, "out", "Temp")));

            // Here the four numbers cut out west 8.02, north 46.08, east 8.06 and south 46.03 in
            // the source's degrees. The checked origin and lower right corner are web Mercator
            // metres.
            Start.run(out exitCode, "/warpEcw", file("src.jp2"), "4326", "0", Path.Combine(_dir, "out", "cut.jp2"), "900913", "100", "BILINEAR", "8.02", "46.08", "8.06", "46.03");
            Assert.Equal(0, exitCode);
            info = TestData.run("gdalinfo", Path.Combine(_dir, "out", "cut.jp2"));
            Assert.Contains("Origin = (892773.", info);
            Assert.Contains("Lower Right (  897173.", info);

            // The source's no-data value becomes the target's 0; a file without EPSG code is cut in
            // the code given for it.
            TestData.jp2(file("holes.jp2"), (r, c) => c < 128 ? 255 : c);
            // Columns under 128 hold 255, the no-data value passed here, so column 50 must read 0
            // in the output. Column 200 holds 200 and must not read 0.
            Start.run(out exitCode, "/warpEcw", file("holes.jp2"), "0", "255", Path.Combine(_dir, "out", "holes.jp2"), "32632", "10", "NEAR", "0", "0", "0", "0");
            Assert.Equal(0, pixel(Path.Combine(_dir, "out", "holes.jp2"), 50, 50)[0]);
            Assert.NotEqual(0, pixel(Path.Combine(_dir, "out", "holes.jp2"), 200, 50)[0]);
            // asciiGrid writes no spatial reference, so plain.ecw, a GeoTIFF despite its name, has
            // no EPSG code of its own.
            TestData.run("gdal_translate", "-of", "GTiff", TestData.asciiGrid(file("plain.asc"), 600000, 5000000, 10, 256), file("plain.ecw"));
            Start.run(out exitCode, "/warpEcw", file("plain.ecw"), "32632", "0", Path.Combine(_dir, "out", "plain.ecw"), "900913", "20", "NEAR", "10.28", "45.165", "10.30", "45.15");
            Assert.Equal(0, exitCode);
            Assert.Contains("Pseudo-Mercator", TestData.run("gdalinfo", Path.Combine(_dir, "out", "plain.ecw")));

            // A text file under a raster name cannot be opened, and the tool reports this in its
            // log.
            File.WriteAllText(file("text.ecw"), "no raster");
            Assert.Contains("Not possible to open source file", Start.run(out exitCode, "/warpEcw", file("text.ecw"), "0", "0", Path.Combine(_dir, "out", "x.ecw"), "900913", "20", "NEAR", "0", "0", "0", "0"));
        }

        [Fact]
        public void GeoreferencesMergesAndReprojectsScannedMaps()
        {
            TestData.jp2(file("scan.jp2"), (r, c) => c, (r, c) => r, (r, c) => 100);
            // The 256-cell scan is scaled to a 400 × 400 JPEG, so control points at pixels 0 and
            // 400 mark its corners.
            TestData.run("gdal_translate", "-of", "JPEG", "-outsize", "400", "400", file("scan.jp2"), file("a.jpg"));
            File.Copy(file("a.jpg"), file("b.jpg"));
            // This removes the side file that gdal_translate wrote beside a.jpg, so a.jpg is
            // placed through a.points alone. b.jpg was copied without such a file.
            File.Delete(file("a.jpg.aux.xml"));
            // In the QGIS points file, pixel rows count downward as negative numbers, so -400 is
            // the bottom edge. a.jpg spans 8.0 to 8.1 east.
            File.WriteAllText(file("a.points"), "mapX,mapY,pixelX,pixelY,enable\n8.0,46.1,0,0,1\n8.1,46.1,400,0,1\n8.0,46.0,0,-400,1\n8.1,46.0,400,-400,1\n");
            // The OziExplorer points give degrees and minutes: "46, 6.0" is 46.1 and "8,12.0" is
            // 8.2. So b.jpg spans 8.1 to 8.2 east, right beside a.jpg.
            File.WriteAllText(file("b.map"), "OziExplorer Map Data File Version 2.2\nb\nb.jpg\n" +
                "Point01,xy,    0,    0,in, deg,  46, 6.0,N,   8, 6.0,E, grid,   ,           ,           ,N\n" +
                "Point02,xy,  400,    0,in, deg,  46, 6.0,N,   8,12.0,E, grid,   ,           ,           ,N\n" +
                "Point03,xy,    0,  400,in, deg,  46, 0.0,N,   8, 6.0,E, grid,   ,           ,           ,N\n" +
                "Point04,xy,  400,  400,in, deg,  46, 0.0,N,   8,12.0,E, grid,   ,           ,           ,N\n");
            int exitCode;
            // All jpg files in the folder are georeferenced and merged into one map named Test.
            // Copies in 4326 and in 900913 are expected under Merged, and the log gives the path
            // with a backslash.
            string log = Start.run(out exitCode, "/georef", "4326", "4326", _dir, "jpg", "Test", "1000");
            Assert.Equal(0, exitCode);
            Assert.Contains(@"Output file: " + _dir + @"\Merged\Test_EPSG900913.ecw", log);
            // The merged map's east edge lies near 8.2, where b.jpg ends.
            Assert.Contains("Upper Right (   8.1976294,  46.1000000)", TestData.run("gdalinfo", Path.Combine(_dir, "Merged", "Test_EPSG4326.ecw")));

            string gifDir = TestData.newDir();
            // rgb2pct.py turns the scan into a paletted GIF. The merged product of this GIF must
            // still have a third band.
            TestData.run("rgb2pct.py", "-of", "GIF", file("a.jpg"), Path.Combine(gifDir, "c.gif"));
            File.Copy(file("a.points"), Path.Combine(gifDir, "c.points"));
            Start.run(out exitCode, "/georef", "4326", "4326", gifDir, "gif", "Test", "1000");
            Assert.Equal(0, exitCode);
            Assert.Contains("Band 3", TestData.run("gdalinfo", Path.Combine(gifDir, "Merged", "Test_EPSG4326.ecw")));

            // An empty folder holds no jpg to work on, and the run must report this.
            Assert.Contains("File or directory doensn't exist", Start.run(out exitCode, "/georef", "4326", "4326", TestData.newDir(), "jpg", "Test", "1000"));
        }

        [Fact]
        public void ReadsTheGeometryOfARaster()
        {
            TestData.jp2(file("a.jp2"), (r, c) => c);
            TestData.run("gdal_translate", "-a_ullr", "601000", "5003560", "603560", "5001000", "-of", "JP2OpenJPEG", file("a.jp2"), file("b.jp2"));
            // a spans 600000..602560 east and 5000000..5002560 north, and b is moved 1000 m both
            // ways. Their intersection is therefore 601000..602560 east and 5001000..5002560
            // north.
            EcwFileReader a = EcwFileReader.Create(file("a.jp2"));
            EcwFileReader b = EcwFileReader.Create(file("b.jp2"));
            Assert.Equal(32632, a.epsg);
            double minX, maxX, minY, maxY;
            Assert.True(a.getIntersection(b, out minX, out maxX, out minY, out maxY));
            Assert.Equal(new[] { 601000.0, 602560, 5001000, 5002560 }, new[] { minX, maxX, minY, maxY });
            // isContained accepts 0, 0, 256, 256, the raster's full size in cells, and refuses the
            // same window with its first number raised by one.
            Assert.True(a.isContained(0, 0, 256, 256));
            Assert.False(a.isContained(1, 0, 256, 256));
            // A missing file yields null rather than a reader.
            Assert.Null(EcwFileReader.Create(file("none.jp2")));

            // 9783.94 m is 20037508.34 / 2048, one tile width at zoom level 12, and the y bounds
            // are 3 and 4 tile widths. So the 256 cells cover exactly one 256-pixel tile of level
            // 12. The code 3857 is read back as 900913.
            TestData.run("gdal_translate", "-a_srs", "EPSG:3857", "-a_ullr", "0", "39135.75848201", "9783.93962050", "29351.81886151", "-of", "JP2OpenJPEG", file("a.jp2"), file("web.jp2"));
            EcwFileReader web = EcwFileReader.Create(file("web.jp2"));
            Assert.Equal(900913, web.epsg);
            Assert.Equal(12, web.GetZoomLevel());
            Assert.True(web.HasMobacZoomLevel());
            Assert.False(a.HasMobacZoomLevel());
            a.Dispose();
            b.Dispose();
            web.Dispose();
        }
    }

    public class GeoreferenceTests
    {
        [Fact]
        public void ReadsQgisPointsAndOziExplorerMaps()
        {
            string dir = TestData.newDir();
            // The points are in Swiss grid metres and are read back in degrees, with 683400 east
            // giving 8.543. The second point is disabled but still read, so it counts among the
            // two points.
            File.WriteAllText(Path.Combine(dir, "a.points"), "mapX,mapY,pixelX,pixelY,enable\n683400,248100,0,0,1\n684400,247100,100,-100,0\n");
            Georeference points = Georeference.create(Path.Combine(dir, "a.points"), 4326, 21781);
            Assert.Equal(2, points.gcp.Length);
            Assert.Equal(8.543, points.gcp[0].horizontal, 3);
            Assert.Equal(-100, points.gcp[1].yPixel);

            // Point02 lies south and west, so its values become negative. Point03 is marked ex and
            // Point04 has no values; neither is read, which leaves two points.
            File.WriteAllText(Path.Combine(dir, "b.map"),
                "Point01,xy,    0,    0,in, deg,  46, 6.0,N,   8, 6.0,E, grid,   ,           ,           ,N\n" +
                "Point02,xy,  400,  400,in, deg,  46, 0.0,S,   8,12.0,W, grid,   ,           ,           ,N\n" +
                "Point03,xy,  200,  200,ex, deg,  46, 3.0,N,   8, 9.0,E, grid,   ,           ,           ,N\n" +
                "Point04,xy,     ,     ,in, deg,    ,    ,N,    ,    ,E, grid,   ,           ,           ,N\n");
            GroundControlPoint[] ozi = Georeference.create(Path.Combine(dir, "b.map"), 4326, 4326).gcp;
            Assert.Equal(2, ozi.Length);
            Assert.Equal(new[] { 8.1, 46.1 }, new[] { ozi[0].horizontal, ozi[0].vertical });
            Assert.Equal(new[] { -8.2, -46.0 }, new[] { ozi[1].horizontal, ozi[1].vertical });
            // A file that does not exist gives null.
            Assert.Null(Georeference.create(Path.Combine(dir, "c.txt"), 4326, 4326));

            // A machine whose culture writes a decimal comma reads the same decimal points.
            File.WriteAllText(Path.Combine(dir, "d.points"), "mapX,mapY,pixelX,pixelY,enable\n683400,248100,0.5,-0.5,1\n");
            // Under de-DE the OziExplorer map is read again, and it must give the same degrees
            // that the invariant reading gave.
            using (TestData.culture("de-DE"))
            {
                Assert.Equal(-0.5, Georeference.create(Path.Combine(dir, "d.points"), 4326, 21781).gcp[0].yPixel);
                ozi = Georeference.create(Path.Combine(dir, "b.map"), 4326, 4326).gcp;
            }
            Assert.Equal(new[] { 8.1, 46.1 }, new[] { ozi[0].horizontal, ozi[0].vertical });
        }
    }
}
