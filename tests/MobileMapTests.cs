/*
 * Checks the conversion of Web Mercator JPEG 2000 maps into tile databases and tile folders for
 * several mobile apps, the hillshader that feeds it, and MapSourceDescriptor's choice of input
 * files. The first two tests run through Start.run and read the results with sqlite3 and GDAL
 * utilities. The last test builds descriptors directly. query joins sqlite3's newline-separated
 * rows into one semicolon-separated string for compact assertions.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SelnoVel.MapGenerators;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class MobileMapTests : FolderTest
    {
        public MobileMapTests()
        {
            TestData.installGdal();
        }

        private static string query(string database, string sql)
        {
            return TestData.run("sqlite3", database, sql).Replace("\n", ";");
        }

        [Fact]
        public void WritesTheTilesOfEachLevelForEachApp()
        {
            TestData.webMercatorJp2(Path.Combine(_dir, "z12.jp2"), 12, 100);
            TestData.webMercatorJp2(Path.Combine(_dir, "z13.jp2"), 13, 30);
            int exitCode;
            Start.run(out exitCode, "/ecwToMobile", _dir, "Test", "ORUXMAPS_ANDROID", "900913");
            Assert.Equal(0, exitCode);
            // Level 12 has 2 × 2 tiles and level 13 has 4 × 4, both numbered from 0 within the
            // map.
            Assert.Equal("12|4|0|1|0|1;13|16|0|3|0|3;", query(Path.Combine(_dir, "Test", "OruxMapsImages.db"), "SELECT z, COUNT(*), MIN(x), MAX(x), MIN(y), MAX(y) FROM tiles GROUP BY z"));
            string calibration = File.ReadAllText(Path.Combine(_dir, "Test", "Test.otrk2.xml"));
            Assert.Contains("<MapName>Test 12</MapName>", calibration);
            Assert.Contains("<MapName>Test 13</MapName>", calibration);
            Assert.Contains("lat=\"43.00464712779", calibration);

            Start.run(out exitCode, "/ecwToMobile", _dir, "Test", "GALILEO_IPHONE", "900913");
            Assert.Equal(0, exitCode);
            // Here levels 13 and 12 appear as z 4 and 5, which is 17 minus the level, with
            // absolute tile numbers: x 4322–4325 at level 13 halves to 2161–2162 at level 12.
            Assert.Equal("4|16|4322|4325|3010|3013;5|4|2161|2162|1505|1506;", query(Path.Combine(_dir, "Test.sqlitedb"), "SELECT z, COUNT(*), MIN(x), MAX(x), MIN(y), MAX(y) FROM tiles GROUP BY z"));
            Assert.Equal("5|4;", query(Path.Combine(_dir, "Test.sqlitedb"), "SELECT maxzoom, minzoom FROM info"));

            Start.run(out exitCode, "/ecwToMobile", _dir, "Test", "NAVIMAP_WINPHONE", "900913");
            Assert.Equal(0, exitCode);
            string tile = Path.Combine(_dir, "Test_Navimap", "12", "2161", "1505.png");
            // The tile path is level/x/y with the absolute numbers seen above, and band values are
            // read at pixel (5, 5).
            Assert.Equal(new[] { "100", "150", "200" }, TestData.run("gdallocationinfo", "-valonly", tile, "5", "5").Split('\n').Take(3));

            // A folder without maps is an invalid parameter.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/ecwToMobile", TestData.newDir(), "Test", "ORUXMAPS_ANDROID", "900913"));
        }

        [Fact]
        public void AddsHillshadesAndPacksTheMap()
        {
            string demDir = TestData.newDir();
            TestData.srtmZip(demDir);
            File.Delete(Path.Combine(demDir, "N42E010.hgt"));
            TestData.webMercatorJp2(Path.Combine(_dir, "in.jp2"), 13, 100);
            int exitCode;
            Start.run(out exitCode, "/ecwHillshader", Path.Combine(_dir, "in.jp2"), Path.Combine(_dir, "out", "out.jp2"), demDir, "0", "10.0", "42.9", "10.1", "42.8", "2.0", "1");
            Assert.Equal(0, exitCode);
            Assert.Contains("Size is ", TestData.run("gdalinfo", Path.Combine(_dir, "out", "out.jp2")));
            // The hillshaded map is packed into a per-level folder holding a tile database, with a
            // .sqlitedb beside it.
            Assert.Equal("13;", query(Path.Combine(_dir, "out", "out_13", "OruxMapsImages.db"), "SELECT DISTINCT z FROM tiles"));
            Assert.True(File.Exists(Path.Combine(_dir, "out", "out_13.sqlitedb")));

            // A zero box stands for the whole map, here one within the DEM's degree.
            double tile12 = 20037508.342789244 / 2048;
            // Web Mercator spans ±20037508.342789244 m, so dividing by 2048 gives the width of one
            // level-12 tile, and these bounds cover 2 × 2 such tiles.
            TestData.run("gdal_translate", "-a_ullr", (115 * tile12).ToString("R"), (542 * tile12).ToString("R"), (117 * tile12).ToString("R"), (540 * tile12).ToString("R"),
                "-of", "JP2OpenJPEG", Path.Combine(_dir, "in.jp2"), Path.Combine(_dir, "whole.jp2"));
            Start.run(out exitCode, "/ecwHillshader", Path.Combine(_dir, "whole.jp2"), Path.Combine(_dir, "whole", "out.jp2"), demDir, "0", "0", "0", "0", "0", "2.0", "1");
            Assert.Equal(0, exitCode);

            // In another EPSG the map is warped first; the mobile map holds the shaded pixels.
            Start.run(out exitCode, "/ecwHillshader", Path.Combine(_dir, "in.jp2"), Path.Combine(_dir, "utm", "out.jp2"), demDir, "32632", "10.0", "42.9", "10.1", "42.8", "2.0", "1");
            Assert.Equal(0, exitCode);
            Assert.Contains("UTM zone 32N", TestData.run("gdalinfo", Path.Combine(_dir, "utm", "out.jp2")));
            // Writes the largest tile image from the database to a PNG so that gdalinfo can read
            // it.
            query(Path.Combine(_dir, "utm", "out_13", "OruxMapsImages.db"), "SELECT writefile('" + file("tile.png") + "', image) FROM tiles ORDER BY length(image) DESC LIMIT 1");
            string redMaximum = Regex.Match(TestData.run("gdalinfo", "-mm", file("tile.png")), @"Computed Min/Max=[\d.]+,([\d.]+)").Groups[1].Value;
            // A red maximum from 1 to 99 is below the 100 passed when the input was built, so the
            // tile holds shaded pixels rather than untouched or black ones.
            Assert.InRange(double.Parse(redMaximum, System.Globalization.CultureInfo.InvariantCulture), 1, 99);
        }

        [Fact]
        public void TakesOneFilePerLevelOfOneZoneWithSquareCells()
        {
            TestData.webMercatorJp2(Path.Combine(_dir, "a.jp2"), 12, 100);
            TestData.webMercatorJp2(Path.Combine(_dir, "b.jp2"), 12, 50);
            TestData.run("gdal_translate", "-a_ullr", "0", "5000", "5120", "0", "-of", "JP2OpenJPEG", Path.Combine(_dir, "a.jp2"), Path.Combine(_dir, "c.jp2"));
            MapSourceDescriptor descriptor = new MapSourceDescriptor(_dir, "Test", MapGeneratorDescriptor.ORUXMAPS_MAP_GENERATOR_DESCRIPTOR, 0);
            // a.jp2 and b.jp2 are both level 12 and give one level; c.jp2, georeferenced to 5120 ×
            // 5000 m, is not counted.
            Assert.Equal(new[] { 12 }, descriptor.availableZoomLevels.Select(level => level.mobacLevel));

            string utm = TestData.newDir();
            TestData.jp2(Path.Combine(utm, "zone32.jp2"), (r, c) => c);
            TestData.run("gdal_translate", "-a_srs", "EPSG:32633", "-tr", "20", "20", "-of", "JP2OpenJPEG", Path.Combine(utm, "zone32.jp2"), Path.Combine(utm, "zone33.jp2"));
            File.Delete(Path.Combine(utm, "zone32.jp2.vrt"));
            descriptor = new MapSourceDescriptor(utm, "Test", MapGeneratorDescriptor.ORUXMAPS_MAP_GENERATOR_DESCRIPTOR, 0);
            // Files in zones 32 and 33 give one level, and the zone taken is 32.
            Assert.Single(descriptor.availableZoomLevels);
            Assert.Equal(32, descriptor.zone);
            // An empty folder throws.
            Assert.Throws<Exception>(() => new MapSourceDescriptor(TestData.newDir(), "Test", MapGeneratorDescriptor.ORUXMAPS_MAP_GENERATOR_DESCRIPTOR, 0));
        }
    }
}
