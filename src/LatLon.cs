using System;

namespace NorvoRo
{
    /// <summary>
    /// A WGS84 position in degrees.
    /// </summary>
    public class LatLon
    {
        public double lat;
        public double lon;

        public LatLon()
        {
        }

        public LatLon(double lat, double lon)
        {
            this.lat = lat;
            this.lon = lon;
        }
    }

    /// <summary>
    /// A lat/lon rectangle: min is the south-west corner, max the north-east corner.
    /// </summary>
    public class LatLonBox
    {
        public LatLon min;
        public LatLon max;

        public LatLonBox(LatLon min, LatLon max)
        {
            this.min = min;
            this.max = max;
        }

        /// <summary>
        /// The box of one 256 pixel web tile at the given zoom, centred on lat, lon.
        /// </summary>
        public LatLonBox(double lat, double lon, int zoom)
        {
            double half = 180.0 / Math.Pow(2, zoom);
            double halfLat = half * Math.Cos(lat * Math.PI / 180.0);
            min = new LatLon(lat - halfLat, lon - half);
            max = new LatLon(lat + halfLat, lon + half);
        }

        /// <summary>
        /// Returns a copy grown on every side by frac of its size; a negative frac shrinks it.
        /// </summary>
        public LatLonBox Expand(double frac)
        {
            double dlat = (max.lat - min.lat) * frac;
            double dlon = (max.lon - min.lon) * frac;
            return new LatLonBox(new LatLon(min.lat - dlat, min.lon - dlon), new LatLon(max.lat + dlat, max.lon + dlon));
        }

        public bool Contains(LatLon ll)
        {
            return ll.lat >= min.lat && ll.lat <= max.lat && ll.lon >= min.lon && ll.lon <= max.lon;
        }

        /// <summary>
        /// Widens the box about its centre so neither side is under minWidth degrees.
        /// </summary>
        public void ApplyMinWidth(double minWidth)
        {
            double grow = (minWidth - (max.lon - min.lon)) / 2;
            if (grow > 0)
            {
                min.lon -= grow;
                max.lon += grow;
            }
            grow = (minWidth - (max.lat - min.lat)) / 2;
            if (grow > 0)
            {
                min.lat -= grow;
                max.lat += grow;
            }
        }
    }

    /// <summary>
    /// A point in web tile "world" pixels: the whole earth is 256x256 at zoom 0, y grows southward.
    /// </summary>
    public class SPoint
    {
        public double x;
        public double y;

        public SPoint(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// Web mercator tile maths of the 256 pixel tile scheme.
    /// </summary>
    public class Geom
    {
        public static SPoint LLToW(LatLon ll)
        {
            double lat = Math.Max(-85.05112878, Math.Min(85.05112878, ll.lat)) * Math.PI / 180.0;
            double x = (ll.lon + 180.0) / 360.0 * 256.0;
            double y = (1.0 - Math.Log(Math.Tan(lat) + 1.0 / Math.Cos(lat)) / Math.PI) / 2.0 * 256.0;
            return new SPoint(x, y);
        }

        public static LatLon WToLL(SPoint w)
        {
            double lon = w.x / 256.0 * 360.0 - 180.0;
            double n = Math.PI - 2.0 * Math.PI * w.y / 256.0;
            double lat = 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
            return new LatLon(lat, lon);
        }

        /// <summary>
        /// World point to the tile holding it at zoom, and the pixel within that tile.
        /// </summary>
        public static void WToZtp(SPoint w, int zoom, out int tilex, out int tiley, out SPoint pixel)
        {
            double scale = Math.Pow(2, zoom);
            double px = w.x * scale;
            double py = w.y * scale;
            tilex = (int)Math.Floor(px / 256.0);
            tiley = (int)Math.Floor(py / 256.0);
            pixel = new SPoint(px - tilex * 256.0, py - tiley * 256.0);
        }

        /// <summary>
        /// World point of the north-west corner of a tile.
        /// </summary>
        public static SPoint ZtpToW(int zoom, int tilex, int tiley)
        {
            double scale = Math.Pow(2, zoom);
            return new SPoint(tilex * 256.0 / scale, tiley * 256.0 / scale);
        }
    }
}
