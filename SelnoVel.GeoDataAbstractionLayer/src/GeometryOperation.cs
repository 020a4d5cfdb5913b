using System;
using OSGeo.OGR;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public class GeometryOperation
    {
        /* Calculates the new point, corresponding to the input point after
         * a horizontal movement specified by the distance and direction.
         * The direction should be given in a coordinate system, starting
         * at 0 degrees at the north axis, turning to the right. Values
         * between 0 and 360 are valid. The height of the new point is 0.
         */
        public static double[] projectPoint(double[] myPoint, double distance, double horizontalDirection)
        {
            /* Change horizontal direction to angle */
            double angle = (90.0 - horizontalDirection) * Math.PI / 180.0;

            // Direction 0 (north) gives angle 90 degrees, so x stays and y grows; direction 90
            // (east) gives angle 0. Distance 10 at direction 90 from (0, 0) gives (10, 0).
            double[] point = new double[3];
            /* Calculate horizontal components */
            point[0] = myPoint[0] + distance * Math.Cos(angle);
            point[1] = myPoint[1] + distance * Math.Sin(angle);
            point[2] = 0.0;

            // NaN appears when an input coordinate, the distance or the direction is NaN.
            if (Double.IsNaN(point[0]) || Double.IsNaN(point[1]))
            {
                throw new Exception("projectPoint(): Next point is NaN");
            }
            return point;
        }

        public static double getHorizontalDistance(double[] firstPoint, double[] secondPoint)
        {
            if (firstPoint == null || secondPoint == null)
            {
                throw new Exception("getDistance(): At least one point is null");
            }
            if (firstPoint.Length != secondPoint.Length)
            {
                throw new Exception("getDistance(): Points have different dimensions");
            }
            if (firstPoint.Length != 3)
            {
                throw new Exception("getDistance(): Points have not 3 dimensions");
            }

            // Only x and y count; z is required in the array but ignored, so (0,0,0) to (3,4,100)
            // gives 5.
            double sum = 0.0;
            for (int i = 0; i < 2; i++)
            {
                sum +=  (secondPoint[i] - firstPoint[i]) * (secondPoint[i] - firstPoint[i]);
            }

            return Math.Sqrt(sum);
        }

        /* Calculates the inclination (gradient) of a section in degree (0 - 90).
         * Only slope is evaluated, the direction of the slope is unknown.
         */
        public static double getInclination(double[] point1, double[] point2)
        {
            double h = getHorizontalDistance(point2, point1);
            double v = Math.Abs(point2[2] - point1[2]);

            // Identical x and y give h = 0: a height difference then yields 90 degrees, and no
            // height difference gives 0 / 0 = NaN.
            return Math.Atan(v / h) * 180 / Math.PI;
        }

        /// <summary>
        /// Sums the horizontal lengths of the segments between the two vertices, in either order,
        /// so (2, 5) and (5, 2) give the same value.
        /// </summary>
        public static double getHorizontalDistance(int pointIndex1, int pointIndex2, Geometry geometry)
        {
            double sum = 0.0;

            int count = geometry.GetPointCount();
            // Both indices must lie within the vertex count, otherwise this throws before any
            // point is read.
            checkRange(pointIndex1, 0, count);
            checkRange(pointIndex2, 0, count);

            if (pointIndex1 == pointIndex2)
                return 0.0;

            int start = pointIndex1 < pointIndex2 ? pointIndex1 : pointIndex2;
            int end   = pointIndex1 > pointIndex2 ? pointIndex1 : pointIndex2;

            for (int i = start; i < end; i++)
            {
                double[] point1 = new double[3];
                geometry.GetPoint(i    , point1);

                double[] point2 = new double[3];
                geometry.GetPoint(i + 1, point2);

                sum += GeometryOperation.getHorizontalDistance(point1, point2);
            }

            return sum;
        }

        private static void checkRange(int index, int min, int max)
        {
            if (index < min)
                throw new Exception("checkRange(): index is too small");
            if (index >= max)
                throw new Exception("checkRange(): index is too big");
        }

        public static int getPointIndex(double[] point, Geometry geometry)
        {
            int count = geometry.GetPointCount();
            for (int i = 0; i < count; i++)
            {
                double[] myPoint = new double[3];
                geometry.GetPoint(i, myPoint);
                if (GeometryOperation.pointsEqual(point, myPoint))
                    return i;
            }

            // int.MinValue marks "not found"; callers must test for a negative result.
            return int.MinValue;
        }

        public static bool pointsEqual(double[] firstPoint, double[] secondPoint)
        {
            if (firstPoint.Length != secondPoint.Length)
                throw new Exception("pointsEqual(): Points don't have the same dimension");

            /* At first, try for equal values */
            bool equal = true;
            // Only the first three coordinates are compared, so points with fewer than three
            // values throw an index error.
            for (int i = 0; i < 3; i++)
            {
                if (firstPoint[i] != secondPoint[i])
                    equal = false;
            }
            if (equal)
                return true;

            /* As second step, check in a tolerance range */
            double[] delta = new double[3];
            equal = true;
            for (int i = 0; i < 3; i++)
            {
                // Relative tolerance of 1e-9 per coordinate. A coordinate of exactly 0 in the
                // first point divides by zero, so that axis only matches on exact equality.
                delta[i] = Math.Abs((secondPoint[i] - firstPoint[i]) / firstPoint[i]);
                if (delta[i] > 1e-9)
                {
                    equal = false;
                }
            }
            if (equal)
                return true;

            // A match in the tolerance pass is not symmetric, since the difference is scaled by
            // the first point only.
            return false;
        }

        /* Creates a sub geometry, containing all points between the given
         * two points. No new points will be added, only points already on
         * the geometry are valid input. 
         */
        public static Geometry getSubGeometry(Geometry geometry, double[] point1, double[] point2)
        {
            /* Create new geometry */
            Geometry subGeometry = new Geometry(wkbGeometryType.wkbLineString);
            int count = geometry.GetPointCount();

            /* Find start point */
            int index1 = GeometryOperation.getPointIndex(point1, geometry);
            if (index1 < 0 || index1 >= count)
            {
                throw new Exception("getSubGeometry(): Point 1 not found on geometry!");
            }
            /* Find end point */
            int index2 = GeometryOperation.getPointIndex(point2, geometry);
            if (index2 < 0 || index2 >= count)
            {
                throw new Exception("getSubGeometry(): Point 2 not found on geometry!");
            }

            /* Copy point on both directions */
            if (index2 >= index1)
            {
                for (int i = index1; i <= index2; i++)
                {
                    double[] point = new double[3];
                    geometry.GetPoint(i, point);
                    subGeometry.AddPoint(point[0], point[1], point[2]);
                }
            }
            else
            {
                for (int i = index1; i >= index2; i--)
                {
                    double[] point = new double[3];
                    geometry.GetPoint(i, point);
                    subGeometry.AddPoint(point[0], point[1], point[2]);
                }
            }

            return subGeometry;
        }

    }
}
