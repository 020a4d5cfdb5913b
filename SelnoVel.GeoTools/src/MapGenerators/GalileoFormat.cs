using System.IO;
using SelnoVel.Interfaces;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// A Galileo offline map: the SQLite tile store storagePath\outputName.sqlitedb with the table
    /// tiles (x and y the standard web map tile numbers, z as 17 minus the zoom level, s 0) and the
    /// table info holding the zoom range in the same inverted form. Web Mercator maps only.
    /// </summary>
    public class GalileoFormat : SqliteFormat
    {
        private const int INVERTED_ZOOM = 17;

        public GalileoFormat(IMapComposition composition, ITileCache tileCache, IMap map)
            : base(composition, tileCache, map, Path.Combine(composition.selectedMapSourceObject.storagePath, composition.outputName + ".sqlitedb"),
                   "CREATE TABLE tiles (x INTEGER, y INTEGER, z INTEGER, s INTEGER, image BLOB, PRIMARY KEY (x, y, z, s)); CREATE TABLE info (maxzoom INTEGER, minzoom INTEGER);")
        {
            requireWebMercator("Galileo");
            _fileNamesForGui.Add(Path.Combine(_source.storagePath, composition.outputName + ".sqlitedb"));
        }

        protected override void writeTile(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq, byte[] png)
        {
            int x, y;
            getWebTileNumber(zoomLevel, xMapSeq, yMapSeq, out x, out y);
            execute(_connection, "INSERT INTO tiles (x, y, z, s, image) VALUES (@p0, @p1, @p2, 0, @p3)", x, y, INVERTED_ZOOM - zoomLevel.mobacLevel, png);
        }

        public override void afterProcessMap(IZoomLevel zoomLevel)
        {
            if (_connection != null)
            {
                execute(_connection, "DELETE FROM info; INSERT INTO info (maxzoom, minzoom) SELECT MAX(z), MIN(z) FROM tiles;");
            }
            commit();
        }
    }
}
