/*
 * Lists the offline map formats that can be generated, each with the coordinate systems it takes
 * and a factory for its writer. A caller asks getSupportedGenerators for the formats that fit a
 * map's datum and coordinate system, then calls createMapGenerator on one of them to get a Format
 * bound to a composition, tile cache and progress receiver.
 */
using System;
using System.Linq;
using SelnoVel.Interfaces;
using MapDatum = SelnoVel.CoordinateReferenceSystem.Coordinate.MapDatum;
using CoordinateSystem = SelnoVel.CoordinateReferenceSystem.Coordinate.CoordinateSystem;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// A mobile app's offline map format: its name, the projections it takes and its generator.
    /// </summary>
    public class MapGeneratorDescriptor : IMapGeneratorDescriptor
    {
        /// <summary>
        /// OruxMaps takes UTM as well, and its calibration then names the source's UTM zone.
        /// </summary>
        public static readonly MapGeneratorDescriptor ORUXMAPS_MAP_GENERATOR_DESCRIPTOR = new MapGeneratorDescriptor("OruxMaps",
            new[] { CoordinateSystem.GOOGLE_MERCATOR, CoordinateSystem.UTM }, (composition, tileCache, map) => new OruxMapsFormat(composition, tileCache, map));
        /// <summary>
        /// Galileo and Navimap list only web Mercator, matching their constructors, which throw for
        /// any other coordinate system.
        /// </summary>
        public static readonly MapGeneratorDescriptor GALILEO_MAP_GENERATOR_DESCRIPTOR = new MapGeneratorDescriptor("Galileo",
            new[] { CoordinateSystem.GOOGLE_MERCATOR }, (composition, tileCache, map) => new GalileoFormat(composition, tileCache, map));
        public static readonly MapGeneratorDescriptor NAVIMAP_MAP_GENERATOR_DESCRIPTOR = new MapGeneratorDescriptor("Navimap",
            new[] { CoordinateSystem.GOOGLE_MERCATOR }, (composition, tileCache, map) => new NavimapFormat(composition, tileCache, map));

        /// <summary>
        /// Static initializers run in textual order, so this array must stay below the three fields
        /// it lists, or it would hold nulls.
        /// </summary>
        private static readonly MapGeneratorDescriptor[] ALL = { ORUXMAPS_MAP_GENERATOR_DESCRIPTOR, GALILEO_MAP_GENERATOR_DESCRIPTOR, NAVIMAP_MAP_GENERATOR_DESCRIPTOR };

        private readonly CoordinateSystem[] _coordinateSystems;
        private readonly Func<IMapComposition, ITileCache, IMap, Format> _createMapGenerator;

        private MapGeneratorDescriptor(string displayName, CoordinateSystem[] coordinateSystems, Func<IMapComposition, ITileCache, IMap, Format> createMapGenerator)
        {
            this.displayName = displayName;
            _coordinateSystems = coordinateSystems;
            _createMapGenerator = createMapGenerator;
        }

        public string displayName { get; private set; }

        /// <summary>
        /// The formats that take maps of the datum (WGS84 only) and coordinate system.
        /// </summary>
        public static IMapGeneratorDescriptor[] getSupportedGenerators(MapDatum mapDatum, CoordinateSystem coordinateSystem)
        {
            // Any datum other than WGS84 gives an empty array; WGS84 with UTM gives only OruxMaps.
            return ALL.Where(descriptor => mapDatum == MapDatum.WGS84 && descriptor._coordinateSystems.Contains(coordinateSystem)).ToArray();
        }

        public Format createMapGenerator(IMapComposition composition, ITileCache tileCache, IMap map)
        {
            // Each call builds a new writer, and the SQLite formats' constructors delete and
            // recreate their tile store file.
            return _createMapGenerator(composition, tileCache, map);
        }
    }
}
