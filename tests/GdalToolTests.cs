/*
 * Runs the hillshade tool and the map-to-ECW tool end to end on generated inputs and checks the
 * rasters they write through gdalinfo output. The hillshade test zips ASCII grid DEM tiles into a
 * folder, runs the tool, and checks the merged DEM and the Web Mercator result. The map test
 * writes map files, runs the tool and checks the ECW's size and origin. Both repeat a run under a
 * decimal comma culture, and both check that a bad input fails.
 */
using System.IO;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class EcuadorHillshadesToolTests
    {
        [Fact]
        public void ShadesTheDemTilesOverlappingTheAreaInWebMercator()
        {
            string dir = TestData.newDir();
            string demDir = Path.Combine(dir, "dem");
            string workDir = Path.Combine(dir, "work");
            Directory.CreateDirectory(demDir);
            Directory.CreateDirectory(workDir);
            // Lower left corners of five 60 × 60 tiles of 30 m cells, each 1800 m wide: the first
            // four meet edge to edge in a 3600 m square from 698000/9899000, and the fifth lies
            // far off.
            double[,] corners = { { 698000, 9899000 }, { 699800, 9899000 }, { 698000, 9900800 }, { 699800, 9900800 }, { 600000, 9800000 } };
            for (int i = 0; i < 5; i++)
            {
                // With the "center" header form the point given is the lower left cell's centre,
                // so adding half of the 30 m cell puts the tile's edge on the corner.
                string grid = TestData.asciiGrid(Path.Combine(dir, "dem30_" + i + ".asc"), corners[i, 0] + 15, corners[i, 1] + 15, 30, 60, "center");
                TestData.zip(Path.Combine(demDir, "DEM30_" + i + ".zip"), grid);
            }

            int exitCode;
            Start.run(out exitCode, "/createEcuadorHillshades", demDir, workDir, "T", "-79.21", "-0.89", "-79.19", "-0.91");
            Assert.Equal(0, exitCode);
            string info = TestData.run("gdalinfo", Path.Combine(workDir, "T_translatedWarpedMergedHillshades.ecw"));
            Assert.Contains("Pseudo-Mercator", info);
            Assert.Contains("Pixel Size = (4.777", info);
            // 120 × 120 cells of 30 m is the 3600 m square of the four adjacent tiles, so the far
            // tile is not merged.
            Assert.Contains("Size is 120, 120", TestData.run("gdalinfo", Path.Combine(workDir, "T_mergedDem.tif")));

            // Headers with decimal points read in a decimal comma culture, and an area inside one tile.
            string halfDir = Path.Combine(dir, "half");
            Directory.CreateDirectory(halfDir);
            Directory.CreateDirectory(Path.Combine(dir, "halfWork"));
            for (int i = 0; i < 5; i++)
            {
                // The extra half metre makes the header coordinates non-integer, so they must be
                // read with a decimal point whatever the culture.
                string grid = TestData.asciiGrid(Path.Combine(dir, "half30_" + i + ".asc"), corners[i, 0] + 15.5, corners[i, 1] + 15.5, 30, 60, "center");
                TestData.zip(Path.Combine(halfDir, "DEM30_" + i + ".zip"), grid);
            }
            using (TestData.culture("de-DE"))
            {
                Assert.Equal(0, new EcuadorHillshadesTool(null, null).execute(new[] { "/createEcuadorHillshades", halfDir, Path.Combine(dir, "halfWork"), "I", "-79.215", "-0.903", "-79.210", "-0.907" }));
            }
            // 60 × 60 cells is a single tile, so an area inside one tile merges only that tile.
            Assert.Contains("Size is 60, 60", TestData.run("gdalinfo", Path.Combine(dir, "halfWork", "I_mergedDem.tif")));

            // The zip removed here is the far tile, which the first run didn't merge, yet the run
            // below must still fail with this message.
            File.Delete(Path.Combine(demDir, "DEM30_4.zip"));
            string log = Start.run(out exitCode, "/createEcuadorHillshades", demDir, demDir, "T", "-79.21", "-0.89", "-79.19", "-0.91");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Didn't find 30 m ArcView ASCII raster format zip files", log);
        }
    }

    public class QgisToEcwToolTests
    {
        [Fact]
        public void RendersTheMapInTilesAndMergesThem()
        {
            string dir = TestData.newDir();
            File.WriteAllText(Path.Combine(dir, "test.map"), "MAP\n  EXTENT 500000 5000000 510000 5010000\n  SIZE 1000 1000\n  IMAGETYPE png\n" +
                "  LAYER\n    NAME \"area\"\n    TYPE POLYGON\n    STATUS DEFAULT\n    FEATURE\n      POINTS 501000 5001000 509000 5001000 509000 5009000 501000 5001000 END\n    END\n" +
                "    CLASS\n      STYLE\n        COLOR 200 50 50\n      END\n    END\n  END\nEND\n");
            int exitCode;
            // With "2", the 10000 m extent comes out at 5000 pixels of 2 m each, rendered as 2 × 2
            // tiles.
            string log = Start.run(out exitCode, "/qgisToEcw", Path.Combine(dir, "test.map"), "32632", "2");
            Assert.Equal(0, exitCode);
            Assert.Contains("Number of tiles in x/y are 2/2", log);
            string info = TestData.run("gdalinfo", Path.Combine(dir, "test.ecw"));
            Assert.Contains("Size is 5000, 5000", info);
            Assert.Contains("Origin = (500000.000000000000000,5010000.000000000000000)", info);
            Assert.False(Directory.Exists(Path.Combine(dir, "Temp")));

            // A map file that doesn't exist is rejected as an invalid parameter.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/qgisToEcw", Path.Combine(dir, "none.map"), "32632", "2"));

            // In a decimal comma culture, a map less than a pixel wider than one tile with a point
            // symbol's SIZE; then the first map on the same tool.
            File.WriteAllText(Path.Combine(dir, "strip.map"), "MAP\n  EXTENT 500000.5 5000000.5 508193.5 5000100.5\n  SIZE 1000 10\n  IMAGETYPE png\n" +
                "  SYMBOL\n    NAME \"dot\"\n    TYPE ELLIPSE\n    FILLED TRUE\n    POINTS 1 1 END\n  END\n" +
                "  LAYER\n    NAME \"spot\"\n    TYPE POINT\n    STATUS DEFAULT\n    FEATURE\n      POINTS 500100 5000050 END\n    END\n" +
                "    CLASS\n      STYLE\n        SYMBOL \"dot\"\n        SIZE 6\n        COLOR 200 50 50\n      END\n    END\n  END\nEND\n");
            File.Copy(Path.Combine(dir, "test.map"), Path.Combine(dir, "again.map"));
            QgisToEcwTool tool = new QgisToEcwTool(null, null);
            using (TestData.culture("de-DE"))
            {
                Assert.Equal(0, tool.execute(new[] { "/qgisToEcw", Path.Combine(dir, "strip.map"), "32632", "2" }));
            }
            info = TestData.run("gdalinfo", Path.Combine(dir, "strip.ecw"));
            // The strip is 8193 m wide, which is 4096.5 pixels at 2 m, and the asserted width is
            // 4096; the height is 100 m / 2 m = 50.
            Assert.Contains("Size is 4096, 50", info);
            Assert.Contains("Origin = (500000.500000000000000,5000100.500000000000000)", info);
            // A red band minimum of 200 is the symbol colour, so the point symbol was drawn; the
            // other pixels are 255.
            Assert.Contains("Computed Min/Max=200.000,255.000", TestData.run("gdalinfo", "-mm", Path.Combine(dir, "strip.ecw")));
            // The same instance renders the first map again at its full 5000 × 5000, so nothing
            // from the strip run carries over.
            Assert.Equal(0, tool.execute(new[] { "/qgisToEcw", Path.Combine(dir, "again.map"), "32632", "2" }));
            Assert.Contains("Size is 5000, 5000", TestData.run("gdalinfo", Path.Combine(dir, "again.ecw")));
        }
    }
}
