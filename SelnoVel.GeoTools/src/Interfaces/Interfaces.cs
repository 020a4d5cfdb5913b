using SelnoVel.Globals;
using MapDatum = SelnoVel.CoordinateReferenceSystem.Coordinate.MapDatum;
using CoordinateSystem = SelnoVel.CoordinateReferenceSystem.Coordinate.CoordinateSystem;

namespace SelnoVel.Interfaces
{
    /// <summary>
    /// One zoom level of a tiled map: its mobac level (the web map zoom) and pixel size.
    /// </summary>
    public interface IZoomLevel
    {
        int resolution { get; }
        double pixelSize { get; }
        int mobacLevel { get; }
        string displayName { get; }
        bool selectedByDefault { get; }
        double xOffset { get; }
        double yOffset { get; }
        float getDpi();
    }

    public interface IMapCompositionLayer
    {
        bool isSelected { get; set; }
        IZoomLevel metadata { get; set; }
        int mobacZoomLevel { get; }
    }

    public interface IMapGeneratorDescriptor
    {
        string displayName { get; }
    }

    /// <summary>
    /// A tiled map source. Tiles are counted by map sequence numbers from the projection's origin,
    /// x to the east and y to the north, each tile xPixelIn x yPixelIn pixels.
    /// </summary>
    public interface IMapSourceDescriptor
    {
        string storagePath { get; }
        MapDatum mapDatum { get; }
        CoordinateSystem coordinateSystem { get; }
        int zone { get; }
        int xPixelIn { get; }
        int yPixelIn { get; }
        double getXCoordByMapSeq(int xPixelOut, int xMapSeq, IZoomLevel zoomLevel);
        double getYCoordByMapSeq(int yPixelOut, int yMapSeq, IZoomLevel zoomLevel);
        void calculateSeqNumbersFromMapArea(double lonUpperLeft, double latUpperLeft, double lonLowerRight, double latLowerRight,
                                            out int xTileSeqLeft, out int xTileSeqRight, out int yTileSeqDown, out int yTileSeqUp,
                                            IZoomLevel zoomLevel);
    }

    /// <summary>
    /// What is to be generated: the source, the area (WGS84) and the output's name.
    /// </summary>
    public interface IMapComposition
    {
        IMapSourceDescriptor selectedMapSourceObject { get; }
        double lonUpperLeft { get; }
        double latUpperLeft { get; }
        double lonLowerRight { get; }
        double latLowerRight { get; }
        string outputName { get; }
    }

    /// <summary>
    /// The tiles of one zoom level, as PNG images, by map sequence number.
    /// </summary>
    public interface ITileCache
    {
        void setZoomLevel(IZoomLevel zoomLevel);
        void setMapDescriptor(IMapSourceDescriptor mapDescriptor);
        byte[] getTile(int xMapSeq, int yMapSeq);
    }

    /// <summary>
    /// Receives the progress of a map generation step by step.
    /// </summary>
    public interface IMap
    {
        void startProgress(int step, int total, int successfullNumberStartTime);
        void updateProgress(int step, bool successfull);
        void stopProgress(int step);
        void push(GlobalTypes.CallbackDelegate callback);
    }
}
