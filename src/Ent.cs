/*
 * Declares what implementers supply: a type code, settable id, extents, JSON, string and binary
 * forms, a representative point, box-overlap testing and canvas highlighting.
 */
namespace NorvoRo
{
    public interface Ent
    {
        char entType { get; }
        int ftrId { get; set; }
        LatLonBox getExtents();
        string getJson();
        string getStringForm();
        byte[] getBinaryForm();
        LatLon getRepresentativePoint();
        bool overlaps(LatLonBox rect);
        void highlight(MapView view, SkiaSharp.SKCanvas canvas);
    }
}
