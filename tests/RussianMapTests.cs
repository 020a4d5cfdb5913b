using System.IO;
using System.Linq;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class RussianMapTests : FolderTest
    {
        public RussianMapTests()
        {
            TestData.installGdal();
        }

        private static string oziMap(string name, double north, double west, double south, double east)
        {
            // Writes a decimal degree as whole degrees, a comma and minutes with one decimal,
            // using a period in any culture. For example, 36.8 gives "36,48.0" and 22.75 gives
            // "22,45.0"; the comma fills two fields of the point line.
            System.Func<double, string> degreesMinutes = value => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1:0.0}", (int)value, (value - (int)value) * 60);
            // Each point gives the pixel column and row, then latitude north and longitude east.
            // The four points put the sheet's corners at pixels 0 and 400.
            string point = "Point0{0},xy,  {1},  {2},in, deg,  {3},N,  {4},E, grid,   ,           ,           ,N\n";
            return "OziExplorer Map Data File Version 2.2\n" + name + "\n" + name + ".gif\n" +
                string.Format(point, 1, 0, 0, degreesMinutes(north), degreesMinutes(west)) + string.Format(point, 2, 400, 0, degreesMinutes(north), degreesMinutes(east)) +
                string.Format(point, 3, 0, 400, degreesMinutes(south), degreesMinutes(west)) + string.Format(point, 4, 400, 400, degreesMinutes(south), degreesMinutes(east));
        }

        /// <summary>
        /// Serves j34.zip with the 1:50K sheet 001 (22.75..22.85 E, 36.7..36.8 N), the 1:50K sheet
        /// 002 two degrees further north east and a 1:100K sheet.
        /// </summary>
        private void serveSheets()
        {
            TestData.jp2(file("scan.jp2"), (r, c) => c, (r, c) => r, (r, c) => 100);
            TestData.run("gdal_translate", "-of", "GTiff", "-outsize", "400", "400", file("scan.jp2"), file("scan.tif"));
            // The 400 × 400 scan becomes a paletted GIF whose edges match the pixel corners that
            // oziMap writes.
            TestData.run("rgb2pct.py", "-of", "GIF", file("scan.tif"), file("j34-001.gif"));
            File.WriteAllText(file("j34-001.map"), oziMap("j34-001", 36.8, 22.75, 36.7, 22.85));
            File.WriteAllText(file("j34-002.map"), oziMap("j34-002", 38.8, 24.75, 38.7, 24.85));
            using (ICSharpCode.SharpZipLib.Zip.ZipFile zip = ICSharpCode.SharpZipLib.Zip.ZipFile.Create(file("j34.zip")))
            {
                zip.BeginUpdate();
                zip.Add(file("j34-001.gif"), "050k/j34-001.gif");
                zip.Add(file("j34-001.map"), "050k/j34-001.map");
                // Sheet 002 reuses the same image under its own name. The 100k folder holds only a
                // map, so that sheet has another scale and no image.
                zip.Add(file("j34-001.gif"), "050k/j34-002.gif");
                zip.Add(file("j34-002.map"), "050k/j34-002.map");
                zip.Add(file("j34-001.map"), "100k/j34-003.map");
                zip.CommitUpdate();
            }
            TestData.serve("www.price-club.ru/mapgen/j34.zip", File.ReadAllBytes(file("j34.zip")));
        }

        [Fact]
        public void DownloadsTheSheetsOfTheScaleInTheExtent()
        {
            serveSheets();
            string work = Path.Combine(_dir, "work");
            int exitCode;
            // The extent 22.75..23.25 east, 36.4..36.8 north contains sheet 001 but not sheet 002
            // at 38.7..38.8 north. The 100k sheet has another scale, so only the two files of
            // sheet 001 may end up in work.
            Start.run(out exitCode, "/downloadRussianMaps", Path.Combine(_dir, "geo"), work, "L", "22.75", "36.8", "23.25", "36.4", "SCALE_1_TO_050K");
            Assert.Equal(0, exitCode);
            Assert.Equal(new[] { "j34-001.gif", "j34-001.map" }, System.Array.ConvertAll(Directory.GetFiles(work), Path.GetFileName).OrderBy(name => name));
            Assert.True(File.Exists(Path.Combine(_dir, "geo", "j34.zip")));

            // A server that can't be reached fails the run rather than leaving the sheets out.
            TestData.runProgramIn(null, "http://127.0.0.1:9", out exitCode, "/downloadRussianMaps", Path.Combine(_dir, "geo2"), Path.Combine(_dir, "work2"), "L", "22.75", "36.8", "23.25", "36.4", "SCALE_1_TO_050K");
            // The run uses fresh geo2 and work2 folders, so an archive kept by the run above
            // cannot take the place of the download.
            Assert.NotEqual(0, exitCode);
        }

        [Fact]
        public void GeoreferencesAndShadesTheSheets()
        {
            serveSheets();
            string srtm = TestData.newDir();
            // The SRTM tile N36E022, with heights rising west to east, lies under the sheet and is
            // served as J34.zip.
            TestData.serve("www.viewfinderpanoramas.org/dem3/J34.zip", File.ReadAllBytes(TestData.srtmZip(srtm, 36, 22, "J34.zip")));
            string work = Path.Combine(_dir, "work");
            int exitCode;
            // The extent is exactly that of sheet 001.
            Start.run(out exitCode, "/russianMapCreatorTool", Path.Combine(_dir, "geo"), work, "L", "22.75", "36.8", "22.85", "36.7", "SCALE_1_TO_050K", "2.0", "1");
            Assert.Equal(0, exitCode);
            string info = TestData.run("gdalinfo", Path.Combine(work, "L.ecw"));
            Assert.Contains("Pseudo-Mercator", info);
            // 4.7773142678 m equals 2 × 20037508.34 / 256 / 2^15, the size of a web Mercator pixel
            // at zoom level 15.
            Assert.Contains("Pixel Size = (4.7773142678", info);
        }
    }
}
