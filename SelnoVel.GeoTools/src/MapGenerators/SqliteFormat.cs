/*
 * Base for formats whose tiles go into one SQLite file. The constructor makes the folder, deletes
 * any old file and creates the schema on a short-lived connection. beforeProcessMap opens
 * _connection and begins a transaction, subclasses' writeTile inserts on it, and commit ends the
 * transaction and closes it, so a level must be begun before its tiles are written.
 */
using System.IO;
using Mono.Data.Sqlite;
using SelnoVel.Interfaces;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// A format whose tiles go into an SQLite tile store, created anew; the tiles of a level are
    /// written in one transaction.
    /// </summary>
    public abstract class SqliteFormat : Format
    {
        private readonly string _database;
        protected SqliteConnection _connection;

        protected SqliteFormat(IMapComposition composition, ITileCache tileCache, IMap map, string database, string schema) : base(composition, tileCache, map)
        {
            _database = database;
            Directory.CreateDirectory(Path.GetDirectoryName(database));
            // Deleting the old file makes the schema's CREATE TABLE statements start from an empty
            // database.
            File.Delete(database);
            using (SqliteConnection connection = open())
            {
                execute(connection, schema);
            }
        }

        private SqliteConnection open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + _database + ";Version=3");
            connection.Open();
            return connection;
        }

        protected static void execute(SqliteConnection connection, string sql, params object[] parameters)
        {
            using (SqliteCommand command = new SqliteCommand(sql, connection))
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, parameters[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        public override bool beforeProcessMap(IZoomLevel zoomLevel)
        {
            // The connection stays open even when the level has no tiles, until commit closes it.
            _connection = open();
            execute(_connection, "BEGIN");
            return base.beforeProcessMap(zoomLevel);
        }

        /// <summary>
        /// Stores the level's tiles; false when no level was begun.
        /// </summary>
        protected bool commit()
        {
            if (_connection == null)
            {
                return false;
            }
            execute(_connection, "COMMIT");
            _connection.Dispose();
            _connection = null;
            return true;
        }
    }
}
