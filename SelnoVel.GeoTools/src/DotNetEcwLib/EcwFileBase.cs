using System;

namespace SelnoVel.DotNetEcwLib
{
    /// <summary>
    /// The project's raster file wrapper, over GDAL's library: geometry shared by reader and
    /// writer. The origin is the upper left corner; cellIncrementY is negative for a north-up map.
    /// </summary>
    public abstract class EcwFileBase : IDisposable
    {
        public enum CellSizeUnits
        {
            ECW_CELL_UNITS_INVALID,
            ECW_CELL_UNITS_METERS,
            ECW_CELL_UNITS_DEGREES,
            ECW_CELL_UNITS_FEET,
        }

        public string fileName { get; protected set; }
        public int epsg { get; set; }
        public int sizeX { get; set; }
        public int sizeY { get; set; }
        public int bands { get; set; }
        public double originX { get; set; }
        public double originY { get; set; }
        public double cellIncrementX { get; set; }
        public double cellIncrementY { get; set; }
        public CellSizeUnits cellSizeUnits { get; set; }

        public abstract void Dispose();
    }
}
