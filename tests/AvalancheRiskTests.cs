/*
 * Checks the avalanche risk tool end to end, and checks its rating helpers on their own. rate
 * builds a terrain, a bulletin and two tours in the test folder, runs the tool through Start.run
 * and returns ogrinfo's listing of the rated tours, which the first two facts search for text. The
 * last two facts call RouteCollection's static helpers directly with hand-picked numbers.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SelnoVel.AvalancheRisk;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class AvalancheRiskTests : FolderTest
    {
        private static string polygon(string properties, int x0, int x1)
        {
            // Builds a GeoJSON rectangle from x0 to x1 and from y 200000 to 205000, closed by
            // repeating its first corner; properties is spliced in raw, so it must already be
            // valid JSON members.
            return "{\"type\":\"Feature\",\"properties\":{" + properties + "},\"geometry\":{\"type\":\"Polygon\",\"coordinates\":[[[" + x0 + ",200000],[" + x1 + ",200000],[" + x1 + ",205000],[" + x0 + ",205000],[" + x0 + ",200000]]]}}";
        }

        private static string tour(string name, int x0, int x1)
        {
            // A two-point line at y 202500, midway through the district rectangles.
            return "{\"type\":\"Feature\",\"properties\":{\"NAME\":\"" + name + "\"},\"geometry\":{\"type\":\"LineString\",\"coordinates\":[[" + x0 + ",202500],[" + x1 + ",202500]]}}";
        }

        /// <summary>
        /// Runs the tool on a DEM with a 38 degree north slope west of x = 603000 and flat ground
        /// east of it, a "considerable" district in the west and a "moderate" one in the east,
        /// and a tour across each; returns the rating of each tour's pieces.
        /// </summary>
        private string rate(bool fromServer)
        {
            TestData.installGdal();
            string work = Path.Combine(_dir, "work");
            Directory.CreateDirectory(Path.Combine(work, SwissDem.DEM_SUBDIR));
            // Columns below 300, which is x under 603000 at 10 per cell, rise by 0.78 per metre,
            // and atan(0.78) is about 38 degrees; for r = 10 the cell holds (int)(2000 + 0.78 *
            // 105) = 2081.
            TestData.asciiGrid(file("dem.asc"), 600000, 200000, 10, 600, "corner", (r, c) => c < 300 ? (int)(2000 + 0.78 * (r * 10 + 5)) : 1500);
            TestData.run("gdal_translate", "-ot", "Float32", "-a_srs", "EPSG:21781", file("dem.asc"), Path.Combine(work, SwissDem.DEM_SUBDIR, SwissDem.HILLSHADE_NAME + "_warpedMergedDem.tif"));
            string districts = "\"ELEVATION\":2000.0,\"ASPECTFROM\":270.0,\"ASPECTTO\":90.0,\"EDITION\":\"No 42\"";
            // The aspect span 270 to 90 wraps through north; the danger 3 district covers the
            // slope, and the danger 2 district starts at 603500.
            string bulletin = shapes("bulletin", "EPSG:21781", polygon("\"DANGER\":3," + districts, 600000, 603500), polygon("\"DANGER\":2," + districts, 603500, 606000));
            string tours = shapes("tours", "EPSG:21781", tour("North slope", 601000, 602000), tour("Flat", 604200, 605000));
            if (fromServer)
            {
                TestData.serve("avalanche-bulletin/bulletin.zip", File.ReadAllBytes(TestData.zip(file("bulletin.zip"), new[] { "shp", "shx", "dbf", "prj" }.Select(e => file("bulletin." + e)).ToArray())));
                // An empty bulletin argument makes the tool fetch the zip served above.
                bulletin = "";
            }
            int exitCode;
            Start.run(out exitCode, "/avalancheRisk", work, file("dem"), tours, bulletin, "20", "5", "200", "3000", "22.5", "1", "1", "40", "200", "0", "25", "250", "500", "25", "20", "100");
            Assert.Equal(0, exitCode);
            return TestData.run("ogrinfo", "-al", Path.Combine(work, "tours_AvalancheRisk.shp"));
        }

        [Fact]
        public void RatesTheSteepNorthSlopeRedAndTheFlatTourGreen()
        {
            string result = rate(false);
            // Carriage returns are dropped so the two-line expectation matches either line ending.
            Assert.Contains("NAME (String) = North slope\n  CLASS (String) = red", result.Replace("\r", ""));
            Assert.Contains("NAME (String) = Flat\n  CLASS (String) = green", result.Replace("\r", ""));
            Assert.Contains("EDITION (String) = No 42", result);
        }

        [Fact]
        public void FetchesTheBulletinWhenNoneIsGiven()
        {
            Assert.Contains("NAME (String) = North slope\n  CLASS (String) = red", rate(true).Replace("\r", ""));
        }

        [Fact]
        public void WidensTheCoreZoneByTheTolerances()
        {
            // Below the 2000 limit the factor falls linearly over the 200 tolerance, so 1900 gives
            // 0.5 and 1750, past 1800, gives 0.
            Assert.Equal(1, RouteCollection.elevationFactor(2100, 2000, 200));
            Assert.Equal(0.5, RouteCollection.elevationFactor(1900, 2000, 200), 9);
            Assert.Equal(0, RouteCollection.elevationFactor(1750, 2000, 200));
            // 101.25 and 258.75 lie half the 22.5 tolerance outside the wrapping span, so they
            // give 0.5.
            Assert.Equal(1, RouteCollection.aspectFactor(10, 270, 90, 22.5));
            Assert.Equal(1, RouteCollection.aspectFactor(300, 270, 90, 22.5));
            Assert.Equal(0.5, RouteCollection.aspectFactor(101.25, 270, 90, 22.5), 9);
            Assert.Equal(0.5, RouteCollection.aspectFactor(258.75, 270, 90, 22.5), 9);
            Assert.Equal(0, RouteCollection.aspectFactor(180, 270, 90, 22.5));
            Assert.Equal(0, RouteCollection.aspectFactor(double.NaN, 270, 90, 22.5));
        }

        [Fact]
        public void FiltersShortPeaksAndRatesTheMostDangerousStretch()
        {
            List<double> profile = new List<double> { 0.5, 2.5, 0.5, 0.5, 1.5, 1.5, 1.5, 1.5, 0.2 };
            // The lone 2.5 sample spans 10, less than the 20 limit, so it becomes 0.5; the
            // four-sample run of 1.5 stays.
            List<double> filtered = RouteCollection.filterPeaks(profile, 20, 10);
            Assert.Equal(new List<double> { 0.5, 0.5, 0.5, 0.5, 1.5, 1.5, 1.5, 1.5, 0.2 }, filtered);
            Assert.Equal(profile, RouteCollection.filterPeaks(profile, 10, 10));
            Assert.Equal(1.5, RouteCollection.maxAverage(filtered, 40, 10), 9);
            // Five samples: 0.5 plus four 1.5 gives 6.5 / 5 = 1.3, which beats four 1.5 plus 0.2,
            // or 6.2 / 5 = 1.24; a 5 window, under one sample, yields the single highest value.
            Assert.Equal((0.5 + 1.5 * 4) / 5, RouteCollection.maxAverage(filtered, 50, 10), 9);
            Assert.Equal(2.5, RouteCollection.maxAverage(profile, 5, 10), 9);
        }
    }
}
