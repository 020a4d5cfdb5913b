using System;
using SelnoVel.DotNetProj4;

namespace SelnoVel.Waypoints
{
    /// <summary>
    /// A named point with altitude, kept in the coordinates of its EPSG system (degrees for a
    /// geographic one). Two waypoints nearer than the proximity stand at the same place.
    /// </summary>
    public class Waypoint
    {
        private const double EARTH_RADIUS = 6371000;

        public string name { get; protected set; }
        public string description { get; protected set; }
        public double altitude { get; protected set; }
        protected double _x;
        protected double _y;
        protected int _epsg;
        // Meters
        protected double _proximity;

        public Waypoint(string name, string description, double altitude, double x, double y, int epsg, double proximity)
        {
            this.name = name;
            this.description = description;
            this.altitude = altitude;
            _x = x;
            _y = y;
            _epsg = epsg;
            _proximity = proximity;
        }

        protected Waypoint()
        {
        }

        /// <summary>
        /// The position in another EPSG system (degrees for a geographic one); throws when it
        /// can't be transformed.
        /// </summary>
        public void getCoordinates(int epsg, out double elevation, out double lon, out double lat)
        {
            double x = _x;
            double y = _y;
            double z = altitude;
            if (epsg != _epsg && !Proj4.transform_degree(_epsg, epsg, ref x, ref y, ref z))
            {
                throw new Exception(string.Format("getCoordinates(): Can't transform waypoint {0} to EPSG {1}", name, epsg));
            }
            elevation = altitude;
            lon = x;
            lat = y;
        }

        /// <summary>
        /// Whether the other waypoint lies within this one's proximity, whatever its name.
        /// </summary>
        public bool isAtSamePlace(Waypoint other)
        {
            double elevation, lon1, lat1, lon2, lat2;
            getCoordinates(Proj4.WORLD_GEODETIC_SYSTEM, out elevation, out lon1, out lat1);
            other.getCoordinates(Proj4.WORLD_GEODETIC_SYSTEM, out elevation, out lon2, out lat2);
            double toRadians = Math.PI / 180;
            double a = Math.Pow(Math.Sin((lat2 - lat1) * toRadians / 2), 2) +
                Math.Cos(lat1 * toRadians) * Math.Cos(lat2 * toRadians) * Math.Pow(Math.Sin((lon2 - lon1) * toRadians / 2), 2);
            return 2 * EARTH_RADIUS * Math.Asin(Math.Sqrt(a)) < _proximity;
        }
    }
}
