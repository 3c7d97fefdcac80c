using System;
using SkiaSharp;

namespace NorvoRo
{
    /// <summary>
    /// Converts between lat/lon and device pixels. yscale is pixels per degree of latitude and
    /// xscale pixels per degree of longitude at the view's centre; ixscale and iyscale are the same
    /// per 1e-7 degree, the integer units of .ovt tiles (Tools.d2i).
    /// </summary>
    public class MapView
    {
        public double dpi;
        public double scaleFactor;
        public int deviceWidth;
        public int deviceHeight;
        public double xscale;
        public double yscale;
        public double ixscale;
        public double iyscale;
        public double centerLat;
        public double centerLon;

        public MapView(double dpi)
        {
            this.dpi = dpi;
            scaleFactor = dpi / 100.0;
            SetView(0, 0, 2);
        }

        public void SetDeviceSize(int width, int height)
        {
            deviceWidth = width;
            deviceHeight = height;
        }

        public void SetView(double lat, double lon, double zoom)
        {
            centerLat = lat;
            centerLon = lon;
            setScale(CalculateScalePerZoom(zoom));
        }

        private void setScale(double scale)
        {
            yscale = scale;
            xscale = yscale * Math.Cos(centerLat * Math.PI / 180.0);
            ixscale = xscale * 1e-7;
            iyscale = yscale * 1e-7;
        }

        /// <summary>
        /// Pixels per degree at a web tile zoom: a 256 pixel tile spans 360 / 2^zoom degrees.
        /// </summary>
        public static double CalculateScalePerZoom(double zoom)
        {
            return 256.0 * Math.Pow(2, zoom) / 360.0;
        }

        public static int CalculateZoomPerScale(double scale)
        {
            return (int)Math.Round(Math.Log(scale * 360.0 / 256.0, 2));
        }

        public void scale(LatLon ll, out int x, out int y)
        {
            scale(ll.lon, ll.lat, out x, out y);
        }

        public void scale(double lon, double lat, out int x, out int y)
        {
            x = (int)Math.Round(deviceWidth / 2.0 + (lon - centerLon) * xscale);
            y = (int)Math.Round(deviceHeight / 2.0 - (lat - centerLat) * yscale);
        }

        public void scale(int lon, int lat, ref SKPoint pt)
        {
            pt.X = (float)(deviceWidth / 2.0 + (lon * 1e-7 - centerLon) * xscale);
            pt.Y = (float)(deviceHeight / 2.0 - (lat * 1e-7 - centerLat) * yscale);
        }

        public LatLon unscale(double x, double y)
        {
            return new LatLon(centerLat - (y - deviceHeight / 2.0) / yscale, centerLon + (x - deviceWidth / 2.0) / xscale);
        }

        public LatLonBox GetExtents()
        {
            return new LatLonBox(unscale(0, deviceHeight), unscale(deviceWidth, 0));
        }

        public double meters2Pixels(double meters)
        {
            return meters / 111320.0 * yscale;
        }

        public void PanTo(LatLon ll, bool animate)
        {
            centerLat = ll.lat;
            centerLon = ll.lon;
            setScale(yscale);
        }

        /// <summary>
        /// Moves the map with the finger by dx, dy pixels.
        /// </summary>
        public void Pan(double dx, double dy)
        {
            PanTo(unscale(deviceWidth / 2.0 - dx, deviceHeight / 2.0 - dy), false);
        }

        /// <summary>
        /// Zooms by factor keeping the point under x, y where it is.
        /// </summary>
        public void Zoom(double factor, double x, double y)
        {
            LatLon fixedPt = unscale(x, y);
            setScale(yscale * factor);
            centerLat = fixedPt.lat + (y - deviceHeight / 2.0) / yscale;
            centerLon = fixedPt.lon - (x - deviceWidth / 2.0) / xscale;
        }

        public void ZoomTo(LatLonBox box, bool animate)
        {
            centerLat = (box.min.lat + box.max.lat) / 2;
            centerLon = (box.min.lon + box.max.lon) / 2;
            double cos = Math.Cos(centerLat * Math.PI / 180.0);
            setScale(Math.Min(deviceHeight / (box.max.lat - box.min.lat), deviceWidth / ((box.max.lon - box.min.lon) * cos)));
        }

        /// <summary>
        /// The area and zoom a map shows on a canvas of the given size at its saved position.
        /// </summary>
        public static void CalculateApproxMapBounds(Map map, SKSize canvasSize, out LatLonBox bounds, out double zoom)
        {
            MapView view = new MapView(100);
            view.SetDeviceSize((int)canvasSize.Width, (int)canvasSize.Height);
            view.SetView(map.map.lat, map.map.lon, map.map.zoom);
            bounds = view.GetExtents();
            zoom = map.map.zoom;
        }
    }
}
