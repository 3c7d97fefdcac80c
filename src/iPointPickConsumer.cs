namespace NorvoRo
{
    public interface iPointPickConsumer
    {
        /// <summary>
        /// Called when a point has been under location
        /// </summary>
        /// <param name="lat">Lat of consumer's requested posn</param>
        /// <param name="lon">Lon of consumer's requested posn</param>
        /// <returns>True if point was used. Otherwise remove consumer </returns>
        bool PointPicked(double lat, double lon);
    }
}
