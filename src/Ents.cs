/*
 * Map features kept as arrays of [lon, lat] vertices. An abstract base holds the shared work, and
 * three subclasses fix the type letter ('S' point, 'P' line, 'G' area) and the drawing. The base
 * turns the vertices into JSON, text or binary forms and builds Skia paths through MapView.scale.
 * It also tests the vertices against a lat/lon box, which Layer.Draw uses to skip features outside
 * the view and FindFeature uses to pick a tapped feature. The subclasses add length, area and
 * perimeter in metres. getExtents, getRepresentativePoint and GetArea index coords[0], so an empty
 * vertex array throws there.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using SkiaSharp;

namespace NorvoRo
{
    /// <summary>
    /// Common part of the feature entities: a list of [lon, lat] vertices.
    /// </summary>
    public abstract class PtsEnt : Ent
    {
        /// <summary>
        /// Each inner array is [lon, lat] in degrees, longitude first, the reverse of the LatLon
        /// constructor's argument order.
        /// </summary>
        public double[][] coords;
        public abstract char entType { get; }
        public int ftrId { get; set; }

        protected PtsEnt(double[][] pts)
        {
            coords = pts;
        }

        public LatLonBox getExtents()
        {
            // Seeds both corners from the first vertex and then widens them per vertex; min and
            // max are separate LatLon objects so updating one never moves the other.
            LatLonBox box = new LatLonBox(new LatLon(coords[0][1], coords[0][0]), new LatLon(coords[0][1], coords[0][0]));
            foreach (double[] p in coords)
            {
                box.min.lon = Math.Min(box.min.lon, p[0]);
                box.max.lon = Math.Max(box.max.lon, p[0]);
                box.min.lat = Math.Min(box.min.lat, p[1]);
                box.max.lat = Math.Max(box.max.lat, p[1]);
            }
            return box;
        }

        /// <summary>
        /// Produces {"type":"P","coords":[[lon,lat],..]}, the shape FtrLayer.MakeEnt reads back
        /// into an entity.
        /// </summary>
        public string getJson()
        {
            return JsonConvert.SerializeObject(new { type = entType.ToString(), coords = coords });
        }

        /// <summary>
        /// Type letter, then "lon,lat" vertices separated by ';'.
        /// </summary>
        public string getStringForm()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(entType);
            for (int i = 0; i < coords.Length; i++)
            {
                // Invariant culture keeps '.' as the decimal mark whatever the phone's locale;
                // e.g. a line through (10.5, 59.25) and (10.6, 59.3) gives "P
                // 10.5000000,59.2500000;10.6000000,59.3000000".
                sb.Append(i == 0 ? " " : ";");
                sb.Append(coords[i][0].ToString("0.0000000", CultureInfo.InvariantCulture) + "," + coords[i][1].ToString("0.0000000", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Type byte, int32 vertex count, then int32 lon and lat pairs in 1e-7 degrees.
        /// </summary>
        public byte[] getBinaryForm()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // The char is cast to a single byte, which holds the ASCII letters S, P and G;
            // BinaryWriter writes the int32 values that follow little-endian.
            w.Write((byte)entType);
            w.Write(coords.Length);
            foreach (double[] p in coords)
            {
                w.Write(Tools.d2i(p[0]));
                w.Write(Tools.d2i(p[1]));
            }
            // Flush before ToArray so everything the writer holds has reached the memory stream.
            w.Flush();
            return ms.ToArray();
        }

        /// <summary>
        /// The first vertex.
        /// </summary>
        public LatLon getRepresentativePoint()
        {
            return new LatLon(coords[0][1], coords[0][0]);
        }

        /// <summary>
        /// Tests each vertex for containment, then the edge to the next vertex; a hit on either
        /// returns true at once.
        /// </summary>
        public virtual bool overlaps(LatLonBox rect)
        {
            for (int i = 0; i < coords.Length; i++)
            {
                if (rect.Contains(new LatLon(coords[i][1], coords[i][0])))
                {
                    return true;
                }
                int j = i + 1;
                if (j == coords.Length)
                {
                    // After the last vertex only an area wraps to vertex 0 to test its closing
                    // edge; a line stops there, and a one-vertex point is tested by containment
                    // alone.
                    if (entType != 'G') break;
                    j = 0;
                }
                if (segmentCrosses(coords[i], coords[j], rect))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when segment a-b crosses an edge of rect.
        /// </summary>
        static bool segmentCrosses(double[] a, double[] b, LatLonBox r)
        {
            // Corners in order SW, SE, NE, NW, so k and (k + 1) % 4 walk the four edges, the last
            // running from NW back to SW.
            double[][] c = { new[] { r.min.lon, r.min.lat }, new[] { r.max.lon, r.min.lat }, new[] { r.max.lon, r.max.lat }, new[] { r.min.lon, r.max.lat } };
            for (int k = 0; k < 4; k++)
            {
                double[] p = c[k], q = c[(k + 1) % 4];
                // The segment and an edge cross when each one's ends lie on opposite sides of the
                // other's line; <= 0 also accepts an end lying exactly on a line, so touching
                // counts as crossing.
                if (side(a, b, p) * side(a, b, q) <= 0 && side(p, q, a) * side(p, q, b) <= 0)
                {
                    return true;
                }
            }
            return false;
        }

        static double side(double[] a, double[] b, double[] p)
        {
            // Sign of the cross product of a→b and a→p with lon as x and lat as y: +1 when p is
            // counter-clockwise of a→b, -1 when clockwise, 0 when collinear.
            return Math.Sign((b[0] - a[0]) * (p[1] - a[1]) - (b[1] - a[1]) * (p[0] - a[0]));
        }

        protected SKPath makePath(MapView view, bool close)
        {
            SKPath path = new SKPath();
            for (int i = 0; i < coords.Length; i++)
            {
                // Vertices go through view.scale into integer canvas coordinates; close adds the
                // edge back to the first vertex, which areas need because their ring is stored
                // unclosed.
                view.scale(coords[i][0], coords[i][1], out int x, out int y);
                if (i == 0) path.MoveTo(x, y);
                else path.LineTo(x, y);
            }
            if (close) path.Close();
            return path;
        }

        public abstract void draw(MapView view, SKCanvas canvas, SKPaint paint);

        public void highlight(MapView view, SKCanvas canvas)
        {
            SKPaint paint = new SKPaint();
            paint.Color = SKColors.Yellow;
            paint.IsStroke = true;
            // Draws through the subclass's draw with a yellow stroke 6 units wide times
            // scaleFactor; because the paint is a stroke, AreaEnt.draw skips its fill and a point
            // is drawn as a ring.
            paint.StrokeWidth = (float)(6 * view.scaleFactor);
            paint.IsAntialias = true;
            draw(view, canvas, paint);
        }

        /// <summary>
        /// Metres between two [lon, lat] vertices (haversine).
        /// </summary>
        public static double distance(double[] a, double[] b)
        {
            double r = Math.PI / 180.0;
            double dlat = (b[1] - a[1]) * r, dlon = (b[0] - a[0]) * r;
            double h = Math.Pow(Math.Sin(dlat / 2), 2) + Math.Cos(a[1] * r) * Math.Cos(b[1] * r) * Math.Pow(Math.Sin(dlon / 2), 2);
            // 6371008.8 is the mean earth radius in metres; e.g. one degree of latitude along a
            // meridian gives 6371008.8 × π/180 ≈ 111,195 m.
            return 2 * 6371008.8 * Math.Asin(Math.Sqrt(h));
        }
    }

    /// <summary>
    /// A point feature (symbol), type 'S'.
    /// </summary>
    public class PointEnt : PtsEnt
    {
        /// <summary>
        /// Takes lat first but stores the vertex as [lon, lat], like the other entities.
        /// </summary>
        public PointEnt(double lat, double lon) : base(new[] { new[] { lon, lat } }) { }
        public override char entType { get { return 'S'; } }

        public override void draw(MapView view, SKCanvas canvas, SKPaint paint)
        {
            view.scale(coords[0][0], coords[0][1], out int x, out int y);
            // Radius 7 times scaleFactor, filled or ringed as the given paint says.
            canvas.DrawCircle(x, y, (float)(7 * view.scaleFactor), paint);
        }
    }

    /// <summary>
    /// A line feature, type 'P'.
    /// </summary>
    public class PolyEnt : PtsEnt
    {
        public PolyEnt(double[][] pts) : base(pts) { }
        public override char entType { get { return 'P'; } }

        public override void draw(MapView view, SKCanvas canvas, SKPaint paint)
        {
            // Works on a clone because Layer.Draw shares one paint over all its features, and
            // setting IsStroke on that paint would stop later areas from being filled.
            SKPaint p = paint.Clone();
            p.IsStroke = true;
            canvas.DrawPath(makePath(view, false), p);
        }

        /// <summary>
        /// Length in metres.
        /// </summary>
        public double GetLength()
        {
            // Sums the haversine lengths of consecutive segments; fewer than two vertices give 0.
            double len = 0;
            for (int i = 1; i < coords.Length; i++)
            {
                len += distance(coords[i - 1], coords[i]);
            }
            return len;
        }
    }

    /// <summary>
    /// An area feature, type 'G': one ring, not closed.
    /// </summary>
    public class AreaEnt : PtsEnt
    {
        public AreaEnt(double[][] pts) : base(pts) { }
        public override char entType { get { return 'G'; } }

        public override bool overlaps(LatLonBox rect)
        {
            // A tap box inside the ring overlaps too.
            double x = (rect.min.lon + rect.max.lon) / 2, y = (rect.min.lat + rect.max.lat) / 2;
            bool inside = false;
            // Even-odd ray cast from the box centre toward increasing lon: j starts at the last
            // vertex so the closing edge counts, and each edge straddling y whose crossing lies
            // east of x flips inside. The straddle test guarantees the two latitudes differ, so
            // the division never divides by zero.
            for (int i = 0, j = coords.Length - 1; i < coords.Length; j = i++)
            {
                if ((coords[i][1] > y) != (coords[j][1] > y) &&
                    x < (coords[j][0] - coords[i][0]) * (y - coords[i][1]) / (coords[j][1] - coords[i][1]) + coords[i][0])
                {
                    inside = !inside;
                }
            }
            return inside || base.overlaps(rect);
        }

        public override void draw(MapView view, SKCanvas canvas, SKPaint paint)
        {
            SKPath path = makePath(view, true);
            // Only a fill paint gets the translucent fill, alpha 70 of 255; a stroke paint such as
            // the highlight's draws the outline alone.
            if (!paint.IsStroke)
            {
                SKPaint fill = paint.Clone();
                fill.Color = paint.Color.WithAlpha(70);
                canvas.DrawPath(path, fill);
            }
            SKPaint p = paint.Clone();
            p.IsStroke = true;
            canvas.DrawPath(path, p);
        }

        /// <summary>
        /// Area in square metres, from the ring projected on a plane at its first vertex.
        /// </summary>
        public double GetArea()
        {
            double mPerDeg = 6371008.8 * Math.PI / 180.0;
            double cos = Math.Cos(coords[0][1] * Math.PI / 180.0);
            double sum = 0;
            for (int i = 0, j = coords.Length - 1; i < coords.Length; j = i++)
            {
                // Shoelace formula with longitudes shrunk by the cosine of the first vertex's
                // latitude; Abs makes the winding direction irrelevant. E.g. a 0.001° square at
                // 60° lat: 0.0005 × 0.001 = 5e-7 square degrees × 111,195² ≈ 6,182 m².
                sum += (coords[j][0] * cos) * coords[i][1] - (coords[i][0] * cos) * coords[j][1];
            }
            return Math.Abs(sum) / 2 * mPerDeg * mPerDeg;
        }

        /// <summary>
        /// Perimeter in metres, closing edge included.
        /// </summary>
        public double GetPerimeter()
        {
            double len = 0;
            // j trails i and starts at the last vertex, so the closing edge from the last vertex
            // back to the first is added exactly once.
            for (int i = 0, j = coords.Length - 1; i < coords.Length; j = i++)
            {
                len += distance(coords[j], coords[i]);
            }
            return len;
        }
    }
}
