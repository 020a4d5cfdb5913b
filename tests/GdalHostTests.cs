/*
 * Drives each GDALInterface operation of the default provider on small grids and checks the
 * results through the text that gdalinfo and ogrinfo print. The constructor installs the tools and
 * gives every fact a fresh directory with a 20 by 20 DEM of 100-unit cells at 600000, 200000, so
 * facts share no files. Most facts assert a return code of 0 and then search the info text for
 * sizes, projections, nodata values or feature counts.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using SelnoVel.GeoDataAbstractionLayer;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    /// <summary>
    /// Each GDALInterface method against the installed stand-in packet.
    /// </summary>
    public class GdalHostTests
    {
        private readonly GDALInterface _gdal;
        private readonly string _dir;
        /// <summary>
        /// A 20 by 20 grid with a cell size of 100, created anew for each fact.
        /// </summary>
        private readonly string _dem;

        public GdalHostTests()
        {
            TestData.installGdal();
            _gdal = GDALProvider.getInstance(BaseTool.GDAL_DEFAULT_PROVIDER);
            _dir = TestData.newDir();
            _dem = TestData.asciiGrid(Path.Combine(_dir, "dem.asc"), 600000, 200000, 100, 20);
        }

        private string file(string name)
        {
            // Joins with a backslash, so these are Windows paths.
            return _dir + @"\" + name;
        }

        [Fact]
        public void TranslatesWarpsAndRewritesRasters()
        {
            // The window 600500 to 601500 by 200500 to 201500 is 1000 wide and 1000 high, which is
            // 10 cells of 100 each way.
            Assert.Equal(0, _gdal.gdalTranslate(21781, _dem, null, null, 600500, 601500, 200500, 201500, GDALTypes.RasterFormat.GEOTIFF, file("window.tif"), false, GDALTypes.ColorTable.DEFAULT));
            Assert.Contains("Size is 10, 10", TestData.run("gdalinfo", file("window.tif")));

            // Three control points tie pixel corners to coordinates; gdalinfo numbers them from 0,
            // so GCP[  2] is the third.
            GroundControlPoint[] gcps = { new GroundControlPoint(0, 0, 600000, 202000, true), new GroundControlPoint(20, 0, 602000, 202000, true), new GroundControlPoint(0, 20, 600000, 200000, true) };
            Assert.Equal(0, _gdal.gdalTranslate(21781, _dem, gcps, GDALTypes.RasterFormat.GEOTIFF, file("gcps.tif"), false, GDALTypes.ColorTable.DEFAULT));
            Assert.Contains("GCP[  2]", TestData.run("gdalinfo", file("gcps.tif")));

            // The image placed by control points is warped to 900913, which gdalinfo names
            // Pseudo-Mercator, at 50 per pixel.
            Assert.Equal(0, _gdal.gdalWarp(0, 900913, null, null, 1, false, false, GDALTypes.ResamplingAlgorithm.BILINEAR, 0, 0, 0, 0, file("gcps.tif"), 50, 50, GDALTypes.RasterFormat.ECW, file("warped.ecw"), false));
            string info = TestData.run("gdalinfo", file("warped.ecw"));
            Assert.Contains("Pseudo-Mercator", info);
            Assert.Contains("Pixel Size = (50.", info);

            // rgb.tif, made with the band list 1, 1, 1, is the input to both the photometric
            // rewrite and the palette conversion below.
            Assert.Equal(0, _gdal.gdalTranslate(0, _dem, new[] { 1, 1, 1 }, null, 0, 0, 0, 0, GDALTypes.RasterFormat.GEOTIFF, file("rgb.tif"), false, GDALTypes.ColorTable.DEFAULT));
            Assert.Equal(0, _gdal.gdalManageGeotiff(21781, file("rgb.tif"), GDALTypes.RasterFormat.GEOTIFF, file("photometric.tif"), GDALTypes.Photometric.MINISWHITE));
            Assert.Contains("MINISWHITE=YES", TestData.run("gdalinfo", file("photometric.tif")));
            Assert.Equal(0, _gdal.gdalRgbToPct(null, file("rgb.tif"), GDALTypes.RasterFormat.GEOTIFF, file("palette.tif")));
            Assert.Contains("Color Table", TestData.run("gdalinfo", file("palette.tif")));
        }

        [Fact]
        public void MergesOneFileAWildcardAndAFileList()
        {
            TestData.asciiGrid(file("east.asc"), 602000, 200000, 100, 20);
            Assert.Equal(0, _gdal.gdalMerge_virtualRaster(0, false, 21781, null, new[] { _dem }, 0, 0, 0, 0, GDALTypes.RasterFormat.VRT, file("one.vrt"), false));
            Assert.Contains("Size is 20, 20", TestData.run("gdalinfo", file("one.vrt")));
            // The wildcard matches dem.asc and east.asc, which starts 2000 further east, so the
            // mosaic is 40 by 20.
            Assert.Equal(0, _gdal.gdalMerge_virtualRaster(0, false, 21781, null, new[] { file("*.asc") }, 0, 0, 0, 0, GDALTypes.RasterFormat.VRT, file("wildcard.vrt"), false));
            Assert.Contains("Size is 40, 20", TestData.run("gdalinfo", file("wildcard.vrt")));
            // A resolution of 200 over the 4000 by 2000 extent gives 20 by 10.
            Assert.Equal(0, _gdal.gdalMerge_virtualRaster(200, false, 21781, null, new[] { _dem, file("east.asc") }, 0, 0, 0, 0, GDALTypes.RasterFormat.VRT, file("list.vrt"), false));
            Assert.Contains("Size is 20, 10", TestData.run("gdalinfo", file("list.vrt")));
            // An empty file list returns 3 instead of 0.
            Assert.Equal(3, _gdal.gdalMerge_virtualRaster(0, false, 21781, null, new string[0], 0, 0, 0, 0, GDALTypes.RasterFormat.VRT, file("none.vrt"), false));
        }

        [Fact]
        public void ShadesContoursAndRendersMaps()
        {
            Assert.Equal(0, _gdal.gdaldemHillshade(21781, 1, 1, 315, 45, _dem, GDALTypes.RasterFormat.GEOTIFF, file("hillshade.tif")));
            Assert.Equal(0, _gdal.gdaldemSlope(21781, _dem, GDALTypes.RasterFormat.GEOTIFF, file("slope.tif")));
            Assert.Equal(0, _gdal.gdaldemAspect(21781, _dem, GDALTypes.RasterFormat.GEOTIFF, file("aspect.tif")));
            Assert.True(new[] { "hillshade.tif", "slope.tif", "aspect.tif" }.All(f => File.Exists(Path.Combine(_dir, f))));

            // Contours every 50 go into an attribute named ele, which ogrinfo reports as Real.
            Assert.Equal(0, _gdal.gdalContour(1, "ele", false, null, 50, 0, null, _dem, file("contours.shp")));
            Assert.Contains("ele: Real", TestData.run("ogrinfo", "-so", "-al", file("contours.shp")));
            // Reprojecting from 21781 to 4326 shows up as WGS 84.
            Assert.Equal(0, _gdal.ogr2ogr(21781, 4326, false, 0, 0, 0, 0, null, GDALTypes.LayerType.NONE, file("contours.shp"), file("contours4326.shp"), null));
            Assert.Contains("WGS 84", TestData.run("ogrinfo", "-so", "-al", file("contours4326.shp")));
            // The contours are burnt at 255 into a 100 by 100 raster of type Byte.
            Assert.Equal(0, _gdal.gdalRasterize(0, null, true, new[] { 255.0 }, null, new[] { 0.0 }, "contours", 100, 100, 0, 0, 0, 0, file("contours.shp"), GDALTypes.RasterFormat.GEOTIFF, GDALTypes.OutputType.Byte, file("burnt.tif")));
            Assert.Contains("Type=Byte", TestData.run("gdalinfo", file("burnt.tif")));

            // A minimal MapServer mapfile: one red triangle drawn into a 50 by 50 PNG.
            File.WriteAllText(file("map.map"), "MAP\n SIZE 50 50\n EXTENT 0 0 100 100\n IMAGETYPE png\n LAYER\n  NAME \"a\"\n  TYPE POLYGON\n  STATUS DEFAULT\n  FEATURE\n   POINTS 10 10 90 10 90 90 10 10 END\n  END\n  CLASS\n   STYLE\n    COLOR 255 0 0\n   END\n  END\n END\nEND\n");
            Assert.Equal(0, _gdal.mapServerShpToImage(file("map.map"), ImageFormat.Png, file("map.png")));
            Assert.Contains("Size is 50, 50", TestData.run("gdalinfo", file("map.png")));
        }

        [Fact]
        public void SetsNodataFromOneOrThreeValuesAndLeavesAnUnsetExtentOut()
        {
            // A single nodata value, 7, is set, and with all four extent bounds at 0 no extent is
            // applied, so the size stays 20 by 20.
            Assert.Equal(0, _gdal.gdalWarp(21781, 21781, null, new[] { 7.0 }, 0, false, false, GDALTypes.ResamplingAlgorithm.NEAR, 0, 0, 0, 0, _dem, 0, 0, GDALTypes.RasterFormat.GEOTIFF, file("one.tif"), false));
            string info = TestData.run("gdalinfo", file("one.tif"));
            Assert.Contains("NoData Value=7", info);
            Assert.Contains("Size is 20, 20", info);

            Assert.Equal(0, _gdal.gdalTranslate(0, _dem, new[] { 1, 1, 1 }, null, 0, 0, 0, 0, GDALTypes.RasterFormat.GEOTIFF, file("rgb.tif"), false, GDALTypes.ColorTable.DEFAULT));
            // Three values set one nodata per band; the newline after each check shows that 3.9 is
            // written as 3. The extent 600000 to 601000 gives 10 cells of 100 each way.
            Assert.Equal(0, _gdal.gdalWarp(21781, 21781, null, new[] { 1.0, 2.0, 3.9 }, 0, false, false, GDALTypes.ResamplingAlgorithm.NEAR, 600000, 601000, 200000, 201000, file("rgb.tif"), 0, 0, GDALTypes.RasterFormat.HFA, file("three.img"), false));
            info = TestData.run("gdalinfo", file("three.img"));
            Assert.Contains("NoData Value=1\n", info.Replace("\r", ""));
            Assert.Contains("NoData Value=2\n", info.Replace("\r", ""));
            Assert.Contains("NoData Value=3\n", info.Replace("\r", ""));
            Assert.Contains("Size is 10, 10", info);
        }

        [Fact]
        public void ClipsVectorsByAWindowWithOnlyAWesternBound()
        {
            File.WriteAllText(file("points.geojson"), "{\"type\":\"FeatureCollection\",\"features\":[" +
                "{\"type\":\"Feature\",\"properties\":{},\"geometry\":{\"type\":\"Point\",\"coordinates\":[-5,0]}}," +
                "{\"type\":\"Feature\",\"properties\":{},\"geometry\":{\"type\":\"Point\",\"coordinates\":[5,5]}}]}");
            // Only the west bound, -10, is set, yet just one of the two points survives, so the
            // zero east, north and south values still limit the window.
            Assert.Equal(0, _gdal.ogr2ogr(0, 0, true, -10, 0, 0, 0, null, GDALTypes.LayerType.NONE, file("points.geojson"), file("west.shp"), null));
            Assert.Contains("Feature Count: 1", TestData.run("ogrinfo", "-so", "-al", file("west.shp")));
        }
    }
}
