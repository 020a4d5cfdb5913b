using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using OSGeo.GDAL;
using OSGeo.OGR;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.AvalancheRisk
{
    /// <summary>
    /// Rates the ski tours of a shape file (line strings in EPSG 21781, field NAME) against the
    /// current bulletin on the current elevation model. Every tour point, resampled at the route
    /// resolution, gets a semaphore value (green 0..1, orange 1..2, red 2..3) from its critical
    /// point: the point up or down the slope that maximises the weighted base angle and slope
    /// inclination, searched as far as the effective danger level asks for.
    /// </summary>
    public class RouteCollection
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string _workingDir;
        private readonly string _toursFile;
        private readonly double _routeResolution;
        private readonly int _jumpFactor;
        private readonly double _elevationTolerance;
        private readonly double _distanceTolerance;
        private readonly double _aspectTolerance;
        private readonly int _baseAngleWeight;
        private readonly int _slopeInclinationWeight;
        private readonly double _maxDangerLength;
        private readonly double _averageDangerLength;
        private readonly double[] _searchDistances;
        private readonly double _searchDistanceDownhill;
        private readonly double _filterLength;
        private readonly double _ridgeLevel;

        private RasterView _dem;
        private RasterView _slope;
        private RasterView _aspect;

        private RouteCollection(string workingDir, string toursFile, object[] settings)
        {
            _workingDir = workingDir;
            _toursFile = toursFile;
            _routeResolution = Convert.ToDouble(settings[0]);
            _jumpFactor = Convert.ToInt32(settings[1]);
            _elevationTolerance = Convert.ToDouble(settings[2]);
            _distanceTolerance = Convert.ToDouble(settings[3]);
            _aspectTolerance = Convert.ToDouble(settings[4]);
            _baseAngleWeight = Convert.ToInt32(settings[5]);
            _slopeInclinationWeight = Convert.ToInt32(settings[6]);
            _maxDangerLength = Convert.ToDouble(settings[7]);
            _averageDangerLength = Convert.ToDouble(settings[8]);
            _searchDistances = new[] { Convert.ToDouble(settings[9]), Convert.ToDouble(settings[10]), Convert.ToDouble(settings[11]), Convert.ToDouble(settings[12]) };
            _searchDistanceDownhill = Convert.ToDouble(settings[13]);
            _filterLength = Convert.ToDouble(settings[14]);
            _ridgeLevel = Convert.ToDouble(settings[15]);
        }

        public static RouteCollection create(string workingDir, string toursFile, object[] settings)
        {
            if (!File.Exists(toursFile))
            {
                throw new Exception(string.Format("RouteCollection.create(): The tours {0} don't exist", toursFile));
            }
            return new RouteCollection(workingDir, toursFile, settings);
        }

        /// <summary>
        /// Writes workingDir\(tours)_AvalancheRisk.shp: each tour cut into its green, orange and
        /// red pieces, with the fields NAME, CLASS, MAX and AVERAGE (the tour's ratings) and
        /// EDITION; returns its name.
        /// </summary>
        public string process()
        {
            string resultFile = Path.Combine(_workingDir, Path.GetFileNameWithoutExtension(_toursFile) + "_AvalancheRisk.shp");
            DataSource tours = OgrHelper.openDataSource(_toursFile);
            DataSource result = OgrHelper.createDataSource(resultFile, "ESRI Shapefile");
            Layer layer = OgrHelper.createLayer(result, Path.GetFileNameWithoutExtension(resultFile), wkbGeometryType.wkbLineString, 21781, null, null);
            OgrHelper.checkFieldDefn(layer, new[] { new FieldDefn("NAME", FieldType.OFTString), new FieldDefn("CLASS", FieldType.OFTString),
                new FieldDefn("MAX", FieldType.OFTReal), new FieldDefn("AVERAGE", FieldType.OFTReal), new FieldDefn("EDITION", FieldType.OFTString) });
            string[] classes = { "green", "orange", "red" };
            foreach (Feature tour in OgrHelper.getFeatures(tours, 0).Where(f => f != null))
            {
                string name = OgrHelper.readStringField(tour, "NAME");
                Geometry route = resample(tour.GetGeometryRef(), _routeResolution);
                List<double> semaphore = filterPeaks(rate(route), _filterLength, _routeResolution);
                double max = maxAverage(semaphore, _maxDangerLength, _routeResolution);
                double average = maxAverage(semaphore, _averageDangerLength, _routeResolution);
                _logger.InfoFormat("process(): Tour {0} is rated {1:F2} (max) and {2:F2} (average)", name, max, average);
                for (int level = 0; level < 3; level++)
                {
                    foreach (Geometry piece in OgrHelper.getFragmentGeometries(route, semaphore, level, level == 2 ? 3 : level + 0.999999))
                    {
                        Feature feature = new Feature(layer.GetLayerDefn());
                        feature.SetGeometry(piece);
                        feature.SetField(0, name);
                        feature.SetField(1, classes[level]);
                        feature.SetField(2, max);
                        feature.SetField(3, average);
                        feature.SetField(4, SnowInfo.current.edition);
                        layer.CreateFeature(feature);
                    }
                }
            }
            result.Dispose();
            tours.Dispose();
            return resultFile;
        }

        /// <summary>
        /// The tour's points every resolution metres along it, first and last point included.
        /// </summary>
        private static Geometry resample(Geometry tour, double resolution)
        {
            Geometry route = new Geometry(wkbGeometryType.wkbLineString);
            double[] last = new double[3];
            tour.GetPoint(0, last);
            route.AddPoint(last[0], last[1], 0);
            double carried = 0;
            for (int i = 1; i < tour.GetPointCount(); i++)
            {
                double[] next = new double[3];
                tour.GetPoint(i, next);
                double length = GeometryOperation.getHorizontalDistance(new[] { last[0], last[1], 0 }, new[] { next[0], next[1], 0 });
                double direction = Math.Atan2(next[0] - last[0], next[1] - last[1]) * 180 / Math.PI;
                double position;
                for (position = resolution - carried; position <= length; position += resolution)
                {
                    double[] point = GeometryOperation.projectPoint(last, position, direction);
                    route.AddPoint(point[0], point[1], 0);
                }
                carried = length - (position - resolution);
                last = next;
            }
            if (carried > 0)
            {
                route.AddPoint(last[0], last[1], 0);
            }
            return route;
        }

        /// <summary>
        /// The semaphore value of every point of the resampled tour.
        /// </summary>
        private List<double> rate(Geometry route)
        {
            double buffer = _searchDistances.Max() + _searchDistanceDownhill + _ridgeLevel + _routeResolution;
            Dataset dem = SwissDem.current.openDem(), slope = SwissDem.current.openSlope(), aspect = SwissDem.current.openAspect();
            _dem = new RasterView(route, buffer, dem, 1, false);
            _slope = new RasterView(route, buffer, slope, 1, false);
            _aspect = new RasterView(route, buffer, aspect, 1, true);
            List<double> semaphore = new List<double>();
            for (int i = 0; i < route.GetPointCount(); i++)
            {
                double[] point = new double[3];
                route.GetPoint(i, point);
                point[2] = _dem.getValue(point);
                double aspectAngle = _aspect.getValue(point);
                double level = effectiveDangerLevel(point, aspectAngle);
                double criticalAngle = getCriticalAngle(route, i, point, aspectAngle, level);
                semaphore.Add(semaphoreValue(criticalAngle, level));
            }
            dem.Dispose();
            slope.Dispose();
            aspect.Dispose();
            return semaphore;
        }

        /// <summary>
        /// The danger level of the point's district, raised towards a more dangerous district
        /// within the distance tolerance, and one lower outside the (widened) core zone.
        /// </summary>
        private double effectiveDangerLevel(double[] point, double aspectAngle)
        {
            Geometry location = new Geometry(wkbGeometryType.wkbPoint);
            location.AddPoint(point[0], point[1], 0);
            AvalancheInfo.District own = AvalancheInfo.current.districts.FirstOrDefault(d => d.area.Contains(location));
            if (own == null)
            {
                return 0;
            }
            double level = own.danger;
            foreach (AvalancheInfo.District other in AvalancheInfo.current.districts.Where(d => d.danger > own.danger))
            {
                double distance = other.area.Distance(location);
                if (distance < _distanceTolerance)
                {
                    level = Math.Max(level, other.danger - (other.danger - own.danger) * distance / _distanceTolerance);
                }
            }
            double core = Math.Min(elevationFactor(point[2], own.elevation, _elevationTolerance),
                                   aspectFactor(aspectAngle, own.aspectFrom, own.aspectTo, _aspectTolerance));
            return level - 1 + core;
        }

        /// <summary>
        /// How much an elevation belongs to a core zone starting at coreElevation: 1 above it, 0
        /// more than the tolerance below it, linear in between.
        /// </summary>
        public static double elevationFactor(double elevation, double coreElevation, double tolerance)
        {
            if (elevation >= coreElevation)
            {
                return 1;
            }
            return tolerance <= 0 ? 0 : Math.Max(0, 1 - (coreElevation - elevation) / tolerance);
        }

        /// <summary>
        /// How much an aspect belongs to the core zone's aspects from..to (clockwise): 1 inside,
        /// 0 more than the tolerance outside, linear in between; a flat point (NaN) is outside.
        /// </summary>
        public static double aspectFactor(double aspect, double from, double to, double tolerance)
        {
            if (double.IsNaN(aspect))
            {
                return 0;
            }
            double width = (to - from + 360) % 360;
            double offset = (aspect - from + 360) % 360;
            if (offset <= width)
            {
                return 1;
            }
            double outside = Math.Min(offset - width, 360 - offset);
            return tolerance <= 0 ? 0 : Math.Max(0, 1 - outside / tolerance);
        }

        /// <summary>
        /// The largest weighted base angle and slope inclination among the point and the points up
        /// the slope (as far as the danger level's search distance, going over downhill zones
        /// of at most jumpFactor steps) and down the slope. On a ridge, where the terrain falls on
        /// both sides of the tour within the ridge level distance, nothing is searched up the slope.
        /// </summary>
        private double getCriticalAngle(Geometry route, int index, double[] point, double aspectAngle, double level)
        {
            double critical = weightedAngle(point, point);
            double searchUp = _searchDistances[Math.Max(0, Math.Min(3, (int)Math.Floor(level - 0.5)))];
            if (searchUp <= 0 || double.IsNaN(aspectAngle))
            {
                return critical;
            }
            if (!isOnRidge(route, index, point))
            {
                double highest = point[2];
                int steps = 0;
                for (double distance = _routeResolution; distance <= searchUp && steps <= _jumpFactor; distance += _routeResolution)
                {
                    double[] candidate = at(GeometryOperation.projectPoint(point, distance, (aspectAngle + 180) % 360));
                    steps = candidate[2] > highest ? 0 : steps + 1;
                    highest = Math.Max(highest, candidate[2]);
                    critical = Math.Max(critical, weightedAngle(point, candidate));
                }
            }
            for (double distance = _routeResolution; distance <= _searchDistanceDownhill; distance += _routeResolution)
            {
                critical = Math.Max(critical, weightedAngle(point, at(GeometryOperation.projectPoint(point, distance, aspectAngle))));
            }
            return critical;
        }

        private bool isOnRidge(Geometry route, int index, double[] point)
        {
            double[] neighbour = new double[3];
            route.GetPoint(index < route.GetPointCount() - 1 ? index + 1 : index - 1, neighbour);
            double direction = Math.Atan2(neighbour[0] - point[0], neighbour[1] - point[1]) * 180 / Math.PI;
            double[] left = at(GeometryOperation.projectPoint(point, _ridgeLevel, direction - 90));
            double[] right = at(GeometryOperation.projectPoint(point, _ridgeLevel, direction + 90));
            return left[2] < point[2] && right[2] < point[2];
        }

        private double[] at(double[] point)
        {
            point[2] = _dem.getValue(point);
            return point;
        }

        private double weightedAngle(double[] point, double[] candidate)
        {
            double baseAngle = candidate == point || GeometryOperation.getHorizontalDistance(point, candidate) == 0 ? 0 : GeometryOperation.getInclination(point, candidate);
            double slope = _slope.getValue(candidate);
            return (_baseAngleWeight * baseAngle + _slopeInclinationWeight * (double.IsNaN(slope) ? 0 : slope)) / (_baseAngleWeight + _slopeInclinationWeight);
        }

        /// <summary>
        /// 0..1 green, 1..2 orange, 2..3 red: a slope is orange from 5 degrees below the limit
        /// angle of the danger level (45 degrees at level 1, 5 degrees less per level up) and red
        /// from the limit angle on.
        /// </summary>
        public static double semaphoreValue(double criticalAngle, double dangerLevel)
        {
            double limit = 50 - 5 * dangerLevel;
            return Math.Max(0, Math.Min(3, (criticalAngle - (limit - 10)) / 5));
        }

        /// <summary>
        /// Lowers the peaks shorter than the filter length (points * resolution), runs of points
        /// in a higher class (green, orange, red) than the points on both sides, to the higher
        /// of their neighbours.
        /// </summary>
        public static List<double> filterPeaks(List<double> semaphore, double filterLength, double resolution)
        {
            List<double> filtered = new List<double>(semaphore);
            Func<double, int> colour = value => Math.Min(2, (int)Math.Floor(value));
            for (int start = 1; start < filtered.Count - 1; start++)
            {
                int end = start;
                while (end + 1 < filtered.Count && colour(filtered[end + 1]) == colour(filtered[start]))
                {
                    end++;
                }
                if (end + 1 < filtered.Count && colour(filtered[start]) > colour(filtered[start - 1]) && colour(filtered[start]) > colour(filtered[end + 1])
                    && (end - start + 1) * resolution < filterLength)
                {
                    double neighbour = Math.Max(filtered[start - 1], filtered[end + 1]);
                    for (int i = start; i <= end; i++)
                    {
                        filtered[i] = neighbour;
                    }
                }
                start = end;
            }
            return filtered;
        }

        /// <summary>
        /// The highest average semaphore value over any stretch of the given length (at least one
        /// point) of the tour.
        /// </summary>
        public static double maxAverage(List<double> semaphore, double length, double resolution)
        {
            int count = Math.Max(1, Math.Min(semaphore.Count, (int)Math.Round(length / resolution)));
            double best = 0;
            for (int start = 0; start + count <= semaphore.Count; start++)
            {
                best = Math.Max(best, semaphore.Skip(start).Take(count).Average());
            }
            return best;
        }
    }
}
