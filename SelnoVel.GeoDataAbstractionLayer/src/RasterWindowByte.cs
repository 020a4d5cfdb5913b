using System;
using System.Linq;

using OSGeo.GDAL;

namespace SelnoVel.GeoDataAbstractionLayer
{
    // Interface to wrap around the type specific implementation for
    // internal representation of the data to calculate
    public class RasterWindowByte : RasterWindow
    {
        // Data container
        private byte[] _array;

        /// <summary>
        /// One byte per sample in row-major order, so a 100 x 50 window takes 5000 bytes.
        /// </summary>
        public RasterWindowByte(int sizeX, int sizeY, double noDataValue)
        : base(sizeX, sizeY, noDataValue)
        {
            _array = new byte[_sizeX * _sizeY];
        }

        /// <summary>
        /// The buffer is pinned for the native read. GDAL converts band samples to Byte if the band
        /// type differs.
        /// </summary>
        public override void writeFromBandToInstance(Band band, int offsetX, int offsetY)
        {
            unsafe
            {
                fixed (byte* array = _array)
                {
                    IntPtr arrayIntPtr = new IntPtr((void*)array);

                    // Copy data from memory to array
                    band.ReadRaster(offsetX, offsetY, _sizeX, _sizeY,
                        arrayIntPtr, _sizeX, _sizeY, OSGeo.GDAL.DataType.GDT_Byte, 0, 0);
                }
            }
        }

        /// <summary>
        /// Unlike the Float32 window, the no-data value is not mapped to NaN here; only
        /// out-of-range coordinates give NaN.
        /// </summary>
        public override double getValue(int x, int y)
        {
            // Check range (return NaN if out of range)
            if (!checkRange(x, y))
            {
                return double.NaN;
            }

            return _array[y * _sizeX + x];
        }
    }
}
