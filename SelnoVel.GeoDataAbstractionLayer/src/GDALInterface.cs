namespace SelnoVel.GeoDataAbstractionLayer
{
    //inteface class for the gdal and ogr operations and geospatial processing
    public interface GDALInterface
    {
        #region gdal raster functions

        //gdal_translate, gdalTranslate, control point raster
        int gdalTranslate(int sourceEpsg,string inputFile, GroundControlPoint[] gcps, GDALTypes.RasterFormat outputRasterFormat, string outputFile, bool large, GDALTypes.ColorTable colorTable);

        //gdal_translate, gdalTranslate
        int gdalTranslate(int sourceEpsg,string inputFile, int[] bands, double[] noDataValues, double minHorizontal, double maxHorizontal, double minVertical, double maxVertical, GDALTypes.RasterFormat outputRasterFormat, string outputFile, bool large, GDALTypes.ColorTable colorTable);

        //gdalwarp, gdalWarp, map coordinate raster
        int gdalWarp(int sourceEpsg, int targetEpsg, double[] sourceNoDatas, double[] destinationNoDatas, int polynomialOrder, bool forceThinPlate,bool forceRpc, GDALTypes.ResamplingAlgorithm resampling, double minHorizontal, double maxHorizontal, double minVertical, double maxVertical, string inputFile, double xRes, double yRes, GDALTypes.RasterFormat outputRasterFormat, string outputFile, bool large);

        //gdal_merge, gdalMerge_virtualRaster virtual raster
        int gdalMerge_virtualRaster(double resolution, bool intoSeparateBands, int sourceEpsg, double[] sourceNoDatas, string[] inputFiles, double minHorizontal, double maxHorizontal, double minVertical, double maxVertical, GDALTypes.RasterFormat outputRasterFormat, string outputFile, bool large);

        //gdaldem hillshade, gdaldemHillshade, hillshade  raster
        int gdaldemHillshade(int sourceEpsg, double zFactor, double scale, double azimuthLight,double altitudeLight, string inputFile, GDALTypes.RasterFormat outputRasterFormat, string outputFile);
        
        //gdaldem slope, gdaldemSlope, slope raster
        int gdaldemSlope(int sourceEpsg, string inputFile, GDALTypes.RasterFormat outputRasterFormat, string outputFile);
        
        //gdaldem aspect, gdaldemAspect, aspect raster
        int gdaldemAspect(int sourceEpsg, string inputFile, GDALTypes.RasterFormat outputRasterFormat, string outputFile);
        
        //tiff management gdalmange geotiff, gdalManageGeotiff, decomression, interleave management
        int gdalManageGeotiff(int sourceEpsg, string inputFile,GDALTypes.RasterFormat outputRasterFormat,string outputFile, GDALTypes.Photometric photometric);
        
        //helper function do reflect rgb palettized rasters, gdalRgbToPct
        int gdalRgbToPct(string paletteFile, string inputFile, GDALTypes.RasterFormat outputRasterFormat, string outputFile);

        //Shape file visualisation on browser, mapServerShpToImage
        int mapServerShpToImage(string mapServerFile, System.Drawing.Imaging.ImageFormat imageFormat, string outputImageFile);
        #endregion
        #region ogr and gdal vector functions

        //gdal_contour, gdalContour, create level lines from your raster
        int gdalContour(int band, string elevationAttributeName, bool ignoreNoData,double[] noDataValues, double interval, double offset, double[] levels, string inputFile, string outputFile);

        //ogr2ogr, ogr2ogr, reproject, select, clip, change vector
        int ogr2ogr(int sourceEpsg, int targetEpsg, bool clipSourceOrTarget, double minHorizontal, double maxHorizontal, double minVertical, double maxVertical, string where, GDALTypes.LayerType newLayerType, string inputFile, string outputFile, string appendLayer);

        //gdal_rasterize, gdalRasterize
        int gdalRasterize(int sourceEpsg, int[] bands, bool allTouched,double[] burnValues, double[] noDataValues,double[] initValues, string targetLayerName, double xRes, double yRes, double minHorizontal, double maxHorizontal, double minVertical, double maxVertical, string inputShapeFile, GDALTypes.RasterFormat outputRasterFormat, GDALTypes.OutputType outputType, string outputRasterFile);
        #endregion

        #region other functions

        //CloseRasterFile, dispose
        void dispose();

        #endregion

    }
}
