using System.IO;
using Mono.Data.Sqlite;
using SelnoVel.Interfaces;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// A Galileo offline map: the SQLite tile store storagePath\outputName.sqlitedb with the table
    /// tiles (x and y the standard web map tile numbers, z as 17 minus the zoom level, s 0) and the
    /// table info holding the zoom range in the same inverted form. Web Mercator maps only.
    /// </summary>
    public class GalileoFormat : Format
    {
        private const int INVERTED_ZOOM = 17;
        private readonly string _database;
        private SqliteConnection _connection;

        public GalileoFormat(IMapComposition composition, ITileCache tileCache, IMap map) : base(composition, tileCache, map)
        {
            requireWebMercator("Galileo");
            _database = Path.Combine(_source.storagePath, composition.outputName + ".sqlitedb");
            File.Delete(_database);
            using (SqliteConnection connection = open())
            using (SqliteCommand command = new SqliteCommand("CREATE TABLE tiles (x INTEGER, y INTEGER, z INTEGER, s INTEGER, image BLOB, PRIMARY KEY (x, y, z, s)); CREATE TABLE info (maxzoom INTEGER, minzoom INTEGER);", connection))
            {
                command.ExecuteNonQuery();
            }
            _fileNamesForGui.Add(_database);
        }

        private SqliteConnection open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + _database + ";Version=3");
            connection.Open();
            return connection;
        }

        public override bool beforeProcessMap(IZoomLevel zoomLevel)
        {
            _connection = open();
            new SqliteCommand("BEGIN", _connection).ExecuteNonQuery();
            return base.beforeProcessMap(zoomLevel);
        }

        protected override void writeTile(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq, byte[] png)
        {
            int x, y;
            getWebTileNumber(zoomLevel, xMapSeq, yMapSeq, out x, out y);
            using (SqliteCommand command = new SqliteCommand("INSERT INTO tiles (x, y, z, s, image) VALUES (@x, @y, @z, 0, @image)", _connection))
            {
                command.Parameters.AddWithValue("@x", x);
                command.Parameters.AddWithValue("@y", y);
                command.Parameters.AddWithValue("@z", INVERTED_ZOOM - zoomLevel.mobacLevel);
                command.Parameters.AddWithValue("@image", png);
                command.ExecuteNonQuery();
            }
        }

        public override void afterProcessMap(IZoomLevel zoomLevel)
        {
            if (_connection == null)
            {
                return;
            }
            using (SqliteCommand command = new SqliteCommand("DELETE FROM info; INSERT INTO info (maxzoom, minzoom) SELECT MAX(z), MIN(z) FROM tiles;", _connection))
            {
                command.ExecuteNonQuery();
            }
            new SqliteCommand("COMMIT", _connection).ExecuteNonQuery();
            _connection.Dispose();
            _connection = null;
        }
    }
}
