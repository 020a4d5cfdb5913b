using System.IO;
using SelnoVel.Interfaces;

namespace SelnoVel.MapGenerators
{
    /// <summary>
    /// A Navimap offline map: the folder storagePath\outputName_Navimap with one PNG file per
    /// tile, zoom\x\y.png in the standard web map tile numbers. Web Mercator maps only.
    /// </summary>
    public class NavimapFormat : Format
    {
        private readonly string _mapDir;

        public NavimapFormat(IMapComposition composition, ITileCache tileCache, IMap map) : base(composition, tileCache, map)
        {
            requireWebMercator("Navimap");
            _mapDir = Path.Combine(_source.storagePath, composition.outputName + "_Navimap");
            _fileNamesForGui.Add(_mapDir);
        }

        protected override void writeTile(IZoomLevel zoomLevel, int xMapSeq, int yMapSeq, byte[] png)
        {
            int x, y;
            getWebTileNumber(zoomLevel, xMapSeq, yMapSeq, out x, out y);
            string dir = Path.Combine(_mapDir, zoomLevel.mobacLevel.ToString(), x.ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, y + ".png"), png);
        }
    }
}
