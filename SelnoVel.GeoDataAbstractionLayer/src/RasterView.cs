/*
 * Samples a raster band along vector geometries. The constructor reads the dataset's origin and
 * pixel size, cuts a window around the envelope of a geometry widened by a fixed border and a
 * buffer distance, and copies that part of the band into a RasterWindow with the band's no-data
 * value, or NaN when none is set. getValue finds the four pixel centres around a point in that
 * window and blends them by inverse squared distance, or by vector averaging when the values are
 * angles in degrees. calcProfile applies getValue to each vertex of a route.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using OSGeo.GDAL;
using OSGeo.OGR;

using log4net;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public class RasterView
    {
        #region Members
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Dataset _dataset = null;
        private bool _isCircleValue = false;
        private Band _band = null;
        private double _originX;
        private double _originY;
        private double _pixelSizeX;
        private double _pixelSizeY;
        private int _windowOffsetX;
        private int _windowOffsetY;
        private int _windowSizeX;
        private int _windowSizeY;
        private double _windowOriginX;
        private double _windowOriginY;
        private RasterWindow _window;
        #endregion

        /// <summary>
        /// The window must lie wholly inside the band or calcWindow throws; points later given to
        /// getValue are looked up only in this window, so neighbours outside it read as NaN.
        /// </summary>
        public RasterView(
            Geometry windowExtent,
            double bufferDistance,
            Dataset dataset,
            int band,
            bool isCircleValue)
        {
            this._dataset = dataset;
            this._isCircleValue = isCircleValue;
            this._band = this._dataset.GetRasterBand(band);
            if (this._band == null)
            {
                throw new Exception("calcProfile(): The band doesn't exist!");
            }

            GdalHelper.readTransformationData(
                this._dataset,
                out this._originX,
                out this._originY,
                out this._pixelSizeX,
                out this._pixelSizeY);

            // Calculate window size
            this.calcWindow(
                windowExtent,
                bufferDistance,
                out this._windowOffsetX,
                out this._windowOffsetY,
                out this._windowSizeX,
                out this._windowSizeY);

            // Read no data value
            int hasNoData;
            double noDataValue;
            this._band.GetNoDataValue(out noDataValue, out hasNoData);
            // With no stored no-data value NaN becomes the marker, and because NaN never compares
            // equal, the Float32 window then masks no pixel.
            if (hasNoData == 0)
            {
                noDataValue = Double.NaN;
            }

            // Create window
            this._window = RasterWindow.create(this._band.DataType, this._windowSizeX, this._windowSizeY, noDataValue);
            // Reads the window's pixels starting at its offset; calcWindow has already checked
            // that the whole window lies inside the band.
            this._window.writeFromBandToInstance(this._band, this._windowOffsetX, this._windowOffsetY);

            // Shift origin of window so that each point of the raster is defined on a pixel-center.
            // This simplifies indexing and calculations!
            this._windowOriginX = this._originX + (this._windowOffsetX + 0.5) * this._pixelSizeX;
            this._windowOriginY = this._originY + (this._windowOffsetY + 0.5) * this._pixelSizeY;
        }

        /// <summary>
        /// Starts from the envelope's top-left corner, using MaxY because rows count downward when
        /// pixelSizeY is negative, then adds a 10-pixel border and the buffer in whole pixels,
        /// rounded up, on each side. Example: origin X 0, pixel 10, envelope X 295 to 395 and
        /// buffer 25 give offset 29 - 10 - 3 = 16 and size 10 + 21 + 6 = 37, covering columns 16 to
        /// 52.
        /// </summary>
        private void calcWindow(
            OSGeo.OGR.Geometry windowExtent,
            double bufferDistance,
            out int offsetX,
            out int offsetY,
            out int sizeX,
            out int sizeY)
        {
            int borderSize = 10;

            offsetX = 0; offsetY = 0;
            sizeX = 0; sizeY = 0;

            Envelope envelope = new Envelope();
            windowExtent.GetEnvelope(envelope);

            // Calc start pixel
            double offsetBrutoX =
                (envelope.MinX - this._originX) / _pixelSizeX;
            double offsetBrutoY =
                (envelope.MaxY - this._originY) / _pixelSizeY;

            offsetX = System.Convert.ToInt32(Math.Floor(offsetBrutoX)) - borderSize;
            offsetY = System.Convert.ToInt32(Math.Floor(offsetBrutoY)) - borderSize;

            // Calc window size
            double sizeBrutoX =
                (envelope.MaxX - envelope.MinX) / _pixelSizeX;
            // Negated because pixelSizeY is negative for north-up data, so the height in pixels
            // comes out positive before Math.Floor drops the partial pixel.
            double sizeBrutoY =
                (-((envelope.MaxY - envelope.MinY) / _pixelSizeY));
            sizeX = System.Convert.ToInt32(Math.Floor(sizeBrutoX)) + (2 * borderSize + 1);
            sizeY = System.Convert.ToInt32(Math.Floor(sizeBrutoY)) + (2 * borderSize + 1);

            // Calc zone
            int pixelDistanceX = System.Convert.ToInt32(Math.Ceiling(Math.Abs(bufferDistance / this._pixelSizeX)));
            int pixelDistanceY = System.Convert.ToInt32(Math.Ceiling(Math.Abs(bufferDistance / this._pixelSizeY)));
            offsetX = offsetX - pixelDistanceX;
            sizeX = sizeX + 2 * pixelDistanceX;
            offsetY = offsetY - pixelDistanceY;
            sizeY = sizeY + 2 * pixelDistanceY;

            // Check range
            int xSize = this._band.XSize;
            int ySize = this._band.YSize;
            this.checkRange(offsetX, 0, xSize, "offsetX");
            // The window's end is exclusive, so its last column and row are checked.
            this.checkRange(offsetX + sizeX - 1, 0, xSize, "offsetX + sizeX - 1");
            this.checkRange(offsetY, 0, ySize, "offsetY");
            this.checkRange(offsetY + sizeY - 1, 0, ySize, "offsetY + sizeY - 1");
        }

        /// <summary>
        /// Accepts min &lt;= value &lt; max; anything else throws, naming errorText and the value.
        /// </summary>
        private void checkRange(int value, int min, int max, string errorText)
        {
            if (value < min)
            {
                throw new Exception(string.Format("calcWindow(): \"{0}\": {2} is < then min={1}", errorText, min, value));
            }
            if (value >= max)
            {
                throw new Exception(string.Format("calcWindow(): \"{0}\": {2} is >= then max={1}", errorText, max, value));
            }
        }

        /// <summary>
        /// Uses only the first two coordinates, so whatever sits at index 2 does not affect the
        /// distance.
        /// </summary>
        private double calcHorizontalDistance(double[] point1, double[] point2)
        {
            double quadSum = 0.0;
            for (int i = 0; i < 2; i++)
            {
                quadSum += (point1[i] - point2[i]) * (point1[i] - point2[i]);
            }

            return Math.Sqrt(quadSum);
        }

        /// <summary>
        /// Inverse distance weighting with power 2: each point weighs pixel area divided by
        /// distance squared, so a point at half the distance counts four times as much, and the
        /// area factor cancels in the final division. A point at distance zero returns its own
        /// value at once, avoiding a division by zero. An empty list gives 0/0, which is NaN.
        /// </summary>
        private double averageLinear(List<double[]> nearestPoints, double[] pointOfInterest)
        {
            double weightSum = 0.0;
            double retValSum = 0.0;
            foreach (double[] nearestPoint in nearestPoints)
            {
                double horizDist = calcHorizontalDistance(nearestPoint, pointOfInterest);
                if (horizDist == 0.0)
                {
                    // If point of interest lays on pixel center, we have to
                    // take the value of the nearest point
                    return nearestPoint[2];
                }
                else
                {
                    double weight = (this._pixelSizeX * -this._pixelSizeY) / (horizDist * horizDist);
                    weightSum += weight;
                    retValSum += weight * nearestPoint[2];
                }
            }
            return retValSum / weightSum;
        }

        /// <summary>
        /// Averages angles in degrees as vectors: each value becomes a direction with angle 90 -
        /// value, so 0 points along +Y and 90 along +X; the weighted cosines and sines are summed,
        /// Atan turns them back into an angle, 180 is added when the cosine sum is negative, and
        /// the result is folded into 0 to 360. Example: 350 and 10 at equal weights give 0, not
        /// 180. An empty list or vectors that cancel exactly give NaN.
        /// </summary>
        private double averageCircular(List<double[]> nearestPoints, double[] pointOfInterest)
        {
            double weightSum = 0.0;
            double retValSumY = 0.0;

            foreach (double[] nearestPoint in nearestPoints)
            {
                double horizDist = calcHorizontalDistance(nearestPoint, pointOfInterest);
                if (horizDist == 0.0)
                {
                    // If point of interest lays on pixel center, we have to
                    // take the value of the nearest point
                    return nearestPoint[2];
                }
                else
                {
                    double weight = (this._pixelSizeX * -this._pixelSizeY) / (horizDist * horizDist);
                    double angleRad = ((90.0 - nearestPoint[2]) * Math.PI) / 180.0;
                    weightSum += weight * Math.Cos(angleRad);
                    retValSumY += weight * Math.Sin(angleRad);
                }
            }
            if (weightSum == 0.0 && retValSumY == 0.0)
            {
                return Double.NaN;
            }
            else
            {
                double retVal = 90.0 - ((180.0 * Math.Atan(retValSumY / weightSum)) / Math.PI);
                if (weightSum < 0.0)
                {
                    retVal += 180;
                }
                retVal = (retVal + 360.0) % 360;
                return retVal;
            }
        }

        /// <summary>
        /// Drops NaN samples, whether no-data or outside the window, before averaging, so a point
        /// with one missing neighbour is blended from the other three; if all four are missing the
        /// result is NaN.
        /// </summary>
        private double calcInterpolatedValue(List<double[]> nearestPoints, double[] pointOfInterest)
        {
            // Remove all NaN values
            List<double[]> nonNanNearestPoints = new List<double[]>();
            foreach (double[] nearestPoint in nearestPoints)
            {
                // Only add non NaN values for interpolation
                // which will be done via shepard interpolation
                if (!Double.IsNaN(nearestPoint[2]))
                {
                    nonNanNearestPoints.Add(nearestPoint);
                }
            }

            if (this._isCircleValue)
            {
                return averageCircular(nonNanNearestPoints, pointOfInterest);
            }
            else
            {
                return averageLinear(nonNanNearestPoints, pointOfInterest);
            }
        }

        /// <summary>
        /// Floors the offset from the window origin to the pixel whose centre lies at or before the
        /// point, and keeps the remainders inside that cell. Example: window origin (1055, 2000),
        /// pixel sizes 10 and -10, point (1072, 1987) give x 1, y 1, deltaX 7 and deltaY 3.
        /// </summary>
        private void getPosition(double originCenterX, double originCenterY, double[] point, out int x, out int y, out double deltaX, out double deltaY)
        {
            // Calculate pixel position and deltaX and deltaY, so that x,y+deltaY,deltaY are in the range of (0,0),(pixelSizeInMeterForXAxis*pixelSizeInMeterForYAxis)
            double posXTrunced = (point[0] - originCenterX) / (this._pixelSizeX);
            x = System.Convert.ToInt32(Math.Floor(posXTrunced));
            deltaX = ((point[0] - originCenterX) % (this._pixelSizeX));

            double posYTrunced = (point[1] - originCenterY) / (this._pixelSizeY);
            y = System.Convert.ToInt32(Math.Floor(posYTrunced));
            deltaY = ((originCenterY - point[1]) % (-this._pixelSizeY));
        }

        public double getValue(double[] point)
        {
            if (point == null || point.Length < 2)
            {
                throw new Exception("getValue(): The parameter point needs to have minimum 2 dimensions");
            }

            // Calc value of four nearest pixels

            //
            //  ^ Y-axis
            //  |
            //  |
            //  |   upper    upper
            //  | left pixel right 
            //  |   point    point
            //  |
            //  | lower      lower
            //  | left pixel right pixel
            //  +------------------------> X-axis
            //
            int x;
            int y;
            double deltaX;
            double deltaY;
            double originCenterX = this._windowOriginX;
            double originCenterY = this._windowOriginY;

            this.getPosition(
                originCenterX,
                originCenterY,
                point,
                out x,
                out y,
                out deltaX,
                out deltaY);

            double[] tmpPoint;
            List<double[]> tmpPoints = new List<double[]>();
            // Local coordinates put pixel (x, y+1), one row south, at (0,0) with Y growing upward
            // as in the sketch above, so the row-y pixels sit at height -pixelSizeY.
            tmpPoint = new double[3]; tmpPoint[0] = 0; tmpPoint[1] = 0; tmpPoint[2] = this._window.getValue(x, y + 1); tmpPoints.Add(tmpPoint);
            tmpPoint = new double[3]; tmpPoint[0] = this._pixelSizeX; tmpPoint[1] = 0; tmpPoint[2] = this._window.getValue(x + 1, y + 1); tmpPoints.Add(tmpPoint);
            tmpPoint = new double[3]; tmpPoint[0] = 0; tmpPoint[1] = -this._pixelSizeY; tmpPoint[2] = this._window.getValue(x, y + 0); tmpPoints.Add(tmpPoint);
            tmpPoint = new double[3]; tmpPoint[0] = this._pixelSizeX; tmpPoint[1] = -this._pixelSizeY; tmpPoint[2] = this._window.getValue(x + 1, y + 0); tmpPoints.Add(tmpPoint);

            double[] tmpNewPoint = new double[3];
            // The point sits deltaY below the upper row, so its local Y is the cell height minus
            // deltaY; in the example above it lies at (7, 7), nearest to the upper-right pixel.
            tmpNewPoint[0] = deltaX; tmpNewPoint[1] = (-this._pixelSizeY) - deltaY; tmpNewPoint[2] = 0;

            return this.calcInterpolatedValue(tmpPoints, tmpNewPoint);
        }

        /// <summary>
        /// Returns one value per route vertex, in vertex order, so the list lines up by index with
        /// that route's points, as getFragmentGeometries expects of its profile.
        /// </summary>
        public List<double> calcProfile(OSGeo.OGR.Geometry route)
        {
            int numPoints = route.GetPointCount();
            List<double> retList = new List<double>(numPoints);
            for (int i = 0; i < numPoints; i++)
            {
                double[] point = new double[3];
                route.GetPoint(i, point);
                retList.Add(this.getValue(point));
            }
            return retList;
        }

        public double pixelSizeX
        {
            get
            {
                return this._pixelSizeX;
            }
        }

        public double pixelSizeY
        {
            get
            {
                return this._pixelSizeY;
            }
        }

        public int windowSizeX
        {
            get
            {
                return this._windowSizeX;
            }
        }

        public int windowSizeY
        {
            get
            {
                return this._windowSizeY;
            }
        }

        /// <summary>
        /// Centre of window pixel (0,0) in map units, not the window's corner.
        /// </summary>
        public double windowOriginX
        {
            get
            {
                return this._windowOriginX;
            }
        }

        public double windowOriginY
        {
            get
            {
                return this._windowOriginY;
            }
        }
    }
}
