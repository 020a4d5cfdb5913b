/*
 * Describes one tile zoom level by its level number, a display name, a pixel size and a scale
 * denominator derived from the level, and converts these into a DPI value.
 */
using System;
using SelnoVel.Interfaces;

namespace SelnoVel.GeoTools
{
    public class ZoomLevel : IZoomLevel
    {
        public ZoomLevel(int mobacLevel, string displayName, double pixelSize)
        {
            this.mobacLevel = mobacLevel;
            // displayName is used as a format string whose {0} receives the level, so "Level {0}"
            // with level 14 gives "Level 14".
            this.displayName = String.Format(displayName, mobacLevel);
            this.pixelSize = pixelSize;
            xOffset = 0;
            yOffset = 0.0;
            // The scale denominator doubles for each level below 16 and halves for each above.
            // Level 16 gives 25000, level 14 gives 4 * 25000 = 100000 and level 18 gives 6250.
            resolution = (int)(Math.Pow(2, 16 - mobacLevel) * 25000);
            selectedByDefault = true;
        }

        public float getDpi()
        {
            // Example: level 16 with pixelSize 2.0 gives 2.54 * 25000 / 100 / 2 = 317.5.
            double dpi = 2.54 * resolution / 100.0 / pixelSize;
            return (float)dpi;
        }

        public int resolution { get; private set; }
        public double pixelSize { get; private set; }
        public int mobacLevel { get; private set; }
        public string displayName { get; private set; }
        public bool selectedByDefault { get; private set; }
        public double xOffset { get; private set; }
        public double yOffset { get; private set; }
    }
}
