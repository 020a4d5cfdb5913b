using System;
using System.Collections.Generic;
using SelnoVel.CoordinateReferenceSystem;
using SelnoVel.Interfaces;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// Writes the tiles of a map composition, zoom level by zoom level, in a mobile app's offline
    /// map format. The tiles of a level cover the composition's area on the source's tile grid.
    /// </summary>
    public abstract class Format
    {
        protected readonly IMapComposition _composition;
        protected readonly IMapSourceDescriptor _source;
        protected readonly IMap _map;
        protected ITileCache _tileCache;
        protected readonly List<string> _fileNamesForGui = new List<string>();
        // Tile range of the current level in map sequence numbers; right and up are exclusive.
        protected int _xLeft, _xRight, _yDown, _yUp;

        protected Format(IMapComposition composition, ITileCache tileCache, IMap map)
        {
            _composition = composition;
            _source = composition.selectedMapSourceObject;
            _tileCache = tileCache;
            _map = map;
        }

        public string[] fileNamesForGui
        {
            get { return _fileNamesForGui.ToArray(); }
        }

        public void setTileCache(ITileCache tileCache)
        {
            _tileCache = tileCache;
        }

        /// <summary>
        /// Computes the tile range of the level; false when the area holds no tile of it.
        /// </summary>
        public virtual bool beforeProcessMap(IZoomLevel zoomLevel)
        {
            _source.calculateSeqNumbersFromMapArea(_composition.lonUpperLeft, _composition.latUpperLeft, _composition.lonLowerRight, _composition.latLowerRight,
                out _xLeft, out _xRight, out _yDown, out _yUp, zoomLevel);
            return _xLeft < _xRight && _yDown < _yUp;
        }

        /// <summary>
        /// Writes every tile of the level, row by row from the north.
        /// </summary>
        public void processMap(IZoomLevel zoomLevel)
        {
            int total = (_xRight - _xLeft) * (_yUp - _yDown);
            _map.startProgress(zoomLevel.mobacLevel, total, 0);
            for (int y = _yUp - 1; y >= _yDown; y--)
            {
                for (int x = _xLeft; x < _xRight; x++)
                {
                    writeTile(zoomLevel, x, y, _tileCache.getTile(x, y));
                    _map.updateProgress(zoomLevel.mobacLevel, true);
                }
            }
            _map.stopProgress(zoomLevel.mobacLevel);
        }

        public virtual void afterProcessMap(IZoomLevel zoomLevel)
        {
        }

        protected abstract void writeTile(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq, byte[] png);

        /// <summary>
        /// The standard web map tile number (x from 180 degrees west, y from the north) of a tile
        /// of the web Mercator grid, whose map sequence numbers count from the projection's origin.
        /// </summary>
        protected static void getWebTileNumber(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq, out int x, out int y)
        {
            int half = 1 << (zoomLevel.mobacLevel - 1);
            x = xMapSeq + half;
            y = half - 1 - yMapSeq;
        }

        /// <summary>
        /// Longitude and latitude (WGS84) of a corner of the tile grid.
        /// </summary>
        protected Coordinate getCorner(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq)
        {
            double x = _source.getXCoordByMapSeq(_source.xPixelIn, xMapSeq, zoomLevel);
            double y = _source.getYCoordByMapSeq(_source.yPixelIn, yMapSeq, zoomLevel);
            return Coordinate.createFromCartesianCoordinates(x, y, _source.mapDatum, _source.coordinateSystem, _source.zone)
                .convertTo(_source.mapDatum, Coordinate.CoordinateSystem.WGS84, _source.zone);
        }

        protected void requireWebMercator(string app)
        {
            if (_source.coordinateSystem != Coordinate.CoordinateSystem.GOOGLE_MERCATOR)
            {
                throw new Exception(string.Format("{0} maps need the web Mercator projection (EPSG 900913)", app));
            }
        }
    }
}
