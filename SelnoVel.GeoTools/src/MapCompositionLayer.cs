/*
 * Wraps one zoom level number as a map composition layer that is always selected and takes its
 * display name from the attached zoom metadata when present, otherwise from the number itself.
 */
using SelnoVel.Interfaces;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    public class MapCompositionLayer : IMapCompositionLayer
    {
        public MapCompositionLayer(int zoomLevel)
        {
            mobacZoomLevel = zoomLevel;
        }

        /// <summary>
        /// The setter ignores its value, so the layer always reports itself as selected.
        /// </summary>
        public bool isSelected { get { return (true); } set { } }
        public IZoomLevel metadata { get; set; }
        public int mobacZoomLevel { get; private set; }
        public string displayName
        {
            get
            {
                if (metadata == null)
                {
                    return (mobacZoomLevel.ToString());
                }
                else
                {
                    return (metadata.displayName);
                }
            }
        }
    }
}
