/*
 * Normalizes contour lines: for each input line it estimates one elevation, snaps it to the
 * contour interval, and writes the line with z set to 0 and the value in an ele field. execute
 * stores the five arguments, checks that the input and any given DEM exist, and runs process.
 * process loads all features, opens the optional DEM, recreates the output shapefile and calls
 * createOutputFeature for each feature. That method runs calcStatistics up to twice, first over
 * all points and then only over points within one sigma of the first mean. It keeps a line only
 * when the snapped value is close enough to the data; the final log line reports how many lines
 * were kept.
 */
using System;
using System.IO;
using System.ComponentModel.DataAnnotations;
using OSGeo.GDAL;
using OSGeo.OGR;
using log4net;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    public class ContourLineTool: BaseTool
    {
        #region private members
        private static readonly ILog _logger =  LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/contourLine";

        [Display(Description="Shape file of the contour lines. The vertices of the contour lines can hold z-values.", GroupName = "File=shp")]
        private string _inputContourLines = @"D:\Secure\GPS\Projekte\Switzerland\Alti3D\Contours_Draped.shp";

        [Display(Description = "The resulting contour lines with the added ele field. All z-values are set to 0.", GroupName = "File=shp")]
        private string _outputContourLines = @"D:\Secure\GPS\Projekte\Switzerland\Alti3D\Contours_Normalized.shp";

        [Display(Description = "An optional DEM raster file to read z-values. If inputContourLines contains already z-values, the DEM is not needed.", GroupName = "File=tif")]
        private string _demRasterFile = "";

        [Display(Description = "Contour interval.")]
        private double _interval = 20;

        [Display(Description = "Maximal allowed standard deviation (sigma) for the elevation of every specific line.")]
        private double _maxSigma = 20;


        public enum Param5_Enum
        {
            ENUM1,
            ENUM2
        }
        #endregion

        #region public methods
        //====================================================
        public ContourLineTool(ActionIndicationDelegate       onActionIndicationHandler,
                                ProgressIndicationDelegate    onProgressIndicationHandler):
            base(onActionIndicationHandler, onProgressIndicationHandler)

        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        //====================================================
        [Display(Description="Creates a contour shape file with the field ele, that contains an average elevation for the contour line.")]
        public int execute(string inputContourLines,
                           string outputContourLines,
                           string demRasterFile,
                           double interval,
                           double maxSigma)
        {
            executionStarted();

            _inputContourLines = inputContourLines;
            _outputContourLines = outputContourLines;
            _demRasterFile = demRasterFile;
            _interval = interval;
            _maxSigma = maxSigma;

            if (verifyArguments() == false)
            {
                return (int)EXIT_CODE.INPUT_PARAMETERS_CORRUPT;
            }

            try
            {
                return process();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception {0} ocurred!", ex.ToString());
                return (int)EXIT_CODE.UNKNOWN_PROBLEM_OCCURED;
            }

        }
        #endregion
        #region private methods
        //====================================================
        private void  calcStatistics(Geometry inputGeometry, Geometry outputGeometry, RasterView dem, ref double meanElevation, ref double sigmaElevation)
        {
            // meanElevation and sigmaElevation are both input and output. On entry a nonzero sigma
            // limits the sums to points within mean ± sigma, and a zero sigma takes every point.
            // On exit they hold the mean and sample standard deviation of the points used.
            int pointCount = inputGeometry.GetPointCount();

            double sum = 0;
            double sum2 = 0;
            int count = 0;
            
            // first compute maybe filtered mean and sigma
            for (int i = 0; i < pointCount; ++i)
            {
                double[] point = new double[3];
                inputGeometry.GetPoint(i, point);

                // With a DEM the elevation comes from it; its no-data gives NaN, a point without elevation.
                double elevation = dem == null ? point[2] : dem.getValue(point);
                // NaN becomes the -9999 marker, so such points, and input z-values of exactly
                // -9999, stay out of the sums but are still copied into the output geometry.
                elevation = double.IsNaN(elevation) ? -9999 : elevation;
                if(elevation != -9999)
                {
                    // Example: a first pass with mean 1500 and sigma 10 lets only elevations from
                    // 1490 to 1510 count; a first-pass sigma of exactly 0 makes the second pass
                    // take every point again.
                    bool process = sigmaElevation == 0 ? true : elevation >= meanElevation-sigmaElevation && elevation <= meanElevation+sigmaElevation;
                    if(process)
                    {
                        sum += elevation;
                        sum2 += elevation*elevation;
                        count++;
                    }
                }

                if(outputGeometry != null)
                {
                    outputGeometry.AddPoint(point[0], point[1], 0);
                }
            }

            // Sample variance from the running sums, (Σe² − (Σe)²/n)/(n−1). For elevations 10, 20
            // and 30 that is (1400 − 1200)/2 = 100, so sigma is 10. With no usable point the mean
            // is NaN, and with a single point the sigma is NaN.
            meanElevation = sum/count;
            sigmaElevation = Math.Sqrt((sum2 - sum*sum/count)/(count-1));
        }

        //====================================================
        private Feature  createOutputFeature(Feature inputFeature, FeatureDefn outputFeatureDefn, Dataset dem)
        {
            Geometry inputGeometry = inputFeature.GetGeometryRef();
            // Without a DEM, calcStatistics uses the z-values stored in the line itself.
            RasterView demView = dem == null ? null : new RasterView(inputGeometry, 0, dem, 1, false);

            Geometry polyline = new Geometry(wkbGeometryType.wkbLineString);
            double sigma=0, mean=0;

            // First we calculate the whole sigma of the curve and later only of the points in +-1 sigma to avoid outliers
            for(int i=0; i<2; i++)
            {
                // Points are appended to the polyline only in the first pass; the second pass
                // passes null so nothing is added twice, and either pass emits that same polyline.
                Geometry curve = i == 0 ? polyline : null;
                calcStatistics(inputGeometry, curve, demView, ref mean, ref sigma);
                
                // Example with interval 20 and _maxSigma 20: mean 1493 and sigma 4 snap to 1500
                // and give 7 + 4 = 11, so the first pass accepts. Mean 1509 and sigma 15 snap to
                // 1500 and give 24, so the second pass retries with the points from 1494 to 1524.
                // A NaN mean or sigma makes the comparison false, and the line is dropped.
                double elevation = _interval*Math.Round(mean/_interval);
                
                double sigmaInterval = Math.Abs(elevation-mean) + sigma;
                if(sigmaInterval < _maxSigma)
                {
                    // add the output shape file feature:
                   Feature outputFeature = new Feature(outputFeatureDefn);
                   outputFeature.SetGeometry(polyline);
                   // Index 0 is the ele field, the only field process creates in the output layer.
                   outputFeature.SetField(0, elevation);
                    
                    return outputFeature;
                }
            }
            return null;
        }

        //====================================================
        private int  process()
        {
            DataSource inputDs = OgrHelper.openDataSource(_inputContourLines);
            Feature[] inputFeatures = OgrHelper.getFeatures(inputDs, 0);
            Dataset dem = _demRasterFile != "" ? GdalHelper.createDataset(_demRasterFile, Access.GA_ReadOnly) : null;

            // The output is rebuilt on every run; only the named file is deleted before the new
            // data source is created.
            if(File.Exists(_outputContourLines))
            {
                File.Delete(_outputContourLines);
            }

            DataSource outputDs = OgrHelper.createDataSource(_outputContourLines, "ESRI Shapefile");
            // Layer named after the output file, holding line strings, with 21781 passed as the
            // spatial reference and a single real field ele.
            Layer outputLayer = OgrHelper.createLayer(outputDs, Path.GetFileNameWithoutExtension(_outputContourLines),
                                                      wkbGeometryType.wkbLineString, 21781,
                                                      new FieldType[]{FieldType.OFTReal},
                                                      new string[]{"ele"});
            

            FeatureDefn outputLayerDefn = outputLayer.GetLayerDefn();

            // Create an output feature for each input feature
            int inputCount = inputFeatures.Length;
            int count = 0;
            foreach(Feature inputFeature in inputFeatures)
            {
                Feature outputFeature = createOutputFeature(inputFeature, outputLayerDefn, dem);
                if(outputFeature != null)
                {
                    int result = outputLayer.CreateFeature(outputFeature);
                    // A negative result aborts the whole run; execute turns the exception into
                    // UNKNOWN_PROBLEM_OCCURED.
                    if (result < 0)
                    {   
                        throw new Exception("process(): Can\'t add a feature");
                    }

                    count++;

                }
            }
        
            inputDs.Dispose();
            outputDs.Dispose();

            _logger.InfoFormat("process(): Useful features {0}/{1}", count, inputCount);
            return (int)EXIT_CODE.SUCCESS;
        }
        #endregion

        #region utility methods
        //====================================================
        private bool verifyArguments()
        {
            // The input must exist, and the DEM only when a path is given, matching the
            // empty-string test in process.
            if(File.Exists(_inputContourLines) == false)
            {
                return false;
            }

            if(_demRasterFile != "" && File.Exists(_demRasterFile) == false)
            {
                return false;
            }


            return true;
        }
        #endregion
    }
}
