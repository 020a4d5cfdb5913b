/*
 * Runs the forest download tool on served land cover data and checks the vector layers, warped
 * raster and shell script it writes. The European case builds a CORINE raster and polygon class
 * zips for several download addresses. The other case places a gzipped MODIS tree cover tile under
 * the FTP root. The constructor installs GDAL and calls TestData.display; the FolderTest base
 * supplies _dir, file and shapes.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class LandCoverTests : FolderTest
    {
        public LandCoverTests()
        {
            TestData.installGdal();
            TestData.display();
        }

        /// <summary>
        /// A zip of the shape file of a square CORINE polygon (EPSG 3035) with its lower left corner
        /// at x/y.
        /// </summary>
        private string corineZip(int code, int x, int y)
        {
            // Writes the polygon as a shape file in EPSG:3035 and zips its four parts; the square
            // is 8000 m on a side.
            string name = "clc06_c" + code;
            shapes(name, "EPSG:3035", "{\"type\":\"Feature\",\"properties\":{\"code\":" + code + "},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[[" + x + "," + y + "],[" +
                (x + 8000) + "," + y + "],[" + (x + 8000) + "," + (y + 8000) + "],[" + x + "," + (y + 8000) + "],[" + x + "," + y + "]]]}}");
            return TestData.zip(file(name + ".zip"), new[] { "shp", "shx", "dbf", "prj" }.Select(e => file(name + "." + e)).ToArray());
        }

        private static string clipboard()
        {
            string text = null;
            // Windows Forms clipboard access needs a single-threaded apartment, so the text is
            // read on an STA thread that is then joined.
            Thread thread = new Thread(() => text = System.Windows.Forms.Clipboard.GetText());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            return text;
        }

        [Fact]
        public void DownloadsCorineRasterAndVectorsForAnExtentInEurope()
        {
            // 600 × 600 cells of 100 m; the value changes every 50 cells along rows and columns,
            // cycling diagonally through six codes.
            TestData.asciiGrid(file("g100_06.asc"), 4150000, 2620000, 100, 600, "corner", (r, c) => new[] { 12, 23, 24, 25, 31, 32 }[(c / 50 + r / 50) % 6]);
            TestData.run("gdal_translate", "-ot", "Byte", "-a_srs", "EPSG:3035", file("g100_06.asc"), file("g100_06.tif"));
            TestData.serve("www.eea.europa.eu/data-and-maps/data/corine-land-cover-2006-raster-2/clc-2006-100m/g100_06.zip/at_download/file", File.ReadAllBytes(TestData.zip(file("g100_06.zip"), file("g100_06.tif"))));
            foreach (int code in new[] { 311, 312, 313 })
            {
                // Classes 311, 312 and 313 get 8000 m squares that start 2000 m apart in x, so
                // they overlap.
                TestData.serve("ftp.eea.europa.eu/www/eea-data/clc06_c" + code + ".1.zip", File.ReadAllBytes(corineZip(code, 4166000 + (code - 311) * 2000, 2645000)));
            }
            string vectors = "www.eea.europa.eu/data-and-maps/data/clc-2006-vector-data-version-2/";
            TestData.serve(vectors + "332-bare-rocks/clc06_c332.zip/download", File.ReadAllBytes(corineZip(332, 4172000, 2655000)));
            TestData.serve(vectors + "335-glaciers-and-perpetual-snow/clc06_c335.zip-1/download", File.ReadAllBytes(corineZip(335, 4190000, 2670000)));

            string work = Path.Combine(_dir, "work");
            Directory.CreateDirectory(work);
            int exitCode;
            Start.run(out exitCode, "/forestDownload", Path.Combine(_dir, "forest"), work, "T", "8.0", "47.0", "8.1", "46.9", "900913", "19.109257071294063", "50", "100");
            Assert.Equal(0, exitCode);
            // All three forest classes reach the forest layer; the rock polygon gives one feature
            // and the ice polygon none.
            Assert.Contains("Feature Count: 3", TestData.run("ogrinfo", "-so", "-al", Path.Combine(work, "Corine_Forests_900913.shp")));
            Assert.Contains("Feature Count: 1", TestData.run("ogrinfo", "-so", "-al", Path.Combine(work, "Corine_Rock_900913.shp")));
            Assert.Contains("Feature Count: 0", TestData.run("ogrinfo", "-so", "-al", Path.Combine(work, "Corine_Ice_900913.shp")));
            Assert.Contains("Pixel Size = (19.1092570712", TestData.run("gdalinfo", Path.Combine(work, "T_Warped.img")));
            // For the European raster the class range is 23 to 25, not the 50 and 100 passed on
            // the command line; the MODIS case below uses those two values.
            Assert.Contains("Raw@ForestVectorization>=23)&&(Raw@ForestVectorization<=25)", File.ReadAllText(Path.Combine(work, "T_ConvertToVector.sh")));
            // The command that runs the script ends up on the clipboard.
            Assert.Equal("sh \"" + Path.Combine(work, "T_ConvertToVector.sh") + "\"", clipboard());

            // A work folder that doesn't exist is an invalid parameter.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/forestDownload", Path.Combine(_dir, "forest"), Path.Combine(_dir, "none"), "T", "8.0", "47.0", "8.1", "46.9", "900913", "19.1", "50", "100"));
        }

        [Fact]
        public void DownloadsTheModisTileOverFtpForAnExtentElsewhere()
        {
            // 200 × 200 cells of 0.01° from -80/-2 cover the requested box; the first five columns
            // are 200, and the rest vary as c·r mod 101.
            TestData.asciiGrid(file("m.asc"), -80, -2, 0.01, 200, "corner", (r, c) => c < 5 ? 200 : c * r % 101);
            TestData.run("gdal_translate", "-ot", "Byte", "-a_srs", "EPSG:4326", file("m.asc"), file("MOD44B_V5_TRE.2010.ML1718.tif"));
            // gzip replaces the tif with a .tif.gz, which is the form copied into the FTP tree.
            TestData.run("gzip", file("MOD44B_V5_TRE.2010.ML1718.tif"));
            string tileDir = Path.Combine(TestData.ftpRoot(), "modis", "VCF", "Collection_5", "2010", "MOD44B_V5_TRE.2010.ML1718");
            Directory.CreateDirectory(tileDir);
            File.Copy(file("MOD44B_V5_TRE.2010.ML1718.tif.gz"), Path.Combine(tileDir, "MOD44B_V5_TRE.2010.ML1718.tif.gz"), true);

            string work = Path.Combine(_dir, "work");
            Directory.CreateDirectory(work);
            int exitCode;
            Start.run(out exitCode, "/forestDownload", Path.Combine(_dir, "forest"), work, "T", "-79.5", "-0.5", "-79.0", "-1.0", "900913", "463", "50", "100");
            Assert.Equal(0, exitCode);
            // The downloaded tile is kept under the forest folder in a Modis_500 subfolder.
            Assert.True(File.Exists(Path.Combine(_dir, "forest", "Modis_500", "VCF_COL5_2010_MOD44B", "MOD44B_V5_TRE.2010.ML1718.tif.gz")));
            Assert.Contains("Size is 120, 120", TestData.run("gdalinfo", Path.Combine(work, "T_Warped.img")));
            Assert.Contains("Raw@ForestVectorization>=50)&&(Raw@ForestVectorization<=100)", File.ReadAllText(Path.Combine(work, "T_ConvertToVector.sh")));
        }
    }
}
