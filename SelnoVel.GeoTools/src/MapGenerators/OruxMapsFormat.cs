/*
 * Writes an OruxMaps offline map. The base class opens the tile store and begins a transaction per
 * level, and writeTile inserts each tile there. After each level, afterProcessMap commits those
 * tiles, records the level's tile counts and WGS84 corners in _layers, and rewrites the whole
 * calibration file from every layer recorded so far. The calibration therefore lists only levels
 * that have finished.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.Interfaces;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// An OruxMaps offline map: the folder storagePath\outputName holding the calibration
    /// outputName.otrk2.xml, one layer per zoom level, and the tile store OruxMapsImages.db
    /// (table tiles: x and y counted from the layer's upper left tile, z the zoom level).
    /// </summary>
    public class OruxMapsFormat : SqliteFormat
    {
        private readonly string _calibration;
        /// <summary>
        /// Per level: [0] zoom level, [1] tile columns, [2] tile rows, [3] west longitude, [4]
        /// north latitude, [5] east longitude, [6] south latitude, all as strings ready for the
        /// XML.
        /// </summary>
        private readonly List<string[]> _layers = new List<string[]>();

        public OruxMapsFormat(IMapComposition composition, ITileCache tileCache, IMap map)
            : base(composition, tileCache, map, Path.Combine(composition.selectedMapSourceObject.storagePath, composition.outputName, "OruxMapsImages.db"),
                   "CREATE TABLE tiles (x INTEGER, y INTEGER, z INTEGER, image BLOB, PRIMARY KEY (x, y, z)); CREATE TABLE android_metadata (locale TEXT); INSERT INTO android_metadata VALUES ('en_US');")
        {
            // Same folder as the tile store; the base constructor has already created it, so the
            // calibration can be written there.
            string mapDir = Path.Combine(_source.storagePath, composition.outputName);
            _calibration = Path.Combine(mapDir, composition.outputName + ".otrk2.xml");
            _fileNamesForGui.Add(_calibration);
            _fileNamesForGui.Add(Path.Combine(mapDir, "OruxMapsImages.db"));
        }

        protected override void writeTile(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq, byte[] png)
        {
            // Example: with _xLeft 100 and _yUp 50, the tile at sequence numbers 102, 47 is stored
            // as x 2, y 2, and the northernmost row (49) as y 0, so rows count down from the top.
            execute(_connection, "INSERT INTO tiles (x, y, z, image) VALUES (@p0, @p1, @p2, @p3)", xMapSeq - _xLeft, _yUp - 1 - yMapSeq, zoomLevel.mobacLevel, png);
        }

        /// <summary>
        /// Stores the level's tiles and writes the calibration with all levels so far.
        /// </summary>
        public override void afterProcessMap(IZoomLevel zoomLevel)
        {
            // Commits first so the level's tiles are stored even if writing the calibration fails;
            // with no level begun, commit does nothing.
            commit();
            // A sequence number names a tile's western and southern edges, so _yUp gives the top
            // of the northernmost row and _xRight the right edge of the last column.
            Coordinate upperLeft = getCorner(zoomLevel, _xLeft, _yUp);
            Coordinate lowerRight = getCorner(zoomLevel, _xRight, _yDown);
            // Example: _xLeft 100 and _xRight 104 give "4" columns.
            _layers.Add(new[] { zoomLevel.mobacLevel.ToString(), (_xRight - _xLeft).ToString(), (_yUp - _yDown).ToString(),
                number(upperLeft.horizontal), number(upperLeft.vertical), number(lowerRight.horizontal), number(lowerRight.vertical) });
            writeCalibration();
        }

        private static string number(double value)
        {
            // Round-trip format with the invariant culture writes a decimal point and keeps full
            // precision.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private void writeCalibration()
        {
            // Example: zone 32 gives "UTM,32"; any other system gives "Mercator".
            string projection = _source.coordinateSystem == Coordinate.CoordinateSystem.UTM ? "UTM," + _source.zone : "Mercator";
            // Recreated on every call; UTF-8 without a byte order mark.
            using (XmlWriter xml = XmlWriter.Create(_calibration, new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false) }))
            {
                // The outer element carries only the map's name and holds one nested OruxTracker
                // element per layer.
                xml.WriteStartElement("OruxTracker");
                xml.WriteAttributeString("versionCode", "2.1");
                xml.WriteStartElement("MapCalibration");
                xml.WriteAttributeString("layers", "true");
                xml.WriteAttributeString("layerLevel", "0");
                xml.WriteElementString("MapName", _composition.outputName);
                foreach (string[] layer in _layers)
                {
                    xml.WriteStartElement("OruxTracker");
                    xml.WriteAttributeString("versionCode", "2.1");
                    xml.WriteStartElement("MapCalibration");
                    xml.WriteAttributeString("layers", "false");
                    xml.WriteAttributeString("layerLevel", layer[0]);
                    xml.WriteElementString("MapName", _composition.outputName + " " + layer[0]);
                    xml.WriteStartElement("MapChunks");
                    // Tile counts, not highest indexes.
                    xml.WriteAttributeString("xMax", layer[1]);
                    xml.WriteAttributeString("yMax", layer[2]);
                    xml.WriteAttributeString("datum", "WGS84");
                    xml.WriteAttributeString("projection", projection);
                    xml.WriteAttributeString("img_height", _source.yPixelIn.ToString());
                    xml.WriteAttributeString("img_width", _source.xPixelIn.ToString());
                    xml.WriteAttributeString("file_name", _composition.outputName);
                    xml.WriteEndElement();
                    xml.WriteStartElement("MapDimensions");
                    // Example: 3 rows of 256 pixel tiles give a height of 768.
                    xml.WriteAttributeString("height", (int.Parse(layer[2]) * _source.yPixelIn).ToString());
                    xml.WriteAttributeString("width", (int.Parse(layer[1]) * _source.xPixelIn).ToString());
                    xml.WriteEndElement();
                    xml.WriteStartElement("MapBounds");
                    // Bounds come from the two stored corners: south and north from the lower
                    // right and upper left latitudes, west and east from their longitudes.
                    xml.WriteAttributeString("minLat", layer[6]);
                    xml.WriteAttributeString("maxLat", layer[4]);
                    xml.WriteAttributeString("minLon", layer[3]);
                    xml.WriteAttributeString("maxLon", layer[5]);
                    xml.WriteEndElement();
                    xml.WriteStartElement("CalibrationPoints");
                    // The other two corners combine the stored longitudes and latitudes crosswise.
                    calibrationPoint(xml, "TL", layer[3], layer[4]);
                    calibrationPoint(xml, "BR", layer[5], layer[6]);
                    calibrationPoint(xml, "TR", layer[5], layer[4]);
                    calibrationPoint(xml, "BL", layer[3], layer[6]);
                    xml.WriteEndElement();
                    xml.WriteEndElement();
                    // Closes the layer's MapCalibration and its nested OruxTracker.
                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
        }

        private static void calibrationPoint(XmlWriter xml, string corner, string lon, string lat)
        {
            xml.WriteStartElement("CalibrationPoint");
            xml.WriteAttributeString("corner", corner);
            xml.WriteAttributeString("lon", lon);
            xml.WriteAttributeString("lat", lat);
            xml.WriteEndElement();
        }
    }
}
