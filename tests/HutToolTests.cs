/*
 * Checks three web-scraping tools against pages handed to TestData.serve. Two of them read hut
 * records from detail pages and from region tables, and the third reads block paths from a
 * listing; they write CSV, GPX or text files. The hut tools write into the current folder, so
 * runInNewDir runs each one in a fresh folder and returns that folder for the assertions. Small
 * builders produce the detail page and table row markup that the tools parse.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class HutToolTests
    {
        private static string caiPage(string name, string altitude, string lat, string lon)
        {
            return "<html><body><table class=\"dettaglio\"><tr><td>Nome</td><td>" + name + "</td></tr><tr><td>Quota</td><td>" + altitude +
                " m</td></tr><tr><td>Latitudine</td><td>" + lat + "</td></tr><tr><td>Longitudine</td><td>" + lon + "</td></tr></table></body></html>";
        }

        /// <summary>
        /// Builds a row of eleven cells: name, altitude with " m", coordinates, description and
        /// seven filler cells; the two-cell row in the test below is not listed.
        /// </summary>
        private static string casRow(string name, string altitude, string coordinates, string description)
        {
            return "<tr><td>" + name + "</td><td>" + altitude + " m</td><td>" + coordinates + "</td><td>" + description + "</td>" +
                string.Concat(Enumerable.Repeat("<td>x</td>", 7)) + "</tr>\n";
        }

        /// <summary>
        /// Runs the tool in a new folder, as the tools write their lists into the current one.
        /// </summary>
        private static string runInNewDir(string tool)
        {
            string dir = TestData.newDir();
            string current = Environment.CurrentDirectory;
            // The current folder is process-wide, so it is restored before the exit code is
            // checked.
            Environment.CurrentDirectory = dir;
            int exitCode;
            Start.run(out exitCode, tool);
            Environment.CurrentDirectory = current;
            Assert.Equal(0, exitCode);
            return dir;
        }

        [Fact]
        public void ListsTheCaiHutsThatHaveARecord()
        {
            string prefix = "testdb.lanponet.it/caipiemonte/index.php?option=com_Rifugi&view=dettaglio&id=";
            // Ids 1, 2, 5 and 826 are served; id 1 is encoded as ISO-8859-1, so "à" must be
            // decoded from that charset.
            TestData.serve(prefix + "1", Encoding.GetEncoding("iso-8859-1").GetBytes(caiPage("Rifugio Città", "2100", "45.9", "7.8")));
            TestData.serve(prefix + "2", Encoding.ASCII.GetBytes(caiPage("", "", "", "")));
            TestData.serve(prefix + "5", Encoding.ASCII.GetBytes(caiPage("Rifugio Baita", "1850", "45.5", "7.2")));
            TestData.serve(prefix + "826", Encoding.ASCII.GetBytes(caiPage("Bivacco", "2900", "46.1", "8.1")));

            string[] huts = File.ReadAllLines(Path.Combine(runInNewDir("/cai"), "ItalyHuts.csv"));
            // The blank page for id 2 yields no line, and the remaining huts keep their id order.
            Assert.Equal(new[] { "Rifugio Città", "Rifugio Baita", "Bivacco" }, huts.Select(line => line.Split(';')[0]));
            // Each line ends with altitude, then longitude, then latitude, and each coordinate has
            // seven decimals.
            Assert.EndsWith(";2100;7.8000000;45.9000000", huts[0]);
        }

        [Fact]
        public void ListsTheRowsOfTheRegionPagesPerCategory()
        {
            // This region page lies under huettenverzeichnis and goes to the alternative-huts
            // list; the page under sac_huetten below goes to the club list and its GPX.
            TestData.serve("www.alternatives-wandern.ch/huettenverzeichnis/bern.htm", Encoding.GetEncoding("iso-8859-1").GetBytes(
                "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">\n<html><body><div>Men&uuml;</div><div><table><tbody>\n" +
                "<tr><th>Name</th><th>H&ouml;he</th></tr>\n" + casRow("Gspaltenhornh&uuml;tte", "2455", "630.500 / 154.850", "<font color=red>SAC</font>&nbsp;Bern") +
                casRow("Blüemlisalp", "2840", "624.100 / 150.900", "SAC") + "<tr><td>kurz</td><td>1 m</td></tr>\n</tbody></table></div></body></html>"));
            TestData.serve("www.alternatives-wandern.ch/sac_huetten/wallis.htm", Encoding.ASCII.GetBytes(
                "<html><body><table><tbody>" + casRow("Monte Rosa", "2883", "629.300 / 92.100", "SAC") + "</tbody></table></body></html>"));

            string dir = runInNewDir("/cas");
            string[] alternative = File.ReadAllLines(Path.Combine(dir, "SwissAlternativeHuts.csv"));
            Assert.Equal(new[] { "Gspaltenhornhütte", "Blüemlisalp" }, alternative.Select(line => line.Split(';')[0]));
            // Entities are decoded, the font tag is stripped, and &nbsp; stays a no-break space
            // U+00A0; the coordinate pair becomes a value starting 7.836.
            Assert.StartsWith("Gspaltenhornhütte;SAC\u00a0Bern;2455;7.836", alternative[0]);
            Assert.Equal("Monte Rosa", File.ReadAllLines(Path.Combine(dir, "SwissAlpineCubHuts.csv")).Single().Split(';')[0]);
            Assert.Contains("<name>Monte Rosa</name>", File.ReadAllText(Path.Combine(dir, "SwissAlpineCubHuts.gpx")));
        }

        [Fact]
        public void TablesTheWebPathOfEachBlock()
        {
            string listing = "www.sigtierras.gob.ec/Servicios/Cartas1_50k/GEOMASHUP/";
            // Only the two .msh links are followed; the parent link and readme.txt are skipped.
            TestData.serve(listing + "index.html", Encoding.ASCII.GetBytes("<html><body><h1>Index</h1><ul><li><a href=\"/Servicios/Cartas1_50k/\"> Parent Directory</a></li>\n" +
                "<li><a href=\"ECU1-2d.msh\"> ECU1-2d.msh</a></li>\n<li><a href=\"readme.txt\"> readme.txt</a></li>\n<li><a href=\"ECU1-3d2e.msh\"> ECU1-3d2e.msh</a></li>\n</ul></body></html>"));
            foreach (string block in new[] { "ECU1-2d", "ECU1-3d2e" })
            {
                TestData.serve(listing + block + ".msh", Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"ISO-8859-1\" ?>\n<Overlay><Set><Item select=\"true\"><Name>Maps</Name>" +
                    "<WebPath type=\"raster\">http://www.sigtierras.gob.ec/Servicios/Cartas1_50k/raster1-50k/" + block + ".ecw?access_key=web-mercator</WebPath></Item></Set></Overlay>"));
            }

            string table = Path.Combine(TestData.newDir(), "table.txt");
            int exitCode;
            Start.run(out exitCode, "/ecuadorSigTierrasTool", table);
            Assert.Equal(0, exitCode);
            // Each line is a tab-indented initializer that pairs the block name with its WebPath
            // from Cartas1_50k on, keeping the query string.
            Assert.Equal(new[] { "\t\t\t{\"ECU1-2d\", \"Cartas1_50k/raster1-50k/ECU1-2d.ecw?access_key=web-mercator\"},",
                "\t\t\t{\"ECU1-3d2e\", \"Cartas1_50k/raster1-50k/ECU1-3d2e.ecw?access_key=web-mercator\"}," }, File.ReadAllLines(table));
        }
    }
}
