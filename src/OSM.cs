namespace NorvoRo
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Text;
    using SkiaSharp;

    /// <summary>
    /// Handles file names and file operations for Open Street Map tiles.
    /// </summary>
    public class OSM
    {
        string m_dir;
        public bool m_hasMissingBigTiles;
        public bool m_hasMissingSmallTiles;
        private double m_smallTileScale;

        /// <summary>
        /// All tiles live flat in one directory under local application data; the size and delete
        /// methods only list top-level files there, so nothing may be stored in subfolders.
        /// </summary>
        public OSM() 
        {
             // Users home directory.
            string home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Directory.CreateDirectory does nothing if the folder already exists, so constructing
            // this class repeatedly is harmless.
            m_dir = Path.Combine(home, "OSM");

            // Create data directory if not present.
            Directory.CreateDirectory(m_dir);

            // Initalize scale to zoom 12, which is the lowest zoom for small tiles.
            m_smallTileScale = MapView.CalculateScalePerZoom(12);
        }

        /// <summary>
        /// Returns true if view is zoomed enough to display small tiles.
        /// </summary>
        /// <param name="view"></param>
        /// <returns></returns>
        public bool isSmallTileScale(MapView view)
        {
            // Strictly greater: at exactly the zoom-12 scale small tiles are not yet shown. Draw
            // and getMissingTilesNear use the same test, so drawing and download requests stay in
            // step.
            if (view.yscale > m_smallTileScale)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Get the number of bytes of OSM data stored on disk.
        /// </summary>
        /// <returns></returns>
        public long getOsmStorageSize()
        {
            // Counts only file lengths in the tile directory itself, not subdirectories; returns 0
            // for an empty cache.
            string[] filenames = Directory.GetFiles(m_dir);
            long sum = 0;
            foreach (string filename in filenames)
            {
                FileInfo fi = new FileInfo(filename);
                sum += fi.Length;
            }
            return sum;
        }

        /// <summary>
        /// Removes every file in the tile directory, not only .ovt tiles. A file locked by another
        /// reader makes File.Delete throw and stops the loop part way.
        /// </summary>
        public void deleteOsmCache()
        {
            // Delete all files in the OSM cache.
            string[] names = Directory.GetFiles(m_dir);
            foreach (string name in names)
            {
                File.Delete(name);
            }
        }

        /// <summary>
        /// Draw all OSM tiles on the given canvas. The tiles loaded are those required to fill
        /// the usable part of the map view canvas.
        /// First the large tiles are displayed, then the small tiles if view is zoomed far enough in.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="canvas"></param>
        public void Draw(MapView view, SKCanvas canvas)
        {
            LatLon min;
            LatLon max;
            string tileFileName;
            double tilelonspan, tilelatspan;
            int xminview, yminview, ymaxview, xmaxview;
            SKPaint paint = null;
            LatLonBox viewBox;

            // Reset on every draw so the flags describe only the current view; callers read them
            // after Draw returns.
            m_hasMissingBigTiles = false;
            m_hasMissingSmallTiles = false;

            viewBox = view.GetExtents();

            // Outline the loaded big tiles with a tan color.
            paint = new SKPaint();
            paint.Style = SKPaintStyle.Stroke;
            // The outline is drawn before the tile content, so tile roads and labels paint over
            // the border.
            paint.Color = SKColor.Parse("B8B4B0");

            // Big tile size.
            tilelonspan = 3;
            tilelatspan = 3;

            // First pass - display big tiles.
            // Get south/west corner big tile coordindates and north/east bog tile coordinates for area to display.
            min = getBigTileAt(viewBox.min);
            // viewBox.min is the south-west corner and max the north-east, so both loops run
            // upward; if min exceeded max no tiles would be drawn.
            max = getBigTileAt(viewBox.max);

            // Loop bounds are inclusive because max is the south-west corner of the tile holding
            // the view's north-east point, so that tile must be visited too.
            for (double lon = min.lon; lon <= max.lon; lon += tilelonspan)
            {
                for (double lat = min.lat; lat <= max.lat; lat += tilelatspan)
                {
                    tileFileName = getTilePath(tilelonspan, lat, lon);
                    if (!File.Exists(tileFileName))
                    {
                        // Missing big tiles are only reported above scale 50, so a far zoomed-out
                        // view does not request downloads for large areas.
                        if (view.yscale > 50.0)
                        {
                            m_hasMissingBigTiles = true;
                        }
                    }
                    else
                   {
                        if (view.yscale > 50.0)
                        {
                            // The south-west corner maps to the bottom-left pixel, so the tile's
                            // north edge gives the smaller screen y; y values come from opposite
                            // corners for that reason.
                            view.scale(lon, lat, out xminview, out ymaxview);
                            view.scale(lon + tilelonspan, lat + tilelatspan, out xmaxview, out yminview);
                            canvas.DrawRect(xminview, yminview, xmaxview - xminview, ymaxview - yminview, paint);
                        }

                        // Big tile content is drawn at every zoom level, even below scale 50 where
                        // no outline is drawn.
                        drawTile(tileFileName, view, canvas);
                    }
                }
            }

            // Second pass - show small tiles if we are zoomed enough - corresponds to zoom 12.
            if (view.yscale > m_smallTileScale)
            {
                // Small tiles are filled with an opaque colour before drawing, which hides the big
                // tile content below them, so streets are not drawn twice.
                paint = new SKPaint();
                paint.Style = SKPaintStyle.Fill;

                paint.Color = SKColor.Parse("B0A090");

                // Small tile size.
                tilelonspan = 0.3;
                // Repeated additions of 0.3 collect floating-point error; getTilePath rounds to
                // tenths of a degree, so file names still come out right, and the loops end half a
                // tile past max so the last column and row are not lost to that error.
                tilelatspan = 0.3;

                // Get south/west corner small tile coordindates and north/east bog tile coordinates for area to display.
                min = getStreetTileAt(viewBox.min);
                max = getStreetTileAt(viewBox.max);

                // Inclusive bounds for the same reason as the big-tile loop.
                for (double lon = min.lon; lon < max.lon + tilelonspan / 2; lon += tilelonspan)
                {
                    for (double lat = min.lat; lat < max.lat + tilelatspan / 2; lat += tilelatspan)
                    {
                        // Display local small tile.
                        tileFileName = getTilePath(tilelonspan, lat, lon);
                        if (!File.Exists(tileFileName))
                        {
                            m_hasMissingSmallTiles = true;
                        }
                        else
                        {
                            view.scale(lon, lat, out xminview, out ymaxview);
                            view.scale(lon + tilelonspan, lat + tilelatspan, out xmaxview, out yminview);
                            canvas.DrawRect(xminview, yminview, xmaxview - xminview, ymaxview - yminview, paint);                            

                            drawTile(tileFileName, view, canvas);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tile layout: int32 record-start offset, int16 version (must be 2), int32 xmin, int32
        /// ymin, int32 scalefactor, then records of a 1-byte type and an int32 length, until the
        /// file ends or a record has type 0 or length 0.
        /// </summary>
        private void drawTile(string tileFileName, MapView view, SKCanvas canvas)
        {         
            int offset;
            long fileLen;
            int dataLen;
            int path;
            char type;
            char clsHigh;
            byte clsLow;
            // '.' with 0 never matches a real class pair, so the first path record always sets up
            // the pen.
            char clsHighLast = '.';
            byte clsLowLast = 0;
            string name;
            int namelen;
            int palat, palong;
            int pathPointCount = 0;
            bool inView;
            SKPaint pen = null;
            SKPath skPath;
            SKPoint skPointLast = new SKPoint();
            SKPoint skPoint = new SKPoint();
            SKPaint textPen, haloPen;
            int zoom;
            int minHighwayCls;
            int minPlaceCls;

            // Label paint.
            pen = new SKPaint();
            pen.Style = SKPaintStyle.Stroke;
            pen.StrokeWidth = 18.0f;
            pen.StrokeCap = SKStrokeCap.Round;
            pen.Color = SKColors.White;

            textPen = new SKPaint();
            textPen.Color = SKColors.Black;
            // Text size is cut down to a whole number of pixels, e.g. scaleFactor 1.5 gives size
            // 24.
            textPen.TextSize = (int)(16.0 * view.scaleFactor);
            textPen.Style = SKPaintStyle.Fill;
            textPen.TextAlign = SKTextAlign.Center;
            textPen.Typeface = SKTypeface.FromFamilyName("Arial");

            // The halo is a copy of the text paint drawn as a semi-transparent white stroke,
            // keeping labels readable over roads.
            haloPen = textPen.Clone();
            haloPen.Color = SKColor.Parse("#88ffffff");
            haloPen.IsStroke = true;
            haloPen.StrokeWidth = (float)(3.0 * view.scaleFactor);

            // Get map zoom level corresponding to view scale.
            zoom = MapView.CalculateZoomPerScale(view.yscale);

            // Set min road class per zoom - no roads are displayed at all zooms lower than 7.
            // Class values grow larger as road importance and size grows smaller.
            minHighwayCls = getMinHighwayClsPerZoom(zoom);
            minPlaceCls = getMinPlaceClsPerZoom(zoom);

            // Read in tile.
            byte[] data = File.ReadAllBytes(tileFileName);

            fileLen = data.Length;

            // First 25 bytes of tile are the file header, version number is 2.
            if (fileLen < 25)
            {
                return;
            }

            int pos = 0;
            offset = BitConverter.ToInt32(data, pos);
            pos += 4;
            short version = BitConverter.ToInt16(data, pos);
            pos += 2;
            // Any other version, or an offset that would point back into the header, is skipped
            // without drawing anything.
            if (version != 2 || offset < 24)
            {
                return;
            }

            int xmin = BitConverter.ToInt32(data, pos);
            pos += 4;
            int ymin = BitConverter.ToInt32(data, pos);
            pos += 4;
            int scalefactor = BitConverter.ToInt32(data, pos);
            pos += 4;

            // Anything between the header fields and offset is skipped.
            pos = offset;

            while (pos + 5 <= fileLen)
            {
                type = (char)data[pos];
                pos++;
                dataLen = BitConverter.ToInt32(data, pos);
                pos += 4;
                // A type 0 or length 0 record ends the record list even if more bytes follow, and
                // a record running past the end of a truncated file ends it too.
                if (type == 0 || dataLen == 0 || pos + dataLen > fileLen)
                {
                    break;
                }

                if (type == 'T')
                {
                    clsHigh = (char)data[pos];
                    pos++;
                    clsLow = data[pos];
                    pos++;

                    // Punkt show/don't show logic.
                    if (clsLow < minPlaceCls)
                    {
                        // dataLen counts the two class bytes already read, so this skips exactly
                        // to the next record.
                        pos += dataLen - 2;
                        continue;
                    }

                    // Name.
                    name = readName(data, ref pos, out namelen);

                    // Single point data.
                    palong = xmin + (BitConverter.ToUInt16(data, pos) * scalefactor);
                    pos += 2;
                    palat = ymin + (BitConverter.ToUInt16(data, pos) * scalefactor);
                    pos += 2;

                    // Display name.
                    view.scale(palong, palat, ref skPoint);
                    // The 100-pixel margin keeps labels whose anchor lies just off screen, so
                    // half-visible text still shows.
                    if (skPoint.X > -100 && skPoint.X < view.deviceWidth + 100 && skPoint.Y > -100 && skPoint.Y < (view.deviceHeight + 100))
                    {
                        Layer.drawLabel(canvas, name, textPen, haloPen, (int)skPoint.X, (int)skPoint.Y, 0.0);
                    }
                    continue;
                }
                else if (type == 'P')
                {
                    clsHigh = (char)data[pos];
                    pos++;
                    clsLow = data[pos];
                    pos++;

                    // Highway show/don't show logic.
                    if (clsHigh == 'h' && clsLow < minHighwayCls)
                    {
                        pos += dataLen - 2;
                        continue;
                    }

                    // Get name.
                    name = readName(data, ref pos, out namelen);

                    // Each point takes 4 bytes, so the point count is the record length less the
                    // class bytes and the name bytes (1-byte length plus characters), divided by
                    // 4.
                    pathPointCount = (dataLen - 2 - namelen) / 4;
                    if (pathPointCount == 0)
                    {
                        // pos is already past the name, and with no points the record has no
                        // further bytes, so continuing here keeps pos in step.
                        continue;
                    }

                    skPath = null;
                    inView = false;

                    for (path = 0; path < pathPointCount; path++)
                    {
                        // Get next path point.
                        palong = xmin + (BitConverter.ToUInt16(data, pos) * scalefactor);
                        pos += 2;
                        palat = ymin + (BitConverter.ToUInt16(data, pos) * scalefactor);
                        pos += 2;

                        // Convert osm file geographic coordinates to view screen pixels.
                        skPointLast = skPoint;
                        view.scale(palong, palat, ref skPoint);
                        if (path == 0)
                        {
                            skPointLast = skPoint;
                        }

                        // If any segment of the line (the box of its two ends) is someplace on the screen;
                        // a segment crossing the screen with both ends off it counts too.
                        // Need the 100 pixel padding so that text labels centered in the lines don't disappear when the line points
                        // both move off the screen.
                        if (Math.Max(skPoint.X, skPointLast.X) > -100 && Math.Min(skPoint.X, skPointLast.X) < view.deviceWidth + 100 && Math.Max(skPoint.Y, skPointLast.Y) > -100 && Math.Min(skPoint.Y, skPointLast.Y) < (view.deviceHeight + 100))
                        {
                            inView = true;
                        }

                        // After the first on-screen segment every later point is added, even off
                        // screen, so a line leaving the view still draws to its end.
                        if (inView == true)
                        {
                            if (skPath == null)
                            {
                                skPath = new SKPath();
                                if (path > 0)
                                {
                                    // Starting from the previous off-screen point makes the line
                                    // run in from the screen edge instead of starting at the first
                                    // visible point.
                                    skPath.MoveTo(skPointLast);
                                }
                            }

                            if (path == 0)
                            {
                                // Draw path start point.
                                skPath.MoveTo(skPoint);
                            }
                            else
                            {
                                skPath.LineTo(skPoint);
                            }
                        }
                    }

                    if (skPath == null)
                    {
                        continue;
                    }

                    // Set pen for given line type.
                    if (clsHigh != clsHighLast || clsLow != clsLowLast)
                    {
                        clsHighLast = clsHigh;
                        clsLowLast = clsLow;
                        getPenPaint(clsHigh, clsLow, zoom, view.dpi, ref pen);
                    }

                    canvas.DrawPath(skPath, pen);
                    continue;
                }

                // Unknown record types are skipped whole by their length, so new types in a tile
                // do not break reading.
                pos += dataLen;
            }
        }

        private void drawTileThinned(string tileFileName, MapView view, SKCanvas canvas)
        {
            bool inView;
            BinaryReader reader;
            long fileLen;
            int offset;
            int dataLen;
            int path;
            char type;
            char clsHigh;
            byte clsLow;
            char clsHighLast = '.';
            byte clsLowLast = 0;
            string name;
            int namelen;
            int palat, palong;
            int pathPointCount = 0;
            SKPaint pen = null;
            SKPath skPath;
            SKPoint skPointLast = new SKPoint();
            SKPoint skPoint = new SKPoint();
            SKPaint textPen, haloPen;
            float dpiFactor;
            int minx;
            int miny;
            int zoom;
            int minHighwayCls;
            int minPlaceCls;

            // Integer dpi values are divided as doubles here, e.g. dpi 160 gives factor 1.6.
            dpiFactor = (float)(view.dpi / 100);

            // minx/miny turn 10 device-scaled pixels into map units; points closer than this to
            // the last added point are dropped to thin lines.
            minx = (int)(10.0 * dpiFactor / view.ixscale);
            miny = (int)(10.0 * dpiFactor / view.iyscale);

            // Label paint.
            pen = new SKPaint();
            pen.Style = SKPaintStyle.Stroke;
            pen.StrokeWidth = 18.0f;
            pen.StrokeCap = (SKStrokeCap.Round);
            pen.Color = SKColors.White;

            textPen = new SKPaint();
            textPen.Color = SKColors.Black;
            textPen.TextSize = (int)(16.0 * view.scaleFactor);
            textPen.Style = (SKPaintStyle.Fill);
            textPen.TextAlign = (SKTextAlign.Center);
            textPen.Typeface = SKTypeface.FromFamilyName("Arial");

            haloPen = textPen.Clone();
            haloPen.Color = SKColor.Parse("#88ffffff");
            haloPen.IsStroke = true;
            haloPen.StrokeWidth = (float)(3.0 * view.scaleFactor);

            // Get map zoom level corresponding to view scale.
            zoom = MapView.CalculateZoomPerScale(view.yscale);

            // Set min road class per zoom - no roads are displayed at all zooms lower than 7.
            // Class values grow larger as road importance and size grows smaller.
            minHighwayCls = getMinHighwayClsPerZoom(zoom);
            minPlaceCls = getMinPlaceClsPerZoom(zoom);

            // Read in tile.
            reader = openTileReader(tileFileName);
            if (reader == null)
            {
                return;
            }

            fileLen = reader.BaseStream.Length;

            // First 25 bytes of tile are the file header, version number is 2.
            if (fileLen < 25)
            {
                reader.Close();
                return;
            }

            offset = reader.ReadInt32();
            // The version is read and checked before offset is checked, so both fields are used up
            // in order before the range test.
            if (reader.ReadInt16() != 2)
            {
                reader.Close();
                return;
            }

            if (offset < 24)
            {
                reader.Close();
                return;
            }

            int xmin = reader.ReadInt32();
            int ymin = reader.ReadInt32();
            int scalefactor = reader.ReadInt32();

            reader.BaseStream.Position = offset;

            while (reader.BaseStream.Position + 5 <= fileLen)
            {
                type = reader.ReadChar();
                dataLen = reader.ReadInt32();
                if (type == 0 || dataLen == 0 || reader.BaseStream.Position + dataLen > fileLen)
                {
                    break;
                }

                if (type == 'T')
                {
                    clsHigh = reader.ReadChar();
                    clsLow = reader.ReadByte();

                    // Punkt show/don't show logic.
                    if (clsLow < minPlaceCls)
                    {
                        reader.BaseStream.Seek(dataLen - 2, SeekOrigin.Current);
                        continue;
                    }

                    // Name.
                    name = readName(reader, out namelen);

                    // Single point data.
                    palong = xmin + (reader.ReadUInt16() * scalefactor);
                    palat = ymin + (reader.ReadUInt16() * scalefactor);

                    // Display name.
                    view.scale(palong, palat, ref skPoint);
                    if (skPoint.X > -100 && skPoint.X < view.deviceWidth + 100 && skPoint.Y > -100 && skPoint.Y < (view.deviceHeight + 100))
                    {
                        Layer.drawLabel(canvas, name, textPen, haloPen, (int)skPoint.X, (int)skPoint.Y, 0.0);
                    }
                    continue;
                }
                else if (type == 'P')
                {
                    clsHigh = reader.ReadChar();
                    clsLow = reader.ReadByte();

                    // Highway show/don't show logic.
                    if (clsHigh == 'h' && clsLow < minHighwayCls)
                    {
                        reader.BaseStream.Seek(dataLen - 2, SeekOrigin.Current);
                        continue;
                    }

                    // Get name.
                    name = readName(reader, out namelen);

                    pathPointCount = (dataLen - 2 - namelen) / 4;
                    if (pathPointCount == 0)
                    {
                        continue;
                    }

                    skPath = null;
                    inView = false;

                    for (path = 0; path < pathPointCount; path++)
                    {
                        // Get next path point.
                        palong = xmin + (reader.ReadUInt16() * scalefactor);
                        palat = ymin + (reader.ReadUInt16() * scalefactor);

                        // Convert osm file geographic coordinates to view screen pixels.
                        skPointLast = skPoint;
                        view.scale(palong, palat, ref skPoint);
                        if (path == 0)
                        {
                            skPointLast = skPoint;
                        }

                        // If any segment of the line (the box of its two ends) is someplace on the screen;
                        // a segment crossing the screen with both ends off it counts too.
                        // Need the 100 pixel padding so that text labels centered in the lines don't disappear when the line points
                        // both move off the screen.
                        if (Math.Max(skPoint.X, skPointLast.X) > -100 && Math.Min(skPoint.X, skPointLast.X) < view.deviceWidth + 100 && Math.Max(skPoint.Y, skPointLast.Y) > -100 && Math.Min(skPoint.Y, skPointLast.Y) < (view.deviceHeight + 100))
                        {
                            inView = true;
                        }

                        if (inView == true)
                        {
                            if (skPath == null)
                            {
                                skPath = new SKPath();
                                if (path > 0)
                                {
                                    skPath.MoveTo(skPointLast);
                                }
                            }

                            // Reduced point count versions.
                            if (path == 0)
                            {
                                // Draw path start point.
                                skPath.MoveTo(skPoint);
                            }
                            else
                            {
                                // The last point is always kept, so a thinned line still ends at
                                // its real end.
                                if (path == (pathPointCount - 1) || skPath.PointCount <= 0
                                    || Math.Abs(skPoint.X - skPath.Points[skPath.PointCount - 1].X) >= minx
                                    || Math.Abs(skPoint.Y - skPath.Points[skPath.PointCount - 1].Y) >= miny)
                                {
                                    skPath.LineTo(skPoint);
                                }
                            }
                        }
                    }

                    if (skPath == null)
                    {
                        continue;
                    }

                    // Set pen for given line type.
                    if (clsHigh != clsHighLast || clsLow != clsLowLast)
                    {
                        clsHighLast = clsHigh;
                        clsLowLast = clsLow;
                        getPenPaint(clsHigh, clsLow, zoom, view.dpi, ref pen);
                    }

                    canvas.DrawPath(skPath, pen);
                    continue;
                }

                reader.ReadBytes(dataLen);
            }

            reader.Close();
        }

        /// <summary>
        /// Return minimum highway class to display for given map zoom level.
        /// While zooming out, these things disappear, zoom 7 is as low zoom as we will go.
        /// Class values grow larger as road importance and size grows smaller.
        /// </summary>
        /// <param name="zoom"></param>
        /// <returns></returns>
        private int getMinHighwayClsPerZoom(int zoom)
        {
            int minHighwayCls;

            // Below zoom 7 the limit 200 is above every class the pen table knows, so no roads are
            // drawn.
            if (zoom < 7)
            {
                return 200;
            }

            // Zooms above 20 are treated as 20, where all roads are shown.
            if (zoom > 20)
            {
                zoom = 20;
            }

            switch (zoom)
            {
                case 20:
                    minHighwayCls = 0;
                    break;
                case 19:
                    minHighwayCls = 0;
                    break;
                case 18:
                    minHighwayCls = 0;
                    break;
                case 17:
                    minHighwayCls = 20;
                    break;
                case 16:
                    minHighwayCls = 90;
                    break;
                case 15:
                    minHighwayCls = 90;
                    break;
                case 14:
                    minHighwayCls = 90;
                    break;
                case 13:
                    minHighwayCls = 110;
                    break;
                case 12:
                    minHighwayCls = 120;
                    break;
                case 11:
                    minHighwayCls = 120;
                    break;
                case 10:
                    minHighwayCls = 130;
                    break;
                case 9:
                    minHighwayCls = 130;
                    break;
                case 8:
                    minHighwayCls = 140;
                    break;
                case 7:
                    minHighwayCls = 140;
                    break;
                default:
                    // Very unlikly, should not get here.
                    minHighwayCls = 140;
                    break;
            }

            return minHighwayCls;
        }

        /// <summary>
        /// Return minimum point place class to display for given map zoom level.
        /// While zooming out, these things disappear, zoom 5 is as low zoom as we will go.
        /// Class values grow larger as importance and size drops.
        /// </summary>
        /// <param name="zoom"></param>
        /// <returns></returns>
        private int getMinPlaceClsPerZoom(int zoom)
        {
            int minptCls;

            // 250 hides almost all places, both zoomed far in (16 and above, where roads take
            // over) and far out (below 5).
            if (zoom >= 16)
            {
                minptCls = 250;
            }
            else if (zoom < 5)
            {
                minptCls = 250;
            }
            else if (zoom == 15)
            {
                minptCls = 0;
            }
            else if (zoom == 14)
            {
                minptCls = 2;
            }
            else if (zoom == 13)
            {
                minptCls = 3;
            }
            else if (zoom == 12)
            {
                minptCls = 4;
            }
            else if (zoom == 11)
            {
                minptCls = 5;
            }
            else if (zoom == 10)
            {
                minptCls = 6;
            }
            else if (zoom == 9)
            {
                minptCls = 8;
            }
            else if (zoom == 8)
            {
                minptCls = 10;
            }
            else if (zoom == 7)
            {
                minptCls = 12;
            }
            else if (zoom == 6)
            {
                minptCls = 16;
            }
            else if (zoom == 5)
            {
                minptCls = 99;
            }
            else
            {
                // Very unlikly, should not get here.
                minptCls = 15;
            }

            return minptCls;
        }

        /// <summary>
        /// The paint is changed in place and kept between records, so every branch must set every
        /// property that differs by class, PathEffect included.
        /// </summary>
        private void getPenPaint(char clsHigh, byte clsLow, int zoom, double dpi, ref SKPaint paint)
        {
            // At dpi 100 widths are in raw pixels; e.g. dpi 200 doubles every stroke and dash
            // length.
            float dpiFactor = (float)(dpi / 100);

            float[] dashValsFootway = new float[2] { dpiFactor * 5, dpiFactor * 2 };

            // 30 is livingstreet
            // 40 is residential
            // 50 is unclassified
            // 60 is service
            // 70 is track
            // 80 is road
            // 90 is tertiary_link
            // 100 is secondary_link
            // 110 is service_tertiary
            // 120 is tertiary
            // 130 is trunk_link
            // 140 is secondary
            // 150 is major, primary, motorway, motorway_link

            if (clsHigh == 'h')
            {
                switch (clsLow)
                {
                    case 10:
                        paint.StrokeWidth = dpiFactor * 1;
                        paint.Color = SKColors.Green;
                        paint.PathEffect = SKPathEffect.CreateDash(dashValsFootway, 0.0f);
                        break;
                    case 20:   // livingstreet
                    case 30:   // livingstreet
                    case 40:   // residential
                    case 50:   // unclassified
                    case 60:   // service
                    case 70:   // track
                        paint.StrokeWidth = dpiFactor * 1;
                        paint.Color = SKColor.Parse("c0c0c0");
                        paint.PathEffect = null;
                        break;
                    case 80: // road
                        paint.StrokeWidth = (float)(0.2 * dpiFactor * calcMajorRoadWidth(zoom, 1));
                        paint.Color = SKColor.Parse("f0f0f0");
                        paint.PathEffect = null;
                        break;
                    case 90: // tertiary_link
                        paint.StrokeWidth = (float)(0.4 * dpiFactor * calcMajorRoadWidth(zoom, 1));
                        paint.Color = SKColor.Parse("f0f0f0");
                        paint.PathEffect = null;
                        break;
                    case 100: // secondary_link
                        paint.StrokeWidth = (float)(0.4 * dpiFactor * calcMajorRoadWidth(zoom, 1));
                        paint.Color = SKColor.Parse("f0f0f0");
                        paint.PathEffect = null;
                        break;
                    case 110: // service_tertiary
                        paint.StrokeWidth = 0.75f * dpiFactor * calcMajorRoadWidth(zoom, 1);
                        paint.Color = SKColor.Parse("ffffdd");
                        paint.PathEffect = null;
                        break;
                    case 120: // tertiary
                        paint.StrokeWidth = dpiFactor * calcMajorRoadWidth(zoom, 1);
                        paint.Color = SKColor.Parse("ffffdd");
                        paint.PathEffect = null;
                        break;
                    case 130: // trunk_link
                        paint.StrokeWidth = dpiFactor * calcMajorRoadWidth(zoom, 2);
                        paint.Color = SKColor.Parse("ffffbb");
                        paint.PathEffect = null;
                        break;
                    case 140: // secondary
                    case 150: // primary, motorway, motorway link
                        paint.StrokeWidth = dpiFactor * calcMajorRoadWidth(zoom, 4);
                        paint.Color = SKColor.Parse("ffccaa");
                        paint.PathEffect = null;
                        break;
                    default:
                        paint.StrokeWidth = (float)(0.4 * dpiFactor * calcMajorRoadWidth(zoom, 1));
                        paint.Color = SKColors.Gray;
                        paint.PathEffect = null;
                        break;
                }
            }
            else if (clsHigh == 's') // Railway
            {
                paint.StrokeWidth = dpiFactor * 2;
                paint.Color = SKColors.DarkRed;
                paint.PathEffect = null;
            }
            else
            {
                paint.StrokeWidth = 2;
                paint.Color = SKColors.Black;
                paint.PathEffect = null;
            }
        }

        /// <summary>
        /// Width grows with the square of the zoom above 12, e.g. zoom 15 gives 4 + 9 = 13, never
        /// less than minWidth.
        /// </summary>
        private float calcMajorRoadWidth(int zoom, float minWidth)
        {
            if (zoom < 8)
            {
                return Math.Max(1, minWidth);
            }
            else if (zoom < 10)
            {
                return Math.Max(2, minWidth);
            }
            else if (zoom < 11)
            {
                return Math.Max(3, minWidth);
            }
            else if (zoom < 12)
            {
                return Math.Max(4, minWidth);
            }
            else
            {
                return (float)Math.Max(4 + Math.Pow(zoom - 12, 2), minWidth);
            }
        }

        /// <summary>
        /// Name layout: one length byte then that many single-byte characters, so names are at most
        /// 255 bytes; bytesRead includes the length byte.
        /// </summary>
        public string readName(BinaryReader reader, out int bytesRead)
        {
            int v = reader.ReadByte();
            char[] word = reader.ReadChars(v);
            bytesRead = v + 1;
            return new string(word);
        }

        /// <summary>
        /// Each byte is taken as its own char code, matching the ASCII reader, so bytes above 127
        /// map to Latin-1 code points.
        /// </summary>
        public string readName(byte[] bb, ref int offset, out int bytesRead)
        {
            int v = bb[offset];
            offset++;
            char[] word = new char[v];
            for (int i=0; i< v; i++)
            {
                word[i] = (char)bb[offset + i];
            }
            offset += v;
            bytesRead = v + 1;
            return new string(word);
        }

        /// <summary>
        /// Returns null instead of throwing if the file is gone or cannot be opened;
        /// FileShare.ReadWrite lets a download write the file while it is being read.
        /// </summary>
        public BinaryReader openTileReader(string path)
        {
            FileStream fs = null;

            if (!File.Exists(path))
            {
                return null;
            }

            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            catch (Exception)
            {
                return null;
            }

            if (fs == null)
            {
                return null;
            }

            // The caller owns the reader and must close it, which also closes the stream.
            return new BinaryReader(fs, Encoding.ASCII);
        }

        /// <summary>
        /// Get tiles that should be on disk for a view scale and rect.
        /// 6 or less big tiles will be returned, plus any missing small tiles.
        /// Returns an empty list if all tiles are on disk.
        /// </summary>
        /// <returns></returns>
        public ArrayList getMissingTilesNear(LatLonBox box, double scale)
        {
            LatLon min;
            LatLon max;
            string tileFileName;
            MissingTile mt;
            ArrayList al;
            double lon;
            double lat;
            double tilelonspan, tilelatspan;

            al = new ArrayList();

            // Big tiles are 3 degrees in size.
            tilelonspan = 3.0;
            tilelatspan = 3.0;

            // Shrink the geographic rect until 6 or less tiles are found.
            // Get south/west corner big tile coordindates and north/east big tile coordinates for area to check.
            min = getBigTileAt(box.min);
            max = getBigTileAt(box.max);
            // Each pass drops one tile column or row from both sides and scans again; once min
            // passes max no tiles are found and the loop ends.
            while (true)
            {
                // Find missing tiles.
                for (lon = min.lon; lon <= max.lon; lon += tilelonspan)
                {
                    for (lat = min.lat; lat <= max.lat; lat += tilelatspan)
                    {
                        tileFileName = getTilePath(tilelonspan, lat, lon);
                        if (!File.Exists(tileFileName))
                        {
                            mt = new MissingTile();
                            mt.size = (float)tilelonspan;
                            mt.lon = (float)lon;
                            mt.lat = (float)lat;
                            mt.localPath = tileFileName;
                            al.Add(mt);
                        }
                    }
                }

                // Only the big-tile list is limited to 6; missing small tiles added later are not
                // counted against it.
                if (al.Count <= 6)
                {
                    // Done, found 6 or less tile coords to return.
                    break;
                }

                // View area still too large, subdivide it.
                al.Clear();
                if (max.lon - min.lon > max.lat - min.lat)
                {
                    // Wide rect.
                    min.lon += tilelonspan;
                    max.lon -= tilelonspan;
                }
                else if (max.lat - min.lat > max.lon - min.lon)
                {
                    // Tall rect.
                    min.lat += tilelatspan;
                    max.lat -= tilelatspan;
                }
                else
                {
                    // Square rect.
                    min.lon += tilelonspan;
                    min.lat += tilelatspan;
                    max.lon -= tilelonspan;
                    max.lat -= tilelatspan;
                }
            }

            // Small tiles are checked over the whole box passed in, not the shrunk big-tile area.
            if (scale > m_smallTileScale)
            {
                // View is zoomed near enough to display small tiles.
                tilelonspan = 0.30;
                tilelatspan = 0.30;

                // Get south/west corner small tile coordindates and north/east small tile coordinates for area to display.
                min = getStreetTileAt(box.min);
                max = getStreetTileAt(box.max);

                // Half a tile past max, as in Draw, so drift from adding 0.3 loses no column or row.
                for (lon = min.lon; lon < max.lon + tilelonspan / 2; lon += tilelonspan)
                {
                    for (lat = min.lat; lat < max.lat + tilelatspan / 2; lat += tilelatspan)
                    {
                        // Find missing small tiles.
                        tileFileName = getTilePath(tilelonspan, lat, lon);
                        if (!File.Exists(tileFileName))
                        {
                            mt = new MissingTile();
                            mt.size = (float)tilelonspan;
                            mt.lon = (float)lon;
                            mt.lat = (float)lat;
                            mt.localPath = tileFileName;
                            al.Add(mt);
                        }
                    }
                }
            }

            return al;
        }

        /// <summary>
        /// Get a path to an osm tile file in our local data directory.
        /// </summary>
        /// <param name="size"></param>
        /// <param name="lat"></param>
        /// <param name="lon"></param>
        /// <returns></returns>
        public string getTilePath(double size, double lat, double lon)
        {
            // Sizes and corners are rounded to tenths of a degree, e.g. size 0.3 gives "03", lon
            // -122.4 gives 0576, lat 37.5 gives 1275, so t03_0576_1275.ovt.
            int isize = (int)((size * 10.0) + 0.5);

            // lat is between -90.0 and +90.0
            int ilon = (int)(((lon + 180.0) * 10.0) + 0.5);
            int ilat = (int)(((lat + 90.0) * 10.0) + 0.5);

            // isize(size) = tile size in tenths of degrees.
            // ilon = west corner of tile in tenths of degrees, offset by 180.
            // ilat = south corner of tile in tenths of degrees, offset by 90.

            return System.IO.Path.Combine(m_dir, "t" + isize.ToString("00") + "_" + ilon.ToString("0000") + "_" + ilat.ToString("0000") + ".ovt");
        }

        /// <summary>
        /// Round coordinate to the closest small tile that contains the coordinate.
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static LatLon getStreetTileAt(LatLon pt)
        {
            // Small tiles are 0.3 degrees in size, 1/10th of the big tiles.
            LatLon ll = new LatLon();

            // The 9000 offset keeps the value positive so integer division rounds down for
            // negative longitudes; e.g. lon -122.45 gives ti 2591 and -122.7.
            int ti = (int)((pt.lon * 10.0) + 9000.0) / 3;
            ll.lon = ((ti * 3) - 9000) / 10.0;

            // Latitude uses the same 9000 offset as longitude; it only needs to be positive.
            ti = (int)((pt.lat * 10.0) + 9000.0) / 3;
            ll.lat = ((ti * 3) - 9000) / 10.0;

            return ll;
        }

        /// <summary>
        /// Round coordinate to closes big tile that contains the coordinate.
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public static LatLon getBigTileAt(LatLon pt)
        {
            // Big tiles are 3x3 degrees in size.
            LatLon ll = new LatLon();

            // The 900 offset makes flooring work for negatives, e.g. lon -122.4 gives ti 259 and
            // corner -123.
            int ti = (int)(pt.lon + 900.0) / 3;
            ll.lon = (ti * 3) - 900;

            ti = (int)(pt.lat + 900.0) / 3;
            ll.lat = (ti * 3) - 900;

            return ll;
        }

    }
}
