using System;
using System.Collections.Generic;
using System.IO;
using SelnoVel.DotNetProj4;
using log4net;
using System.Reflection;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    /// <summary>
    /// Ground control points from a georeference file, converted into the map's CRS, plus their
    /// extent. Subclasses fill _gcps in parse().
    /// </summary>
    public class Georeference
    {
        #region Constructor

        /// <summary>
        /// parse is virtual and is called from this base constructor. It runs before the subclass
        /// constructor body, so any subclass fields set there are not yet assigned while parsing.
        /// </summary>
        public Georeference(string file, int mapEpsg, int gcpEpsg)
        {
            if (!File.Exists(file))
            {
                throw new Exception(string.Format("Georeference(): File {0} doesn't exist", file));
            }

            _file = file;
            _mapEpsg = mapEpsg;
            _gcpEpsg = gcpEpsg;
            _gcps = new List<GroundControlPoint>();

            // Parse the georeference file
            parse();

            // Convert the CRS of the GCPs to the CRS of the map
            convertCRS();

            // Check the extent of the map in the map CRS
            checkExtent();
        }

        #endregion Constructor

        #region Public static methods

        /// <summary>
        /// Identifies the georeference file format and cretaes a corresponding class for that format
        /// </summary>
        public static Georeference create(string file, int mapEpsg, int gcpEpsg)
        {
            // The extension check ignores case. An unknown extension returns null, not an
            // exception.
            string extension = Path.GetExtension(file);
            extension = extension.TrimStart('.');
            extension = extension.ToLower();

            if (extension == "points")
            {
                return new PointsGeoreference(file, mapEpsg, gcpEpsg);
            }

            if (extension == "map")
            {
                return new OzimapGeoreference(file, mapEpsg, gcpEpsg);
            }

            return null;
        }

        #endregion Public static methods

        #region Protected methods

        /// <summary>
        /// Parses the georefence file and converts it to a list of GCPs
        /// </summary>
        protected virtual void parse()
        {
            throw new Exception(string.Format("Georeference(): Method must be implemented!"));
        }

        #endregion Protected methods

        #region Private methods

        /// <summary>
        /// Converts a GCP in the GCP coordinate system to the map coordinate system
        /// </summary>
        private GroundControlPoint convertCRS(GroundControlPoint gcp)
        {
            // When both EPSG codes match, the same instance is returned untouched, including its
            // enable flag.
            if (_gcpEpsg == _mapEpsg)
            {
                return gcp;
            }

            double horizontal = gcp.horizontal;
            double vertical = gcp.vertical;
            double height = 0;
            if (!Proj4.transform_degree(_gcpEpsg, _mapEpsg, ref horizontal, ref vertical, ref height))
            {
                throw new Exception(
                    "convertCRS(): Couldn't convert a GCP");
            }
            // A converted point is always marked enabled. Any disabled state from parsing is lost
            // at this stage, which happens after the subclass has already filtered.
            GroundControlPoint newGcp = new GroundControlPoint(gcp.xPixel, gcp.yPixel, horizontal, vertical, true);
            return newGcp;
        }

        /// <summary>
        /// Converts all GCPs in the list from the GCP coordinate system to the map coordinate system
        /// </summary>
        private void convertCRS()
        {
            for (int i = 0; i < _gcps.Count; i++)
            {
                _gcps[i] = convertCRS(_gcps[i]);
            }
        }

        /// <summary>
        /// Calculates the extent of the map
        /// </summary>
        protected void checkExtent()
        {
            // With no points, the extent keeps its earlier values, which are all 0 on a fresh
            // instance.
            if (_gcps.Count == 0)
            {
                return;
            }

            _xExtentMin = Double.MaxValue;
            _xExtentMax = Double.MinValue;
            _yExtentMin = Double.MaxValue;
            _yExtentMax = Double.MinValue;

            foreach (GroundControlPoint gcp in _gcps)
            {
                if (gcp.horizontal < _xExtentMin)
                {
                    _xExtentMin = gcp.horizontal;
                }
                if (gcp.horizontal > _xExtentMax)
                {
                    _xExtentMax = gcp.horizontal;
                }
                if (gcp.vertical < _yExtentMin)
                {
                    _yExtentMin = gcp.vertical;
                }
                if (gcp.vertical > _yExtentMax)
                {
                    _yExtentMax = gcp.vertical;
                }
            }
        }

        #endregion Private methods

        #region Properties

        public double xExtentMin
        {
            get { return _xExtentMin; }
        }

        public double xExtentMax
        {
            get { return _xExtentMax; }
        }

        public double yExtentMin
        {
            get { return _yExtentMin; }
        }

        public double yExtentMax
        {
            get { return _yExtentMax; }
        }

        public double xPixelSize
        {
            get { return _xPixelSize; }
        }

        public double yPixelSize
        {
            get { return _yPixelSize; }
        }

        /// <summary>
        /// Returns the GCP in the CRS of the map
        /// </summary>
        public GroundControlPoint[] gcp
        {
            get
            {
                // This returns a new array on each call, so callers can't add or remove points in
                // the internal list.
                GroundControlPoint[] gcps = new GroundControlPoint[_gcps.Count];
                _gcps.CopyTo(gcps);
                return gcps;
            }
        }

        public bool isTransformed
        {
            get { return _isTransformed; }
        }

        #endregion Properties

        #region Members

        protected double _xExtentMin;
        protected double _xExtentMax;
        protected double _yExtentMin;
        protected double _yExtentMax;
        protected double _xPixelSize;
        protected double _yPixelSize;

        // Name of the file that defines the georeferencing
        protected string _file;

        // CRS of the map
        protected int _mapEpsg;

        // CRS of the GCPs
        protected int _gcpEpsg;

        // Nodata value of the map
        protected int _nodata_value;

        protected List<GroundControlPoint> _gcps;

        protected bool _isTransformed;

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion Members
    }
}
