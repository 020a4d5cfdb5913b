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
            double[,] corners = { { 698000, 9899000 }, { 699800, 9899000 }, { 698000, 9900800 }, { 699800, 9900800 }, { 600000, 9800000 } };
            for (int i = 0; i < 5; i++)
            {
                string grid = TestData.asciiGrid(Path.Combine(dir, "dem30_" + i + ".asc"), corners[i, 0] + 15, corners[i, 1] + 15, 30, 60, "center");
                TestData.zip(Path.Combine(demDir, "DEM30_" + i + ".zip"), grid);
            }

            int exitCode;
            Start.run(out exitCode, "/createEcuadorHillshades", demDir, workDir, "T", "-79.21", "-0.89", "-79.19", "-0.91");
            Assert.Equal(0, exitCode);
            string info = TestData.run("gdalinfo", Path.Combine(workDir, "T_translatedWarpedMergedHillshades.ecw"));
            Assert.Contains("Pseudo-Mercator", info);
            Assert.Contains("Pixel Size = (4.777", info);
            Assert.Contains("Size is 120, 120", TestData.run("gdalinfo", Path.Combine(workDir, "T_mergedDem.tif")));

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
            string log = Start.run(out exitCode, "/qgisToEcw", Path.Combine(dir, "test.map"), "32632", "2");
            Assert.Equal(0, exitCode);
            Assert.Contains("Number of tiles in x/y are 2/2", log);
            string info = TestData.run("gdalinfo", Path.Combine(dir, "test.ecw"));
            Assert.Contains("Size is 5000, 5000", info);
            Assert.Contains("Origin = (500000.000000000000000,5010000.000000000000000)", info);
            Assert.False(Directory.Exists(Path.Combine(dir, "Temp")));

            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/qgisToEcw", Path.Combine(dir, "none.map"), "32632", "2"));
        }
    }
}
