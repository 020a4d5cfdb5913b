/*
 * Loads a rectangular window of one GDAL band into a typed in-memory array and returns its pixels
 * by window coordinates. The static create picks a subclass from the band's data type, and the
 * base class keeps the window size and no-data value. The Int16 subclass owns its own buffer. Call
 * writeFromBandToInstance before getValue, because until then the buffer holds only zeros.
 */
using System;
using OSGeo.GDAL;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public abstract class RasterWindow
    {
        public abstract void writeFromBandToInstance(Band band, int offsetX, int offsetY);
        public abstract double getValue(int x, int y);

        protected int _sizeX;
        protected int _sizeY;
        protected double _noDataValue;

        public RasterWindow(int sizeX, int sizeY, double noDataValue)
        {
            _sizeX = sizeX;
            _sizeY = sizeY;
            _noDataValue = noDataValue;
        }

        /// <summary>
        /// Supports only GDT_Byte, GDT_Int16 and GDT_Float32; any other type throws.
        /// </summary>
        public static RasterWindow create(DataType type, int sizeX, int sizeY, double noDataValue)
        {
            if (type == DataType.GDT_Byte)
            {
                return new RasterWindowByte(sizeX, sizeY, noDataValue);
            }
            else if (type == DataType.GDT_Int16)
            {
                return new RasterWindowInt16(sizeX, sizeY, noDataValue);
            }
            else if (type == DataType.GDT_Float32)
            {
                return new RasterWindowFloat32(sizeX, sizeY, noDataValue);
            }
            else
            {
                throw new Exception("RasterWindow(): Not yet supported");
            }
        }

        protected bool checkRange(int x, int y)
        {
            if (!checkRange(x, 0, _sizeX))
                return false;
            if (!checkRange(y, 0, _sizeY))
                return false;
            return true;
        }

        private bool checkRange(int value, int min, int max)
        {
            if (value < min)
                return false;
            if (value >= max)
                return false;
            return true;
        }
    }

    public class RasterWindowInt16 : RasterWindow
    {
        private Int16[] _array;

        public RasterWindowInt16(int sizeX, int sizeY, double noDataValue)
            : base(sizeX, sizeY, noDataValue)
        {
            // Holds one element per pixel, stored row by row; a 4 by 3 window gives 12 elements.
            _array = new Int16[_sizeX * _sizeY];
        }

        public unsafe override void writeFromBandToInstance(Band band, int offsetX, int offsetY)
        {
            // Pinning keeps the array from moving while GDAL writes through the raw pointer.
            fixed (Int16* ptr = _array)
            {
                IntPtr myPtr = (IntPtr)ptr;
                // The buffer size equals the read size, so no resampling happens; pixel and line
                // spacing of 0 ask GDAL for its packed default layout.
                band.ReadRaster(offsetX, offsetY, _sizeX, _sizeY, myPtr, _sizeX, _sizeY, DataType.GDT_Int16, 0, 0);
            }
        }

        public override double getValue(int x, int y)
        {
            // Coordinates outside the window give NaN instead of an exception.
            if (!checkRange(x, y))
                return double.NaN;

            // Row-major index: with _sizeX 4, x 2 and y 1 read element 6.
            return _array[y * _sizeX + x];
        }
    }
}
