/*
 * Runs the download and archive tools through Start.run against files served by TestData, and
 * checks exit codes, log text and the files written. Each fact stages its inputs first, often as a
 * served copy of a remote resource. Several facts run a tool twice so that both the failing and
 * the working path are covered. UnzipTests calls the Unzip class directly on archives built with
 * tar, gzip, bzip2 and TestData.zip.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SelnoVel.Utils;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class DownloadToolTests : FolderTest
    {
        private static string planet()
        {
            // Builds an OSM XML file with a 5 by 5 grid of nodes, ids 1 to 25; InvariantCulture
            // keeps the decimal point a dot on any machine culture.
            StringBuilder osm = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<osm version=\"0.6\" generator=\"test\">\n");
            int id = 1;
            foreach (double lon in new[] { 7.9, 8.05, 8.1, 8.15, 8.3 })
            {
                foreach (double lat in new[] { 45.9, 46.02, 46.05, 46.08, 46.2 })
                {
                    osm.AppendFormat(System.Globalization.CultureInfo.InvariantCulture,
                        "  <node id=\"{0}\" version=\"1\" timestamp=\"2020-01-01T00:00:00Z\" uid=\"1\" user=\"u\" changeset=\"1\" lat=\"{1}\" lon=\"{2}\"><tag k=\"name\" v=\"Point {0}\"/></node>\n", id++, lat, lon);
                }
            }
            return osm.Append("</osm>\n").ToString();
        }

        [Fact]
        public void DownloadsAndCutsOsmDataOfTheBox()
        {
            TestData.serve("overpass-api.de/planet.osm", Encoding.UTF8.GetBytes(planet()));
            int exitCode;
            // An empty input path makes the tool download; the box spans longitudes 8.0 to 8.2 and
            // latitudes 46.0 to 46.1.
            Start.run(out exitCode, "/downloadOsm", "", Path.Combine(_dir, "out.osm"), "8.0", "46.1", "8.2", "46.0");
            Assert.Equal(0, exitCode);
            string downloaded = File.ReadAllText(Path.Combine(_dir, "out.osm"));
            // Splitting on "<node" gives one piece more than there are nodes; only longitudes
            // 8.05, 8.1 and 8.15 and latitudes 46.02, 46.05 and 46.08 fall inside the box, so 3 ×
            // 3 = 9 nodes.
            Assert.Equal(9, downloaded.Split(new[] { "<node" }, StringSplitOptions.None).Length - 1);
            Assert.DoesNotContain("lon=\"7.9\"", downloaded);

            File.WriteAllText(Path.Combine(_dir, "in.osm"), planet());
            // With a local input file, the same box is cut from that file.
            Start.run(out exitCode, "/downloadOsm", Path.Combine(_dir, "in.osm"), Path.Combine(_dir, "cut.osm"), "8.0", "46.1", "8.2", "46.0");
            Assert.Equal(0, exitCode);
            Assert.Equal(9, File.ReadAllText(Path.Combine(_dir, "cut.osm")).Split(new[] { "<node" }, StringSplitOptions.None).Length - 1);

            // Node 1 becomes id '-1' and is the only node written with single quotes, so finding
            // "<node id='1'" in the corrected file shows that this id was turned positive.
            File.WriteAllText(Path.Combine(_dir, "negative.osm"), planet().Replace("<node id=\"1\"", "<node id='-1'"));
            Assert.Contains("negative_Corrected.osm", Start.run(out exitCode, "/downloadOsm", "", Path.Combine(_dir, "negative.osm"), "8.0", "46.1", "8.2", "46.0"));
            Assert.Contains("<node id='1'", File.ReadAllText(Path.Combine(_dir, "negative_Corrected.osm")));
        }

        [Fact]
        public void DownloadsAndUnpacksTheCoastlines()
        {
            string source = TestData.newDir();
            File.WriteAllText(Path.Combine(source, "p.geojson"), "{\"type\":\"FeatureCollection\",\"features\":[{\"type\":\"Feature\",\"properties\":{\"id\":1},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[[0,0],[1,0],[1,1],[0,0]]]}}]}");
            TestData.run("ogr2ogr", Path.Combine(source, "processed_p.shp"), Path.Combine(source, "p.geojson"));
            // The archive holds only the shp, shx and dbf parts, which is enough for ogrinfo to
            // count the feature.
            TestData.run("tar", "cjf", Path.Combine(source, "processed_p.tar.bz2"), "-C", source, "processed_p.shp", "processed_p.shx", "processed_p.dbf");

            int exitCode;
            // Nothing is served yet, so the first run must fail and log the download problem.
            string log = Start.run(out exitCode, "/downloadCoastlines", Path.Combine(_dir, "coast"));
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Problems to download the coastfile", log);

            TestData.serve("tile.openstreetmap.org/processed_p.tar.bz2", File.ReadAllBytes(Path.Combine(source, "processed_p.tar.bz2")));
            Start.run(out exitCode, "/downloadCoastlines", Path.Combine(_dir, "coast"));
            Assert.Equal(0, exitCode);
            // Once the archive is served, the tool unpacks it into the coast folder.
            Assert.Contains("Feature Count: 1", TestData.run("ogrinfo", "-so", "-al", Path.Combine(_dir, "coast", "processed_p.shp")));
        }

        [Fact]
        public void DownloadsTheTimetableOfEachField()
        {
            DateTime now = DateTime.Now;
            // When the month is 12 and the day is 9 or later, the next year's timetable is
            // expected; the CSV query number n grows by one with each year.
            int year = now.Month == 12 && now.Day >= 9 ? now.Year + 1 : now.Year;
            TestData.serve("nummern.fahrplanfelder.ch/typo3conf/ext/st_fnv/pi1/csv_export.php?n=" + (25 + year - 2013),
                Encoding.UTF8.GetBytes("\"id\";\"feld_nr\";\"name\"\n\"1\";\"100\";\"Bern\"\n\"2\";\"210/211\";\"Luzern\"\n\"3\";\"300\";\"Chur\"\n"));
            TestData.serve("www.fahrplanfelder.ch/fileadmin/fap_explanations/pdf-Dateien/kb1.pdf", Encoding.ASCII.GetBytes("%PDF plan"));
            foreach (string field in new[] { "100", "210" })
            {
                TestData.serve("www.fahrplanfelder.ch/fileadmin/fap_pdf_fields/" + year + "/" + field + ".pdf", Encoding.ASCII.GetBytes("%PDF " + field));
            }

            int exitCode;
            // Field 300 has no PDF served, so the run fails and writes no file for it.
            Start.run(out exitCode, "/sbb", _dir);
            Assert.NotEqual(0, exitCode);
            Assert.False(File.Exists(Path.Combine(_dir, "SBBLine 300.pdf")));

            TestData.serve("www.fahrplanfelder.ch/fileadmin/fap_pdf_fields/" + year + "/300.pdf", Encoding.ASCII.GetBytes("%PDF 300"));
            Start.run(out exitCode, "/sbb", _dir);
            Assert.Equal(0, exitCode);
            // The "210/211" row is fetched and stored under its first number.
            Assert.Equal("%PDF 210", File.ReadAllText(Path.Combine(_dir, "SBBLine 210.pdf")));
            Assert.True(File.Exists(Path.Combine(_dir, "AAA_SBB_LinePlan.pdf")));
        }

        [Fact]
        public void ShadesTheDownloadedSrtmTileAndUsesTheCacheNextTime()
        {
            TestData.installGdal();
            string source = TestData.newDir();
            TestData.serve("www.viewfinderpanoramas.org/dem3/K32.zip", File.ReadAllBytes(TestData.srtmZip(source)));

            string demDir = Path.Combine(_dir, "dem");
            int exitCode;
            // The served zip is kept as K32.zip in the DEM folder, and outputs go to work with the
            // prefix T.
            Start.run(out exitCode, "/createSrtmHillshades", demDir, Path.Combine(_dir, "work"), "T", "10.1", "42.9", "10.4", "42.7", "900913", "38.2", "2", "1", "ARCSEC3_M90");
            Assert.Equal(0, exitCode);
            Assert.True(File.Exists(Path.Combine(demDir, "K32.zip")));
            Assert.Contains("ele: Real", TestData.run("ogrinfo", "-so", "-al", Path.Combine(_dir, "work", "T_mergedDem_Contour100.shp")));
            string info = TestData.run("gdalinfo", Path.Combine(_dir, "work", "T_translatedResamledWarpedMergedHillshades.ecw"));
            Assert.Contains("Pseudo-Mercator", info);
            // The hillshade is warped to 900913, which gdalinfo reports as Pseudo-Mercator, at the
            // requested 38.2 pixel size.
            Assert.Contains("Pixel Size = (38.2", info);

            // With the served zip deleted, a second run into a new folder can succeed only from
            // the copy kept in demDir.
            File.Delete(Path.Combine(TestData.webRoot(), "www.viewfinderpanoramas.org/dem3/K32.zip"));
            Start.run(out exitCode, "/createSrtmHillshades", demDir, Path.Combine(_dir, "again"), "T", "10.1", "42.9", "10.4", "42.7", "900913", "38.2", "2", "1", "ARCSEC3_M90");
            Assert.Equal(0, exitCode);
            // A western longitude of 10.5 lies past the eastern 10.4 and is rejected.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/createSrtmHillshades", demDir, Path.Combine(_dir, "again"), "T", "10.5", "42.9", "10.4", "42.7", "900913", "38.2", "2", "1", "ARCSEC3_M90"));

            // Finer than zoom level 20 the finest contour interval holds.
            Start.run(out exitCode, "/createSrtmHillshades", demDir, Path.Combine(_dir, "fine"), "T", "10.2", "42.8", "10.2005", "42.7995", "900913", "0.05", "2", "1", "ARCSEC3_M90");
            Assert.Equal(0, exitCode);
            // A 0.05 pixel size over a tiny box yields the contour file at interval 20 instead of
            // 100.
            Assert.True(File.Exists(Path.Combine(_dir, "fine", "T_mergedDem_Contour20.shp")));

            // A tile that can't be fetched at all fails the run rather than leaving a hole.
            string holeDem = TestData.newDir();
            TestData.srtmZip(holeDem, 42, 11);
            TestData.runProgramIn(null, "http://127.0.0.1:9", out exitCode, "/createSrtmHillshades", holeDem, Path.Combine(_dir, "hole"), "T", "11.9", "42.9", "12.1", "42.7", "900913", "38.2", "2", "1", "ARCSEC3_M90");
            Assert.NotEqual(0, exitCode);
        }

        [Fact]
        public void FindsTheTextInAZipOfASubFolder()
        {
            string source = TestData.newDir();
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            File.WriteAllText(Path.Combine(source, "readme.txt"), "first line\nthe manifest is here\n");
            File.WriteAllText(Path.Combine(source, "MANIFEST.MF"), "Manifest-Version: 1.0\n");
            File.WriteAllText(Path.Combine(source, "other.java"), "Manifest\n");
            TestData.zip(Path.Combine(_dir, "sub", "a.zip"), Path.Combine(source, "readme.txt"), Path.Combine(source, "MANIFEST.MF"), Path.Combine(source, "other.java"));

            int exitCode;
            // The zip holds "manifest" in readme.txt, "Manifest" in MANIFEST.MF and "Manifest" in
            // other.java; case is ignored and only *.txt and *.mf entries are searched, so the
            // .java hit is left out and the count is 2.
            string log = Start.run(out exitCode, "/searchInZipFiles", "Manifest", _dir, "DIRECTORY_AND_SUBDIRECTORIES", "DONT_MATCH_CASE", "*.zip|*.jar", "*.txt|*.mf");
            Assert.Equal(0, exitCode);
            Assert.Contains("Found the search text \"Manifest\" 2 times", log);
            // ONLY_DIRECTORY skips the sub folder that holds the zip, so nothing is found.
            Assert.Contains("Found the search text \"Manifest\" 0 times", Start.run(out exitCode, "/searchInZipFiles", "Manifest", _dir, "ONLY_DIRECTORY", "DONT_MATCH_CASE", "*.zip|*.jar", "*.txt|*.mf"));
            // An empty search text is refused.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/searchInZipFiles", "", _dir, "DIRECTORY_AND_SUBDIRECTORIES", "DONT_MATCH_CASE", "*.zip|*.jar", "*.txt|*.mf"));
        }
    }

    /// <summary>
    /// Exercises Unzip directly on zip, tar and compressed tar archives.
    /// </summary>
    public class UnzipTests
    {
        [Fact]
        public void ListsAndExtractsEachArchiveKind()
        {
            string dir = TestData.newDir();
            File.WriteAllText(Path.Combine(dir, "a.txt"), "alpha");
            TestData.run("tar", "cf", Path.Combine(dir, "a.tar"), "-C", dir, "a.txt");
            TestData.run("gzip", "-k", Path.Combine(dir, "a.tar"));
            TestData.run("bzip2", "-k", Path.Combine(dir, "a.tar"));
            TestData.zip(Path.Combine(dir, "a.zip"), Path.Combine(dir, "a.txt"));

            foreach (string archive in new[] { "a.zip", "a.tar" })
            {
                Unzip unzip = new Unzip(Path.Combine(dir, archive));
                // The pattern list is split on '|' and matched without regard to case, so *.TXT
                // finds a.txt.
                Assert.Equal(new[] { "a.txt" }, unzip.GetFiles("*.TXT|*.md"));
                Assert.Empty(unzip.GetFiles("*.md"));
                string target = TestData.newDir();
                Assert.True(unzip.Extract("a.txt", target));
                // A name the archive lacks gives false instead of an exception.
                Assert.False(unzip.Extract("b.txt", target));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            }
            foreach (string archive in new[] { "a.tar.gz", "a.tar.bz2" })
            {
                Unzip unzip = new Unzip(Path.Combine(dir, archive));
                // Gzip and bzip2 archives list and yield the inner a.tar byte for byte; the tar
                // inside is not unpacked further.
                Assert.Equal(new[] { "a.tar" }, unzip.GetFiles());
                string target = TestData.newDir();
                Assert.True(unzip.Extract("a.tar", target));
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "a.tar")), File.ReadAllBytes(Path.Combine(target, "a.tar")));
            }
            // A plain text file is not accepted as an archive.
            Assert.ThrowsAny<Exception>(() => new Unzip(Path.Combine(dir, "a.txt")));
        }
    }
}
