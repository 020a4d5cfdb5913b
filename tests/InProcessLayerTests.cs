/*
 * Calls the GDAL/OGR-based helpers in process and runs the contour line tool, checking the results
 * against hand-worked numbers. ContourLineToolTests builds shapefiles with ogr2ogr and reads the
 * tool's output with ogrinfo. The other classes call OgrHelper, RasterView and GeometryOperation
 * directly, either on files in fresh folders or on geometries built in memory. Tests that read or
 * write files call TestData.installGdal first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OSGeo.GDAL;
using OSGeo.OGR;
using SelnoVel.GeoDataAbstractionLayer;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    public class ContourLineToolTests
    {
        [Fact]
        public void AveragesTheElevationOfEachLineAndDropsAScatteredOne()
        {
            TestData.installGdal();
            string dir = TestData.newDir();
            File.WriteAllText(Path.Combine(dir, "lines.csv"), "id,WKT\n" +
                "1,\"LINESTRING Z (600000 200000 498,600100 200000 502,600200 200050 499,600300 200100 501)\"\n" +
                "2,\"LINESTRING Z (600000 201000 519,600100 201000 521,600200 201050 520,600300 201100 520)\"\n" +
                "3,\"LINESTRING Z (600000 202000 400,600100 202000 560,600200 202050 450,600300 202100 600)\"\n");
            // -nlt LINESTRING25D keeps the z-values from the WKT in the shapefile.
            TestData.run("ogr2ogr", "-f", "ESRI Shapefile", Path.Combine(dir, "in.shp"), Path.Combine(dir, "lines.csv"), "-nlt", "LINESTRING25D");

            int exitCode;
            Start.run(out exitCode, "/contourLine", Path.Combine(dir, "in.shp"), Path.Combine(dir, "out.shp"), "", "20", "20");
            Assert.Equal(0, exitCode);
            string info = TestData.run("ogrinfo", "-al", Path.Combine(dir, "out.shp"));
            Assert.Contains("Feature Count: 2", info);
            Assert.Contains("ele (Real) = 500.0", info);
            Assert.Contains("ele (Real) = 520.0", info);
            Assert.Contains("Hotine", info);

            // Without z-values the elevations come from a DEM of terraces at 500, 520 and 540 m.
            TestData.run("ogr2ogr", "-dim", "XY", Path.Combine(dir, "in2d.shp"), Path.Combine(dir, "in.shp"));
            // 400 rows of 10 m span y 199000 to 203000; with C# integer division toward zero, rows
            // 0–149 give 540, 150–249 give 520, 250–349 give 500 and 350–399 give 480.
            TestData.asciiGrid(Path.Combine(dir, "dem.asc"), 599000, 199000, 10, 400, "corner", (r, c) => 540 - 20 * ((r - 50) / 100));
            TestData.run("gdal_translate", "-ot", "Float32", Path.Combine(dir, "dem.asc"), Path.Combine(dir, "dem.tif"));
            Start.run(out exitCode, "/contourLine", Path.Combine(dir, "in2d.shp"), Path.Combine(dir, "out2d.shp"), Path.Combine(dir, "dem.tif"), "20", "5");
            info = TestData.run("ogrinfo", "-al", Path.Combine(dir, "out2d.shp"));
            Assert.Contains("ele (Real) = 500.0", info);
            Assert.Contains("ele (Real) = 540.0", info);

            // A missing input file is reported as an invalid parameter.
            Assert.Contains("A parameter has an invalid value", Start.run(out exitCode, "/contourLine", Path.Combine(dir, "none.shp"), Path.Combine(dir, "out2.shp"), "", "20", "20"));
        }
    }

    public class OgrHelperTests
    {
        private readonly string _dir;

        public OgrHelperTests()
        {
            TestData.installGdal();
            _dir = TestData.newDir();
        }

        [Fact]
        public void ReadsFieldsByNameInAnyCaseAndDecodesUtf8()
        {
            // Written as UTF-8 without a byte order mark, so "ü" must be decoded as UTF-8.
            File.WriteAllText(Path.Combine(_dir, "places.csv"), "name,count,height\nZürich,3,408.5\n", new System.Text.UTF8Encoding(false));
            DataSource dataSource = OgrHelper.openDataSource(Path.Combine(_dir, "places.csv"));
            Feature feature = OgrHelper.getFeatures(dataSource, 0)[0];
            Assert.Equal("Zürich", OgrHelper.readStringField(feature, "NAME"));
            Assert.Equal(3, OgrHelper.readIntegerField(feature, "Count"));
            Assert.Equal(408.5, OgrHelper.readDoubleField(feature, "height"));
            // A field name that isn't in the layer throws.
            Assert.Throws<Exception>(() => OgrHelper.readStringField(feature, "place"));
        }

        [Fact]
        public void RefusesAnEmptyLayerAndBringsTheFieldsInLine()
        {
            DataSource dataSource = OgrHelper.createDataSource(Path.Combine(_dir, "empty.shp"), "ESRI Shapefile");
            Layer layer = OgrHelper.createLayer(dataSource, "empty", wkbGeometryType.wkbLineString, 21781,
                new[] { FieldType.OFTString, FieldType.OFTInteger }, new[] { "keep", "drop" });
            // A layer with no features makes getFeatures throw.
            Assert.Throws<Exception>(() => OgrHelper.getFeatures(dataSource, 0));

            FieldDefn[] wanted = { new FieldDefn("keep", FieldType.OFTString), new FieldDefn("add", FieldType.OFTReal) };
            // False means the layer had to change: "drop" is removed and "add" is appended, as the
            // next assertion shows.
            Assert.False(OgrHelper.checkFieldDefn(layer, wanted));
            FeatureDefn defn = layer.GetLayerDefn();
            Assert.Equal(new[] { "keep", "add" }, Enumerable.Range(0, defn.GetFieldCount()).Select(i => defn.GetFieldDefn(i).GetName()));
            // Once the fields match, the same call returns true.
            Assert.True(OgrHelper.checkFieldDefn(layer, wanted));

            // A field the driver can't create, or a change to a read-only layer, throws.
            dataSource.Dispose();
            DataSource lists = OgrHelper.createDataSource(Path.Combine(_dir, "lists.shp"), "ESRI Shapefile");
            // The shapefile driver can't create an integer list field, so createLayer throws.
            Assert.Throws<Exception>(() => OgrHelper.createLayer(lists, "lists", wkbGeometryType.wkbLineString, 21781, new[] { FieldType.OFTIntegerList }, new[] { "list" }));
            lists.Dispose();
            DataSource readOnly = OgrHelper.openDataSource(Path.Combine(_dir, "empty.shp"));
            // On a read-only layer, both a field set that needs replacing and one that needs a
            // field added throw.
            Assert.Throws<Exception>(() => OgrHelper.checkFieldDefn(readOnly.GetLayerByIndex(0), new[] { new FieldDefn("other", FieldType.OFTString) }));
            Assert.Throws<Exception>(() => OgrHelper.checkFieldDefn(readOnly.GetLayerByIndex(0), new[] { new FieldDefn("keep", FieldType.OFTString), new FieldDefn("add", FieldType.OFTReal), new FieldDefn("more", FieldType.OFTReal) }));
            readOnly.Dispose();
        }

        [Fact]
        public void SplitsARouteIntoTheRunsInsideTheRange()
        {
            Geometry route = new Geometry(wkbGeometryType.wkbLineString);
            for (int i = 0; i < 5; i++)
            {
                route.AddPoint(i, 0, 100);
            }
            // Values 5 and 6 at vertices 1 and 2 lie in 4–8, the 2 at vertex 3 does not, and the 7
            // at vertex 4 does: this gives two runs.
            Geometry[] runs = OgrHelper.getFragmentGeometries(route, new List<double> { 1, 5, 6, 2, 7 }, 4, 8);
            Assert.Equal(2, runs.Length);
            // The first run has three points and ends at (3, 0, 0), with z 0 although the route's
            // points carry 100.
            Assert.Equal(3, runs[0].GetPointCount());
            double[] point = new double[3];
            runs[0].GetPoint(2, point);
            Assert.Equal(new[] { 3.0, 0, 0 }, point);
            Assert.Equal(1, runs[1].GetPointCount());
        }
    }

    public class RasterViewTests
    {
        /// <summary>
        /// A 40 x 40 grid of 10 m cells whose values alternate by column between a and b.
        /// </summary>
        private static Dataset grid(double a, double b)
        {
            TestData.installGdal();
            string file = Path.Combine(TestData.newDir(), "grid.asc");
            string row = string.Join(" ", Enumerable.Range(0, 40).Select(col => (col % 2 == 0 ? a : b).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            File.WriteAllText(file, "ncols 40\nnrows 40\nxllcorner 0\nyllcorner 0\ncellsize 10\n" + string.Join("\n", Enumerable.Repeat(row, 40)) + "\n");
            return GdalHelper.createDataset(file, Access.GA_ReadOnly);
        }

        private static Geometry centre()
        {
            Geometry point = new Geometry(wkbGeometryType.wkbLineString);
            point.AddPoint(200, 200, 0);
            return point;
        }

        [Fact]
        public void InterpolatesBetweenPixelCentres()
        {
            // Pixel centres lie at 5, 15, …, so (205, 205) is the centre of column 20 (value a)
            // and (210, 200) is midway between columns 20 and 21. For (207.5, 200), the squared
            // distance is 2.5² + 5² = 31.25 to each centre at x 205 and 7.5² + 5² = 81.25 to each
            // at x 215.
            RasterView view = new RasterView(centre(), 0, grid(100, 200), 1, false);
            Assert.Equal(100, view.getValue(new double[] { 205, 205 }), 6);
            Assert.Equal(150, view.getValue(new double[] { 210, 200 }), 6);
            // Weighted by the inverse square distance to the four pixel centres around the point.
            Assert.Equal((100 / 31.25 + 200 / 81.25) / (1 / 31.25 + 1 / 81.25), view.getValue(new double[] { 207.5, 200 }), 6);
        }

        [Fact]
        public void AveragesDirectionsOnTheCircle()
        {
            // With the last argument true, values average as angles: midway between 350 and 10
            // gives 0 (mod 360), not 180.
            RasterView view = new RasterView(centre(), 0, grid(350, 10), 1, true);
            Assert.Equal(0, view.getValue(new double[] { 210, 200 }) % 360, 6);
            Assert.Equal(350, view.getValue(new double[] { 205, 205 }), 6);
        }
    }

    public class GeometryOperationTests
    {
        [Fact]
        public void ProjectsAPointAndMeasuresTheInclination()
        {
            // Azimuth 90 moves 10 units east, from x 1 to 11, and the result's z is 0 rather than
            // the input's 5.
            double[] east = GeometryOperation.projectPoint(new double[] { 1, 1, 5 }, 10, 90);
            Assert.Equal(11, east[0], 9);
            Assert.Equal(1, east[1], 9);
            Assert.Equal(0, east[2]);
            // The horizontal distance is √(3² + 4²) = 5 and the height difference is 5, so the
            // angle is 45° even though the z difference is negative.
            Assert.Equal(45, GeometryOperation.getInclination(new double[] { 0, 0, 0 }, new double[] { 3, 4, -5 }), 9);
        }

        [Fact]
        public void CutsASubGeometryInBothDirections()
        {
            Geometry line = new Geometry(wkbGeometryType.wkbLineString);
            for (int i = 1; i <= 5; i++)
            {
                line.AddPoint(i, 2 * i, 10 * i);
            }
            // Vertices are (i, 2i, 10i), so cutting from vertex 2 to vertex 4 holds three points;
            // the reverse cut starts at vertex 4.
            Geometry forward = GeometryOperation.getSubGeometry(line, new double[] { 2, 4, 20 }, new double[] { 4, 8, 40 });
            Geometry backward = GeometryOperation.getSubGeometry(line, new double[] { 4, 8, 40 }, new double[] { 2, 4, 20 });
            double[] point = new double[3];
            Assert.Equal(3, forward.GetPointCount());
            forward.GetPoint(0, point);
            Assert.Equal(2, point[0]);
            Assert.Equal(3, backward.GetPointCount());
            backward.GetPoint(0, point);
            Assert.Equal(4, point[0]);
            // Swapping the first two arguments gives the same distance.
            Assert.Equal(GeometryOperation.getHorizontalDistance(1, 3, line), GeometryOperation.getHorizontalDistance(3, 1, line));
            // A start point that isn't on the line throws.
            Assert.Throws<Exception>(() => GeometryOperation.getSubGeometry(line, new double[] { 9, 9, 9 }, new double[] { 2, 4, 20 }));
        }
    }
}
