/*
 * Holds a position as two values plus the EPSG code that getEpsg resolves from map datum,
 * coordinate system and zone when the coordinate is built, so each instance carries a code PROJ
 * can use. convertTo resolves the target code the same way, passes both codes to
 * Proj4.transform_degree and returns a new coordinate. The getXFromEPSG methods work the other
 * way: they read the proj4 string of a code to recover its zone, datum and system. getEpsg throws
 * for any datum other than WGS84 and for BONNE.
 */
using System;
using SelnoVel.DotNetProj4;

namespace SelnoVel.CoordinateReferenceSystem
{
    /// <summary>
    /// A position in a coordinate reference system given by map datum, coordinate system and
    /// zone (the UTM zone, negative in the south). The systems that have an EPSG code here are
    /// web Mercator (a WGS84 Cartesian system without zone), WGS84 longitude/latitude and the
    /// WGS84 UTM zones; conversions run through PROJ.
    /// </summary>
    public class Coordinate
    {
        public enum MapDatum { WGS84, OTHER }

        public enum CoordinateSystem { GOOGLE_MERCATOR, WGS84, UTM, BONNE, GEOGRAFICAL, CARTESIAN_XY }

        public double horizontal { get; private set; }
        public double vertical { get; private set; }
        /// <summary>
        /// The EPSG code is fixed at construction and is the source code for every conversion.
        /// </summary>
        private readonly int _epsg;

        private Coordinate(double horizontal, double vertical, int epsg)
        {
            this.horizontal = horizontal;
            this.vertical = vertical;
            _epsg = epsg;
        }

        public static Coordinate createFromCartesianCoordinates(double x, double y, MapDatum mapDatum, CoordinateSystem coordinateSystem, double zone)
        {
            // The zone is truncated to an int, so 32.7 becomes zone 32.
            return new Coordinate(x, y, getEpsg(mapDatum, coordinateSystem, (int)zone));
        }

        public static Coordinate createFromGeograficalCoordinates(double lon, double lat, MapDatum mapDatum, int zone)
        {
            // The zone has no effect here, because the WGS84 geographic system maps to one code
            // whatever the zone.
            return new Coordinate(lon, lat, getEpsg(mapDatum, CoordinateSystem.WGS84, zone));
        }

        public Coordinate convertTo(MapDatum mapDatum, CoordinateSystem coordinateSystem, int zone)
        {
            int epsg = getEpsg(mapDatum, coordinateSystem, zone);
            // z is 0 because only a planar position is held. The transform works on copies, so
            // this coordinate stays unchanged.
            double x = horizontal, y = vertical, z = 0;
            if (!Proj4.transform_degree(_epsg, epsg, ref x, ref y, ref z))
            {
                throw new Exception(string.Format("convertTo(): Can't transform {0}/{1} from EPSG {2} to {3}", horizontal, vertical, _epsg, epsg));
            }
            return new Coordinate(x, y, epsg);
        }

        private static int getEpsg(MapDatum mapDatum, CoordinateSystem coordinateSystem, int zone)
        {
            if (mapDatum == MapDatum.WGS84)
            {
                switch (coordinateSystem)
                {
                    case CoordinateSystem.GOOGLE_MERCATOR:
                    case CoordinateSystem.CARTESIAN_XY: return Proj4.EPSG_CODE_GOOGLE_MAPS;
                    case CoordinateSystem.WGS84:
                    case CoordinateSystem.GEOGRAFICAL: return Proj4.WORLD_GEODETIC_SYSTEM;
                    // North zones count up from 32600 and south zones, which are negative, from
                    // 32700: zone 32 gives 32632 and zone -33 gives 32733.
                    case CoordinateSystem.UTM: return zone > 0 ? 32600 + zone : 32700 - zone;
                }
            }
            throw new Exception(string.Format("getEpsg(): No EPSG code for {0}, {1}, zone {2}", mapDatum, coordinateSystem, zone));
        }

        public static int getZoneFromEPSG(int epsg)
        {
            string proj4 = Proj4.getProj4String(epsg);
            if (!proj4.Contains("+proj=utm"))
            {
                return 0;
            }
            // Takes the text after "+zone=" up to the next space, so "+proj=utm +zone=33 +south"
            // yields 33, which the next line turns into -33 to match the sign rule of getEpsg.
            int zone = Convert.ToInt32(proj4.Split(new[] { "+zone=" }, StringSplitOptions.None)[1].Split(' ')[0]);
            return proj4.Contains("+south") ? -zone : zone;
        }

        public static MapDatum getMapDatumFromEPSG(int epsg)
        {
            string proj4 = Proj4.getProj4String(epsg);
            // The Google code counts as WGS84 whatever its proj4 string holds.
            return epsg == Proj4.EPSG_CODE_GOOGLE_MAPS || proj4.Contains("+datum=WGS84") ? MapDatum.WGS84 : MapDatum.OTHER;
        }

        public static CoordinateSystem getCoordinateSystemFromEPSG(int epsg)
        {
            string proj4 = Proj4.getProj4String(epsg);
            // Both Mercator codes are matched by number before the proj4 string is examined.
            if (epsg == Proj4.EPSG_CODE_GOOGLE_MAPS || epsg == Proj4.EPSG_CODE_WEB_MERCATOR)
            {
                return CoordinateSystem.GOOGLE_MERCATOR;
            }
            if (proj4.Contains("+proj=longlat"))
            {
                // A longlat system whose code isn't the WGS84 one is reported as GEOGRAFICAL.
                return epsg == Proj4.WORLD_GEODETIC_SYSTEM ? CoordinateSystem.WGS84 : CoordinateSystem.GEOGRAFICAL;
            }
            if (proj4.Contains("+proj=utm"))
            {
                return CoordinateSystem.UTM;
            }
            // Any projection not matched above, other than Bonne, falls back to CARTESIAN_XY.
            return proj4.Contains("+proj=bonne") ? CoordinateSystem.BONNE : CoordinateSystem.CARTESIAN_XY;
        }
    }
}
