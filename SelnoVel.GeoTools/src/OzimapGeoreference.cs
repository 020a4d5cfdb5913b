/*
 * Reads an OziExplorer-style .map file into ground control points for the base georeference. The
 * base constructor calls parse, which keeps only lines that start with "Point" and splits each
 * into comma-separated tags. The pixel position is taken from the tags between "xy" and "in" (or
 * "ex"), and the position in degrees and minutes from the tags between "deg" and "grid". Lines
 * marked "ex" become disabled points, and filterGcps drops them unless they sit on a corner of the
 * extent. Only after that does the base class convert the points to the map CRS and recompute the
 * extent.
 */
using System;
using System.IO;
using System.Globalization;
using log4net;
using System.Reflection;
using System.Collections.Generic;

using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    public class OzimapGeoreference : Georeference
    {
        #region Constructors

        public OzimapGeoreference(string file, int mapEpsg, int gcpEpsg)
            : base(file, mapEpsg, gcpEpsg)
        {
            // Runs only after the base constructor has finished parse, the CRS conversion and the
            // extent check, so parse cannot depend on anything set in this body.
            _isTransformed = false;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Filters tags in a ozimap file line
        /// </summary>
        /// <param name="tags">
        /// String array of Tags
        /// </param>
        /// <param name="fromTag">
        /// First tag of the sequence
        /// </param>
        /// <param name="toTag">
        /// Last tag of the sequence
        /// </param>
        /// <returns>
        /// Sequence of tags
        /// </returns>
        private String[] filterTags(String[] tags, String fromTag, String toTag)
        {
            int count;
            int index;

            // Only the first occurrence of each tag is recorded; later duplicates are ignored.
            int fromIndex = -1;
            int toIndex = -1;
            for (index = 0; index < tags.Length; index++)
            {
                if ((tags[index] == fromTag) && (fromIndex < 0))
                {
                    fromIndex = index;
                }
                if ((tags[index] == toTag) && (toIndex < 0))
                {
                    toIndex = index;
                }
            }

            if (fromIndex < 0)
            {
                return null;
            }
            if (toIndex < 0)
            {
                return null;
            }
            // Returns null unless at least one tag lies strictly between the two, which also
            // rejects a toTag that comes before fromTag.
            if (((toIndex - 1) <= fromIndex))
            {
                return null;
            }

            // Example: tags {"Point01","xy","120","340","in"} give fromIndex 1 and toIndex 4, so
            // count is 2 and the result is {"120","340"}.
            count = toIndex - fromIndex - 1;
            String[] arguments = new String[count];
            for (index = (fromIndex + 1); index < toIndex; index++)
            {
                arguments[index - (fromIndex + 1)] = tags[index];
            }

            return arguments;
        }

        private void getPixelPosition(string[] pp,
            out double xPixel,
            out double yPixel)
        {
            // A null or short array from filterTags throws here, and the caller catches it, logs a
            // warning and drops the line.
            xPixel = Convert.ToDouble(pp[0], CultureInfo.InvariantCulture);
            yPixel = Convert.ToDouble(pp[1], CultureInfo.InvariantCulture);
        }

        private void getGeographicalPosition(string[] gp,
            out double horizontal,
            out double vertical)
        {
            horizontal = 0;
            vertical = 0;

            // Degrees plus minutes / 60, so "46","30" with "N" gives 46.5, and "S" makes it -46.5;
            // the same rule applies to the east/west half at gp[3..5].
            vertical = Convert.ToDouble(gp[0], CultureInfo.InvariantCulture);
            vertical += Convert.ToDouble(gp[1], CultureInfo.InvariantCulture) / 60;
            if (gp[2] == "S")
            {
                vertical = -vertical;
            }

            horizontal = Convert.ToDouble(gp[3], CultureInfo.InvariantCulture);
            horizontal += Convert.ToDouble(gp[4], CultureInfo.InvariantCulture) / 60;
            if (gp[5] == "W")
            {
                horizontal = -horizontal;
            }
        }

        private GroundControlPoint getGroundControlPointFrom_MapFileLine(string line)
        {
            double longi;
            double lati;

            double xPixel;
            double yPixel;

            bool enable = true;

            // Only space characters are removed, and only for these substring tests; the tags
            // themselves come from the original line.
            string trimmedLine = line.Replace(" ", "");
            if (trimmedLine.Contains("xy,,,in"))
            {
                // Points which need special corrections from the user
                // Lines looks typically like the following:
                // Point01	,xy,	  ,in,	 ,	 ,deg,32 ,	 ,N,  ,E, grid,,,,
                return null;
            }

            // Any "ex" in the space-free line disables the point, and its pixel tags are then
            // closed by "ex" instead of "in".
            if (trimmedLine.Contains("ex"))
            {
                enable = false;
            }
            else
            {
                enable = true;
            }

            string[] tags = line.Split(',');
            for (var i = 0; i < tags.Length; i++)
            {
                tags[i] = tags[i].Trim();
                tags[i] = tags[i].Trim(' ');
            }

            try
            {
                string inout = enable ? "in" : "ex";

                string[] pixelPosition = filterTags(tags, "xy", inout);
                getPixelPosition(pixelPosition,
                    out xPixel, out yPixel);
            }
            catch (Exception)
            {
                _logger.WarnFormat("getGroundControlPointFrom_MapFileLine(): Can't get pixel position from line: {0}", line);
                return null;
            }

            try
            {
                // longi receives the horizontal (east/west) value and lati the vertical
                // (north/south) value.
                string[] geographicalPosition = filterTags(tags, "deg", "grid");
                getGeographicalPosition(geographicalPosition,
                    out longi, out lati);
            }
            catch (Exception)
            {
                _logger.WarnFormat("getGroundControlPointFrom_MapFileLine(): Can't get geographical position from line: {0}", line);
                return null;
            }

            return new GroundControlPoint(xPixel, yPixel, longi, lati, enable);
        }

        private bool isCorner(GroundControlPoint gcp)
        {
            // Uses exact equality against the extent computed in filterGcps, so a point counts as
            // a corner only if it holds the minimum or maximum x together with the minimum or
            // maximum y.
            if (this.xExtentMin == gcp.horizontal)
            {
                if (this.yExtentMax == gcp.vertical)
                {
                    return true;
                }
                else if (this.yExtentMin == gcp.vertical)
                {
                    return true;
                }
            }
            if (this.xExtentMax == gcp.horizontal)
            {
                if (this.yExtentMax == gcp.vertical)
                {
                    return true;
                }
                else if (this.yExtentMin == gcp.vertical)
                {
                    return true;
                }
            }
            return false;
        }

        private void filterGcps()
        {
            List<GroundControlPoint> newGcp = new List<GroundControlPoint>();

            // The extent covers every parsed point, disabled ones included, and is still in the
            // GCP CRS because the conversion runs after parse returns.
            this.checkExtent();
            foreach (GroundControlPoint gcp in _gcps)
            {
                if (gcp.enable)
                {
                    newGcp.Add(gcp);
                }
                else
                {
                    // Also keep the corner GCPs
                    if (this.isCorner(gcp))
                    {
                        newGcp.Add(gcp);
                    }
                }
            }

            // Replace the GCP list by the filtered one
            _gcps = newGcp;
        }

        protected override void parse()
        {
            // Open the file and read all lines
            using (StreamReader sr = new StreamReader(_file))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Line contains a gcps
                    if (line.IndexOf("Point") == 0)
                    {
                        // Lines that fail to parse come back as null and are skipped, so a file
                        // with no usable points leaves the list empty.
                        GroundControlPoint gcp = getGroundControlPointFrom_MapFileLine(line);
                        if (gcp != null)
                        {
                            _gcps.Add(gcp);
                        }
                    }
                }
            }

            // Go through all GCPS and check whether we have to throw them as an outlier away
            filterGcps();
        }

        #endregion Methods

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
