/*
 * Holds one ground control point as a read-only value: a pixel position (xPixel, yPixel), a paired
 * horizontal and vertical coordinate, and a flag saying whether the point is enabled. All five
 * values are set once in the constructor and exposed only through getters.
 */
namespace SelnoVel.GeoDataAbstractionLayer
{
    public class GroundControlPoint
    {
        #region Properties

        private double _xPixel;
        private double _yPixel;
        private double _horizontal;
        private double _vertical;
        private bool _enable;

        public double xPixel
        {
            get
            {
                return _xPixel;
            }
        }

        public double yPixel
        {
            get
            {
                return _yPixel;
            }
        }

        public double horizontal
        {
            get
            {
                return _horizontal;
            }
        }

        public double vertical
        {
            get
            {
                return _vertical;
            }
        }

        public bool enable
        {
            get
            {
                return _enable;
            }
        }

        #endregion

        /// <summary>
        /// No checks are made; NaN or out-of-raster positions are stored as given.
        /// </summary>
        public GroundControlPoint(double xPixel, double yPixel, double horizontal, double vertical, bool enable)
        {
            this._xPixel = xPixel;
            this._yPixel = yPixel;
            this._horizontal = horizontal;
            this._vertical = vertical;
            this._enable = enable;
        }
    }
}
