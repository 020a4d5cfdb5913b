using System;
using System.Linq;

using OSGeo.GDAL;

namespace SelnoVel.GeoDataAbstractionLayer
{
    // Interface to wrap around the type specific implementation for
    // internal representation of the data to calculate
    public class RasterWindowFloat32 : RasterWindow
    {
        // Data container
        private float[] _array;

        /// <summary>
        /// The buffer holds sizeX * sizeY samples in row-major order, so a 100 x 50 window takes
        /// 5000 floats.
        /// </summary>
        public RasterWindowFloat32(int sizeX, int sizeY, double noDataValue)
        : base(sizeX, sizeY, noDataValue)
        {
            // Create array
            _array = new float[_sizeX * _sizeY];
        }

        /// <summary>
        /// The array is pinned while GDAL writes into it, so the garbage collector cannot move it
        /// during the copy. Buffer and read size are equal, so no resampling happens.
        /// </summary>
        public override void writeFromBandToInstance(Band band, int offsetX, int offsetY)
        {
            unsafe
            {
                fixed (float* array = _array)
                {
                    IntPtr arrayIntPtr = new IntPtr((void*)array);

                    // Copy data from memory to array
                    band.ReadRaster(offsetX, offsetY, _sizeX, _sizeY,
                        arrayIntPtr, _sizeX, _sizeY, OSGeo.GDAL.DataType.GDT_Float32, 0, 0);
                }
            }
        }

        public override double getValue(int x, int y)
        {
            // Check range (return NaN if out of range)
            if (!checkRange(x, y))
            {
                return double.NaN;
            }

            // Calculate value
            double value = _array[y * _sizeX + x];

            // Calculate value and return it
            if (!double.IsNaN(_noDataValue) && value == _noDataValue)
            {
                value = double.NaN;
            }

            return value;
        }
    }
}
