/*
 * Tests the map model without the app running. They cover tile and world coordinate conversion,
 * how MapView scales, zooms and pans, tile naming for OSM and BackgroundTiles, entity length, area
 * and overlap, box growth, how FtrLayer merges pending edits, parsing helpers and zip extraction.
 * The assembly attribute turns off parallel runs for every test class here. Tests in these files
 * change process-wide environment variables, CultureInfo.CurrentCulture, the static dmApi.m_domain
 * and TestPhone's folders, so two tests running at once would see each other's settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using NorvoRo;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvoRo.Tests
{
    /// <summary>
    /// The rules the map screen rests on: tile maths, the view, entity measures and the edit store.
    /// </summary>
    public class ModelTests
    {
        [Fact]
        public void GeomRoundTripsAndFindsTiles()
        {
            // Lat/lon to world units and back must agree to nine decimal places.
            LatLon ll = Geom.WToLL(Geom.LLToW(new LatLon(45.42, -75.7)));
            Assert.Equal(45.42, ll.lat, 9);
            Assert.Equal(-75.7, ll.lon, 9);

            // At zoom 1 the world is two tiles by two. A point just north-east of 0, 0 falls in
            // the east tile (x 1) of the north row (y 0). Its pixel y above 255 puts it at the
            // bottom of a 256-pixel tile, so tile y grows southward.
            Geom.WToZtp(Geom.LLToW(new LatLon(0.0001, 0.0001)), 1, out int tx, out int ty, out SPoint px);
            Assert.Equal(1, tx);
            Assert.Equal(0, ty);
            Assert.True(px.y > 255);
            // The north-west corner of a tile is that tile's pixel 0, 0.
            Geom.WToZtp(Geom.ZtpToW(16, 18987, 23422), 16, out tx, out ty, out px);
            // Converting a tile's corner back must land on the same tile indices with pixel x 0.
            Assert.Equal(18987, tx);
            Assert.Equal(23422, ty);
            Assert.Equal(0, px.x, 6);
        }

        [Fact]
        public void MapViewScalesZoomsAndPans()
        {
            // For each whole zoom from 0 to 20, scale and zoom must be exact inverses.
            for (int z = 0; z <= 20; z++)
            {
                Assert.Equal(z, MapView.CalculateZoomPerScale(MapView.CalculateScalePerZoom(z)));
            }
            MapView view = new MapView(100);
            view.SetDeviceSize(480, 800);
            view.SetView(45.42, -75.7, 16);
            // The view's centre falls at the middle of the 480 by 800 device: 240, 400. scale
            // takes longitude first.
            view.scale(-75.7, 45.42, out int x, out int y);
            Assert.Equal((240, 400), (x, y));
            // .ovt integers, doubles and the box all agree.
            SKPoint pt = new SKPoint();
            // Tools.d2i gives the integer form that .ovt tiles store. The integer, double and box
            // overloads of scale must agree to the nearest pixel.
            view.scale(Tools.d2i(-75.69), Tools.d2i(45.425), ref pt);
            view.scale(-75.69, 45.425, out x, out y);
            Assert.Equal(x, pt.X, 0);
            Assert.Equal(y, pt.Y, 0);
            // GetExtents' min corner is the south-west one. Screen y grows downward, so min maps
            // to the bottom-left pixel, 0, 800.
            LatLonBox box = view.GetExtents();
            view.scale(box.min, out x, out y);
            Assert.Equal((0, 800), (x, y));

            // Zoom(2, 100, 100) doubles the scale about that pixel, so the point under it stays
            // put and the zoom goes from 16 to 17.
            LatLon under = view.unscale(100, 100);
            view.Zoom(2, 100, 100);
            view.scale(under, out x, out y);
            Assert.Equal((100, 100), (x, y));
            Assert.Equal(17, MapView.CalculateZoomPerScale(view.yscale));

            // Pan(50, -20) moves the content by those amounts: 100, 100 becomes 150, 80.
            view.Pan(50, -20);
            view.scale(under, out x, out y);
            Assert.Equal((150, 80), (x, y));

            // After ZoomTo the given point must be in view and the zoom must land at 18 or 19.
            view.ZoomTo(new LatLonBox(45.42, -75.7, 18), false);
            Assert.True(view.GetExtents().Contains(new LatLon(45.42, -75.7)));
            Assert.InRange(MapView.CalculateZoomPerScale(view.yscale), 18, 19);
        }

        [Fact]
        public void RasterTileCornersLineUpWithTheView()
        {
            MapView view = new MapView(100);
            view.SetDeviceSize(480, 800);
            view.SetView(45.42, -75.7, 16);
            LatLonBox box = view.GetExtents();
            // Finds the zoom-15 tile under the view's north-west corner.
            Geom.WToZtp(Geom.LLToW(new LatLon(box.max.lat, box.min.lon)), 15, out int tx, out int ty, out SPoint w);
            // The east edge of one tile is the west edge of the next one.
            view.scale(Geom.WToLL(Geom.ZtpToW(15, tx + 1, ty + 1)), out int xmax, out int ymin);
            view.scale(Geom.WToLL(Geom.ZtpToW(15, tx + 1, ty)), out int x2, out int y2);
            Assert.Equal(xmax, x2);
            // That edge must lie within 520 pixels of the view's centre.
            Assert.InRange(xmax - view.deviceWidth / 2, -520, 520);
        }

        [Fact]
        public void OsmTileNamesAndCorners()
        {
            OSM osm = new OSM();
            Assert.EndsWith("t03_0576_1275.ovt", osm.getTilePath(0.3, 37.5, -122.4));
            // Street tiles snap down to a 0.3-degree grid: longitude -75.7 becomes -75.9 (-253 ×
            // 0.3) and latitude 45.42 becomes 45.3 (151 × 0.3).
            LatLon small = OSM.getStreetTileAt(new LatLon(45.42, -75.7));
            Assert.Equal(-75.9, small.lon, 6);
            Assert.Equal(45.3, small.lat, 6);
            // Big tiles snap down to a 3-degree grid: -122.4 becomes -123 and 37.5 becomes 36.
            LatLon big = OSM.getBigTileAt(new LatLon(37.5, -122.4));
            Assert.Equal(-123, big.lon, 6);
            Assert.Equal(36, big.lat, 6);

            MapView view = new MapView(100);
            view.SetView(45.42, -75.7, 12);
            // The small-tile threshold lies above zoom 12 and at or below 12.5.
            Assert.False(osm.isSmallTileScale(view));
            view.SetView(45.42, -75.7, 12.5);
            Assert.True(osm.isSmallTileScale(view));
        }

        [Fact]
        public void BackgroundTileNamesSplitAtZoom17()
        {
            BackgroundTiles bt = new BackgroundTiles();
            // Below zoom 17 the file is a "Ba_" png. From 17 up it is a "Hy_" jpg, and the URL
            // path changes from basic to hybrid to match.
            Assert.EndsWith("Ba_16_1_2.png", bt.getFileName(16, 1, 2));
            Assert.EndsWith("Hy_17_1_2.jpg", bt.getFileName(17, 1, 2));
            bt.m_tileServer = "http://127.0.0.1:1";
            Assert.StartsWith("http://127.0.0.1:1/maps/basic/256/16/1/2.png?key=", bt.getTileUrl(16, 1, 2));
            Assert.StartsWith("http://127.0.0.1:1/maps/hybrid/256/17/1/2.jpg?key=", bt.getTileUrl(17, 1, 2));
        }

        [Fact]
        public void EntityMeasuresAndOverlaps()
        {
            // Coordinate pairs are longitude, latitude, as the overlap checks below show. One
            // degree along a meridian measures about 111.2 km.
            PolyEnt line = new PolyEnt(new[] { new[] { 0.0, 0.0 }, new[] { 0.0, 1.0 } });
            Assert.InRange(line.GetLength(), 111150, 111250);
            // The square is 0.001 degrees on a side at the equator, about 111.2 m. Its area is
            // about 111.2² ≈ 12365 m² and its perimeter about 4 × 111.2 ≈ 444.8 m.
            AreaEnt square = new AreaEnt(new[] { new[] { 0.0, 0.0 }, new[] { 0.001, 0.0 }, new[] { 0.001, 0.001 }, new[] { 0.0, 0.001 } });
            Assert.InRange(square.GetArea(), 12355, 12375);
            Assert.InRange(square.GetPerimeter(), 444.6, 445.2);

            LatLonBox box = new LatLonBox(new LatLon(0.4, -0.1), new LatLon(0.5, 0.1));
            // The line's ends lie at latitudes 0 and 1, both outside the box's 0.4 to 0.5. It
            // still overlaps, so segments are tested and not only vertices.
            Assert.True(line.overlaps(box));                       // crosses, no vertex inside
            Assert.False(new PolyEnt(new[] { new[] { 0.2, 0.0 }, new[] { 0.2, 1.0 } }).overlaps(box));
            // A box wholly inside the square, holding none of its vertices, must still count as
            // overlapping.
            Assert.True(square.overlaps(new LatLonBox(new LatLon(0.0004, 0.0004), new LatLon(0.0006, 0.0006))));
            Assert.False(new PointEnt(0.6, 0).overlaps(box));

            // JSON round trip: MakeEnt rebuilds an area as entity type 'G' carrying the given
            // feature id. The binary form is 1 + 4 + 4 × 8 = 37 bytes for this four-vertex shape.
            Ent back = FtrLayer.MakeEnt(JObject.Parse(square.getJson()), 5);
            Assert.Equal('G', back.entType);
            Assert.Equal(5, back.ftrId);
            Assert.Equal(square.getStringForm(), back.getStringForm());
            Assert.Equal(1 + 4 + 4 * 8, back.getBinaryForm().Length);
        }

        [Fact]
        public void BoxesGrowShrinkAndWiden()
        {
            LatLonBox box = new LatLonBox(new LatLon(10, 20), new LatLon(11, 20.02));
            // Expand takes a signed margin. A negative one shrinks the box, so a point 0.05 inside
            // the south edge drops out.
            Assert.False(box.Expand(-0.1).Contains(new LatLon(10.05, 20.01)));
            Assert.True(box.Expand(0.1).Contains(new LatLon(9.95, 20.01)));
            // ApplyMinWidth widens only the longitude span, from 0.02 to 0.1. The latitude span
            // stays 1.
            box.ApplyMinWidth(0.1);
            Assert.Equal(0.1, box.max.lon - box.min.lon, 9);
            Assert.Equal(1, box.max.lat - box.min.lat, 9);
        }

        [Fact]
        public void EditStoreMergesPendingEdits()
        {
            FtrLayer store = new FtrLayer();
            // Field names match without regard to case, so "status" replaces "Status". Values that
            // start with "{+}" are appended as separate entries.
            store.AddEdits(7, null, new List<FormEdit> { new FormEdit("Status", "Open"), new FormEdit("Notes", "{+}1/01/2026 demo\r\nfirst") }, false);
            store.AddEdits(7, null, new List<FormEdit> { new FormEdit("status", "Closed"), new FormEdit("Notes", "{+}1/02/2026 demo\r\nsecond") }, false);
            List<FormEdit> merged = store.GetFormEdits(7);
            // The replaced field moves to where the later edit was added, after the first note and
            // before the second, and each "{+}" note keeps its own place.
            Assert.Equal(new[] { "{+}1/01/2026 demo\r\nfirst", "Closed", "{+}1/02/2026 demo\r\nsecond" }, merged.ConvertAll(e => e.value));

            // New, unsaved features get negative ids, counting down from -1.
            PointEnt pt = new PointEnt(1, 2) { ftrId = store.NextNewFid() };
            Assert.Equal(-1, pt.ftrId);
            store.AddEdits(pt.ftrId, pt, new List<FormEdit> { new FormEdit("Name", "a"), new FormEdit("Notes", "{+}x") }, false);
            // With the final argument true, the new list replaces the feature's earlier edits,
            // leaving the single Name edit.
            store.AddEdits(pt.ftrId, pt, new List<FormEdit> { new FormEdit("Name", "b") }, true);
            Assert.Single(store.GetFormEdits(-1));
            Assert.Equal(-2, store.NextNewFid());
            // The stored feature keeps the entity it was added with, a point of type 'S'.
            Assert.Equal('S', store.GetAll().Find(f => f.fid == -1).ent.entType);
        }

        [Fact]
        public void HtmlColorsAndYearDatesParse()
        {
            CultureInfo was = CultureInfo.CurrentCulture;
            try
            {
                // Under a culture whose decimal mark is a comma, alpha 0.5 must still parse: 0.5 ×
                // 255 = 127.5, truncated to 127.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");      // comma decimals
                Assert.Equal(127, Tools.htmlToSKColor("rgba(32, 160, 32, 0.5)").Alpha);
            }
            finally
            {
                // Restored in finally so a failed assert leaves no changed culture behind for
                // later tests.
                CultureInfo.CurrentCulture = was;
            }
            // A bare four-digit year counts as a date.
            Assert.True(Tools.parseDateField("2015", out DateTime year));
            Assert.Equal(2015, year.Year);
            Assert.False(Tools.parseDateField("abcd", out year));
        }

        [Fact]
        public void UnzipMakesSubfoldersAndSkipsEntriesOutsideItsFolder()
        {
            // A fresh folder name per run keeps runs apart in the shared temp folder.
            string dir = Path.Combine(Path.GetTempPath(), "unzip" + Guid.NewGuid().ToString("N"));
            string zip = dir + ".zip";
            using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (StreamWriter w = new StreamWriter(a.CreateEntry("features.json").Open())) w.Write("[]");
                using (StreamWriter w = new StreamWriter(a.CreateEntry("../evil.txt").Open())) w.Write("x");
                // A folder entry plus a nested file whose parent folders exist only in its path.
                a.CreateEntry("docs/");
                using (StreamWriter w = new StreamWriter(a.CreateEntry("docs/a/b.txt").Open())) w.Write("b");
            }
            Assert.True(Tools.Unzip(zip, Path.Combine(dir, "out")));
            Assert.True(File.Exists(Path.Combine(dir, "out", "features.json")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(dir, "out", "docs", "a", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
            // A zip that does not exist makes Unzip return false.
            Assert.False(Tools.Unzip(zip + ".missing", dir));
        }
    }
}
