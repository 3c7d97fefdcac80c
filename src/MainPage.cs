/*
 * Builds the map screen and holds the session state: the open map, the view transform, GPS, and
 * the background and OSM tile sources. Gestures on the touch layout change the shared MapView and
 * repaint both canvases. Other changes go through queDelayedRedraw, which merges requests within
 * 300 ms into one repaint. Taps are sent either to a subscribed point-pick consumer or to a layer
 * hit test that opens the single feature form. The page also keeps at most one toolbar and one
 * full-screen form, with a back target. Opening or deleting a map saves the chosen map id in the
 * device settings.
 */
using System;
using System.Collections;
using System.IO;
using Xamarin.Forms;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Plugin.Connectivity;

namespace NorvoRo
{
    /// <summary>
    /// The map screen: map and overlay canvases under one touch surface, the menu, GPS and draw
    /// buttons, a tool bar, the feature form panel and the full screen forms.
    /// </summary>
    public class MainPage : ContentPage
    {
        /// <summary>
        /// Set in the constructor, so it refers to the most recently built page.
        /// </summary>
        public static MainPage Current;

        public DeviceSettings m_deviceSettings;
        /// <summary>
        /// Shared by painting, hit testing, GPS drawing and the canvas-size query, so a change here
        /// affects all of them.
        /// </summary>
        public MapView m_view;
        public GpsController m_gps;
        public BackgroundTiles m_mtc;
        public OSM m_osm;
        public Map m_map;
        public string lastDrawLayer;
        public MR.Gestures.AbsoluteLayout m_mapTouch;

        SKCanvasView m_mapCanvas;
        SKCanvasView m_overlayCanvas;
        AbsoluteLayout m_root;
        Label m_status;

        StackLayout m_menuForm;         // full screen form with title row and scrolling body
        Label m_menuTitle;
        ScrollView m_menuBody;
        FormNames m_backForm;
        FormNames m_mapListBack;

        StackLayout m_ftrPanel;         // feature form panel
        StackLayout m_ftrHeader;
        ScrollView m_ftrBody;
        FeatureForm m_ftrForm;

        StackLayout m_toolbarForm;
        Label m_toolbarTitle;
        AbsoluteLayout m_toolbarBar;
        iToolBar m_toolBar;

        /// <summary>
        /// While set, map taps go to this consumer instead of opening features.
        /// </summary>
        iPointPickConsumer m_pointPickConsumer;
        /// <summary>
        /// Entities highlighted above all layers; AddMarker keeps the list free of duplicates.
        /// </summary>
        ArrayList m_markers = new ArrayList();
        /// <summary>
        /// True while a redraw timer is pending, so further requests add no timer.
        /// </summary>
        bool m_redrawQueued;
        /// <summary>
        /// Key of the last view extents a tile fetch was started for; a repeat of that key is
        /// skipped.
        /// </summary>
        string m_osmRequestedView;

        public static void log(string mes)
        {
            // Each message is prefixed with the local time as HH:mm:ss and written to standard
            // error.
            Console.Error.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + mes);
        }

        public MainPage()
        {
            Current = this;
            m_deviceSettings = DeviceSettings.LoadFromFile();
            dmApi.initProduct();
            // A non-empty NORVORO_SERVER environment variable replaces the default server domain
            // before the ping.
            string server = Environment.GetEnvironmentVariable("NORVORO_SERVER");
            if (!String.IsNullOrEmpty(server))
            {
                dmApi.m_domain = server;
            }
            dmApi.pingAsync(m_deviceSettings, this);

            m_view = new MapView(100);
            buildPage();
            // Created after buildPage because it needs both canvases built there.
            m_gps = new GpsController(this, m_overlayCanvas, m_mapCanvas);
            m_mtc = new BackgroundTiles();
            m_osm = new OSM();

            // The form is forgotten only if it is the current one, so a replaced form that exits
            // late does not clear its successor.
            MessagingCenter.Subscribe<FeatureForm, FtrFormMessage>(this, "Exit", (form, msg) =>
            {
                if (form == m_ftrForm)
                {
                    m_ftrForm = null;
                }
                queDelayedRedraw();
            });

            // The last map is reopened only if its id is positive and its file still exists;
            // otherwise the map list opens with no back target.
            if (m_deviceSettings.mid > 0 && File.Exists(Map.GetMapPath(m_deviceSettings.mid)))
            {
                OpenMap(m_deviceSettings.mid);
            }
            else
            {
                DoMapList(FormNames.None);
            }
        }

        void buildPage()
        {
            m_root = new AbsoluteLayout();

            m_mapTouch = new MR.Gestures.AbsoluteLayout();
            m_mapCanvas = new SKCanvasView();
            m_mapCanvas.PaintSurface += mapPaint;
            m_overlayCanvas = new SKCanvasView();
            // The overlay takes no input, so gestures reach the touch layout that holds both
            // canvases.
            m_overlayCanvas.InputTransparent = true;
            m_overlayCanvas.PaintSurface += (s, e) =>
            {
                // The overlay is cleared to transparent on every paint, so only the GPS location
                // shows over the map canvas.
                e.Surface.Canvas.Clear(SKColors.Transparent);
                m_gps.DrawLocation(e.Surface.Canvas, m_view);
            };
            // Children added later draw on top, so the map canvas goes in first and the overlay
            // second.
            addFull(m_mapTouch, m_mapCanvas);
            addFull(m_mapTouch, m_overlayCanvas);
            addFull(m_root, m_mapTouch);
            m_mapTouch.Tapped += (s, e) => mapTapped(e.Center.X, e.Center.Y);
            m_mapTouch.Panning += (s, e) =>
            {
                // Gesture changes redraw at once through viewChanged rather than through the
                // delayed redraw.
                m_view.Pan(e.DeltaDistance.X, e.DeltaDistance.Y);
                viewChanged();
            };
            m_mapTouch.Pinching += (s, e) =>
            {
                m_view.Zoom(e.DeltaScale, e.Center.X, e.Center.Y);
                viewChanged();
            };

            // The three buttons sit on the right edge, 44 units square, at y 10, 60 and 110.
            addButton("btnMenu.png", 10, (s, e) => DoMainMenu());
            addButton("btnGps.png", 60, (s, e) => m_gps.GpsButtonClicked());
            addButton("btnDraw.png", 110, (s, e) =>
            {
                // With no map open the draw button does nothing.
                if (m_map != null)
                {
                    ShowToolBar(new DrawBar());
                }
            });

            m_status = new Label { BackgroundColor = Color.White, TextColor = Color.Black, IsVisible = false };
            // Absolute 5,5 position, width 80% of the page and height -1, so the height fits the
            // text.
            AbsoluteLayout.SetLayoutBounds(m_status, new Rectangle(5, 5, 0.8, -1));
            AbsoluteLayout.SetLayoutFlags(m_status, AbsoluteLayoutFlags.WidthProportional);
            m_root.Children.Add(m_status);

            // tool bar docked at the bottom
            m_toolbarTitle = new Label { TextColor = Color.White, HorizontalOptions = LayoutOptions.StartAndExpand };
            var closeBar = new MR.Gestures.Image { Source = "btnClose.png", HorizontalOptions = LayoutOptions.End };
            closeBar.Tapped += (s, e) => closeToolBar();
            m_toolbarBar = new AbsoluteLayout { HeightRequest = 60 };
            m_toolbarForm = new StackLayout { BackgroundColor = Color.FromHex("505050"), Spacing = 0, IsVisible = false };
            m_toolbarForm.Children.Add(new StackLayout { Orientation = StackOrientation.Horizontal, Children = { m_toolbarTitle, closeBar } });
            m_toolbarForm.Children.Add(m_toolbarBar);
            m_root.Children.Add(m_toolbarForm);
            positionToolbarForm();

            // feature form panel
            m_ftrHeader = new StackLayout { Orientation = StackOrientation.Horizontal, BackgroundColor = Color.FromHex("404040"), Padding = 4 };
            m_ftrBody = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };
            m_ftrPanel = new StackLayout { BackgroundColor = Color.White, Spacing = 0, IsVisible = false, Children = { m_ftrHeader, m_ftrBody } };
            // Before layout the page Width is not positive, so the panel gets the 480 width cap
            // here.
            AbsoluteLayout.SetLayoutBounds(m_ftrPanel, new Rectangle(0, 0, GetFtrFormWidth(), 1));
            AbsoluteLayout.SetLayoutFlags(m_ftrPanel, AbsoluteLayoutFlags.HeightProportional);
            m_root.Children.Add(m_ftrPanel);

            // full screen forms
            var back = new MR.Gestures.Image { Source = "btnBack.png" };
            back.Tapped += (s, e) => GoBack();
            m_menuTitle = new Label { TextColor = Color.White, FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)), HorizontalOptions = LayoutOptions.StartAndExpand };
            var titleRow = new StackLayout { Orientation = StackOrientation.Horizontal, BackgroundColor = Color.FromHex("6B5A4B"), Padding = 4, Children = { back, m_menuTitle } };
            m_menuBody = new ScrollView { VerticalOptions = LayoutOptions.FillAndExpand };
            m_menuForm = new StackLayout { BackgroundColor = Color.FromHex("BFA68F"), Spacing = 0, IsVisible = false, Children = { titleRow, m_menuBody } };
            // Added last, so the full-screen form covers the map, the buttons, the toolbar and the
            // feature panel.
            addFull(m_root, m_menuForm);

            Content = m_root;
        }

        static void addFull(AbsoluteLayout parent, View child)
        {
            // Proportional bounds 0,0,1,1 make the child fill its parent.
            AbsoluteLayout.SetLayoutBounds(child, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(child, AbsoluteLayoutFlags.All);
            parent.Children.Add(child);
        }

        void addButton(string image, double y, EventHandler<MR.Gestures.TapEventArgs> tapped)
        {
            var btn = new MR.Gestures.Image { Source = image, WidthRequest = 44, HeightRequest = 44 };
            btn.Tapped += tapped;
            // With X proportional, x = 1 puts the button's right edge on the page's right edge; y
            // and the size stay absolute.
            AbsoluteLayout.SetLayoutBounds(btn, new Rectangle(1, y, 44, 44));
            AbsoluteLayout.SetLayoutFlags(btn, AbsoluteLayoutFlags.XProportional);
            m_root.Children.Add(btn);
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Sets the view to page units; mapPaint later sets it again from the surface's pixel
            // size.
            m_view.SetDeviceSize((int)width, (int)height);
            queDelayedRedraw();
        }

        void mapPaint(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            // Draw order: background colour, background tiles, OSM, map layers in array order
            // (later layers on top), then markers.
            canvas.Clear(SKColor.Parse("E8E4DC"));
            m_view.SetDeviceSize(e.Info.Width, e.Info.Height);
            m_mtc.Draw(m_view, canvas, this);
            m_osm.Draw(m_view, canvas);
            if (m_osm.m_hasMissingBigTiles || m_osm.m_hasMissingSmallTiles)
            {
                // Missing OSM tiles start a fetch; fetchOsmTiles itself ignores repeats for the
                // same view.
                fetchOsmTiles();
            }
            if (m_map != null)
            {
                foreach (Layer layer in m_map.layers)
                {
                    layer.Draw(m_view, canvas);
                }
            }
            foreach (Ent ent in m_markers)
            {
                ent.highlight(m_view, canvas);
            }
        }

        /// <summary>
        /// Fetches the missing .ovt tiles of the view once, then redraws.
        /// </summary>
        async void fetchOsmTiles()
        {
            LatLonBox box = m_view.GetExtents();
            // The four extents are joined without separators at four decimals; for example, a min
            // lat of 45.123449 contributes "45.1234". Any pan that moves an extent beyond that
            // precision gives a new key.
            string viewKey = box.min.lat.ToString("0.0000") + box.min.lon.ToString("0.0000") + box.max.lat.ToString("0.0000") + box.max.lon.ToString("0.0000");
            if (viewKey == m_osmRequestedView || !CrossConnectivity.Current.IsConnected)
            {
                return;
            }
            // The key is recorded before any awaited call, so repaints during the download start
            // no second fetch. It stays set even when there are no tiles or the login fails, so
            // that view is not retried.
            m_osmRequestedView = viewKey;
            ArrayList tiles = m_osm.getMissingTilesNear(box, m_view.yscale);
            if (tiles.Count == 0)
            {
                return;
            }
            dmApi dm = new dmApi();
            if (!await dm.Open(m_deviceSettings.user, m_deviceSettings.pwd))
            {
                log("Basemap download: " + dm.LastError);
                return;
            }
            // The status label is shown only after a successful login and hidden again after the
            // download, whether it succeeded or failed.
            m_status.IsVisible = true;
            try
            {
                await dm.DownloadOsmTiles(tiles, m_status);
            }
            catch (Exception x)
            {
                // A failed download is only logged; the connection is still closed and a redraw
                // queued.
                log("Basemap download failed: " + x.Message);
            }
            dm.Close();
            m_status.IsVisible = false;
            queDelayedRedraw();
        }

        public void queDelayedRedraw()
        {
            if (m_redrawQueued)
            {
                return;
            }
            m_redrawQueued = true;
            // Calls made while a timer is pending add nothing, so many requests within 300 ms give
            // one invalidation of both canvases. Returning false makes the timer fire only once.
            Device.StartTimer(TimeSpan.FromMilliseconds(300), () =>
            {
                m_redrawQueued = false;
                m_mapCanvas.InvalidateSurface();
                m_overlayCanvas.InvalidateSurface();
                return false;
            });
        }

        void viewChanged()
        {
            // GPS is told of the new view before both canvases are invalidated.
            m_gps.OnViewChanged(m_view);
            m_mapCanvas.InvalidateSurface();
            m_overlayCanvas.InvalidateSurface();
        }

        void mapTapped(double x, double y)
        {
            LatLon ll = m_view.unscale(x, y);
            if (m_pointPickConsumer != null)
            {
                // A consumer returning false is dropped after this pick; either way the tap opens
                // no feature.
                if (!m_pointPickConsumer.PointPicked(ll.lat, ll.lon))
                {
                    m_pointPickConsumer = null;
                }
                return;
            }
            if (m_map == null)
            {
                return;
            }
            // Points win over lines and lines over areas; upper layers first.
            double tol = 12;
            // The search box is 24 pixels square around the tap. Screen y grows downward, so
            // (x-12, y+12) gives the south-west corner and (x+12, y-12) the north-east. A tap at
            // (100, 200) uses (88, 212) and (112, 188).
            LatLonBox box = new LatLonBox(m_view.unscale(x - tol, y + tol), m_view.unscale(x + tol, y - tol));
            // The type loop is outermost, so a match of an earlier type in any layer beats a later
            // type in any layer.
            foreach (char entType in "SPG")
            {
                for (int i = m_map.layers.Length - 1; i >= 0; i--)
                {
                    FeatureRec f = m_map.layers[i].FindFeature(box, entType);
                    if (f != null)
                    {
                        OpenFeatureForm(m_map.layers[i], f, f.ent, false);
                        return;
                    }
                }
            }
        }

        public void OpenFeatureForm(Layer layer, FeatureRec F, Ent E, bool newFtr)
        {
            if (m_ftrForm != null)
            {
                // Only one feature form exists at a time; the old one is closed before the new one
                // takes the shared panel.
                m_ftrForm.CloseForm();
            }
            m_ftrForm = new FeatureForm(this, m_ftrPanel, m_ftrHeader, m_ftrBody, layer, F, E, newFtr, "MainPage");
            m_ftrPanel.IsVisible = true;
        }

        /// <summary>
        /// Adds a point to a layer: with silent it is stored at once with the locked values,
        /// else the new feature form opens. useGpsState marks a point taken from the GPS fix.
        /// </summary>
        public void AddPointFeature(int lid, LatLon ll, bool silent, bool redraw, bool useGpsState)
        {
            Layer layer = Array.Find(m_map.layers, l => l.lid == lid);
            Ent ent = new PointEnt(ll.lat, ll.lon);
            // The new point takes the layer's next new feature id before either path runs.
            ent.ftrId = layer.m_ftrs.NextNewFid();
            if (useGpsState)
            {
                // Here the GPS flag only logs the current accuracy.
                log("GPS point, accuracy " + m_gps.uncertainty.ToString("0.0") + " m");
            }
            if (silent)
            {
                var edits = new System.Collections.Generic.List<FormEdit>();
                foreach (FieldDef fd in layer.m_sortedFields)
                {
                    // Only fields that have a previous value get an edit; the others are left out
                    // of the silent edit.
                    if (layer.getPreviousValue(fd.name, out string val))
                    {
                        edits.Add(new FormEdit(fd.name, val));
                    }
                }
                layer.ApplyNewFtrEdit(edits, ent);
            }
            else
            {
                OpenFeatureForm(layer, new FeatureRec() { fid = ent.ftrId, ent = ent }, ent, true);
            }
            // Callers adding many points can pass false and redraw once at the end.
            if (redraw)
            {
                queDelayedRedraw();
            }
        }

        public void AddMarker(Ent ent, bool redraw)
        {
            // A null entity or one already in the list is ignored; the redraw request still
            // applies.
            if (ent != null && !m_markers.Contains(ent))
            {
                m_markers.Add(ent);
            }
            if (redraw)
            {
                queDelayedRedraw();
            }
        }

        public void ClearMarker(Ent ent, bool redraw)
        {
            // Removing an entity that is not in the list does nothing.
            m_markers.Remove(ent);
            if (redraw)
            {
                queDelayedRedraw();
            }
        }

        public void SubscribeToPointPick(iPointPickConsumer consumer)
        {
            // Replaces any earlier consumer, so only one receives taps.
            m_pointPickConsumer = consumer;
        }

        /// <summary>
        /// Drops the point pick consumer and stops a running trace.
        /// </summary>
        public void CancelPointPickHandler()
        {
            m_pointPickConsumer = null;
            // Only a trace bar has a run to stop; other bars stay open.
            if (m_toolBar is TraceBar)
            {
                ((TraceBar)m_toolBar).Stop();
            }
        }

        public void ShowToolBar(iToolBar bar)
        {
            if (m_toolBar != null)
            {
                // The current bar is closed before the new one takes over the shared title and bar
                // views, which its ShowForm fills.
                m_toolBar.Close();
            }
            m_toolBar = bar;
            bar.ShowForm(this, m_toolbarForm, m_toolbarTitle, m_toolbarBar);
        }

        void closeToolBar()
        {
            if (m_toolBar != null)
            {
                m_toolBar.Close();
                m_toolBar = null;
            }
            // The form is hidden even when no bar was set.
            m_toolbarForm.IsVisible = false;
        }

        public void positionToolbarForm()
        {
            // With X, Y and width proportional, (0, 1, 1, 100) docks the form to the bottom at
            // full width and 100 units tall.
            AbsoluteLayout.SetLayoutBounds(m_toolbarForm, new Rectangle(0, 1, 1, 100));
            AbsoluteLayout.SetLayoutFlags(m_toolbarForm, AbsoluteLayoutFlags.XProportional | AbsoluteLayoutFlags.YProportional | AbsoluteLayoutFlags.WidthProportional);
        }

        public double GetFtrFormWidth()
        {
            // The width is capped at 480: a 360-wide page gives 360 and an 800-wide page gives
            // 480.
            return Width > 0 ? Math.Min(Width, 480) : 480;
        }

        public SKSize GetCanvasSize()
        {
            // Returns whatever size was set last on the view, either the page size from
            // OnSizeAllocated or the surface pixels from mapPaint.
            return new SKSize(m_view.deviceWidth, m_view.deviceHeight);
        }

        public void ShowFullScreenForm(string title, View headerItem, StackLayout form, FormNames backForm)
        {
            m_menuTitle.Text = title;
            if (m_menuBody.Content != form)
            {
                // Replacing a different form first hides all its elements; showing the same form
                // again keeps it visible.
                hideAll(m_menuBody.Content);
            }
            m_menuBody.Content = form;
            // GoBack uses this to choose between the map list, the main menu and closing the form.
            m_backForm = backForm;
            m_menuForm.IsVisible = true;
        }

        /// <summary>
        /// Hides the form and each of its elements, so status timers that watch a label stop.
        /// </summary>
        public void CloseMenuForm()
        {
            hideAll(m_menuBody.Content);
            m_menuForm.IsVisible = false;
            m_menuBody.Content = null;
            queDelayedRedraw();
        }

        static void hideAll(View view)
        {
            // Only Layout<View> containers such as StackLayout are descended into; other views, a
            // ScrollView among them, are hidden as a whole. A null view is tolerated.
            if (view is Layout<View>)
            {
                foreach (View child in ((Layout<View>)view).Children)
                {
                    hideAll(child);
                }
            }
            if (view != null)
            {
                view.IsVisible = false;
            }
        }

        public void GoBack()
        {
            if (m_backForm == FormNames.MapList)
            {
                // The map list reopens with the back target it was first given, so going back
                // through it still works.
                DoMapList(m_mapListBack);
            }
            else if (m_backForm == FormNames.MainMenu)
            {
                DoMainMenu();
            }
            else
            {
                CloseMenuForm();
            }
        }

        public void DoMapList(FormNames backForm)
        {
            m_mapListBack = backForm;
            new MapListForm().ShowForm(this, backForm);
        }

        public void DoMainMenu()
        {
            new MainMenuForm().ShowForm(this);
        }

        public void OpenMap(int mid)
        {
            // Loads the map with layer features. On failure an alert is shown and the current map
            // stays open.
            Map map = Map.loadFromFile(mid, true);
            if (map == null)
            {
                DisplayAlert("Open Map", "Map #" + mid + " could not be opened", "OK");
                return;
            }
            if (m_ftrForm != null)
            {
                m_ftrForm.CloseForm();
            }
            m_map = map;
            m_markers.Clear();
            // The view is centred on the map's saved latitude, longitude and zoom.
            m_view.SetView(map.map.lat, map.map.lon, map.map.zoom);
            m_deviceSettings.mid = mid;
            // The id is saved so the next start reopens this map.
            m_deviceSettings.SaveToFile();
            queDelayedRedraw();
        }

        public void DeleteMap(int mid)
        {
            // Loaded without features, only to find each layer's folder, which is deleted with its
            // contents before the map file.
            Map map = Map.loadFromFile(mid, false);
            if (map != null)
            {
                foreach (Layer layer in map.layers)
                {
                    Directory.Delete(Layer.GetLayerDir(layer.lid), true);
                }
            }
            File.Delete(Map.GetMapPath(mid));
            // Only when the deleted map is the open one are its form, toolbar, map and markers
            // dropped.
            if (m_map != null && m_map.map.mid == mid)
            {
                if (m_ftrForm != null)
                {
                    m_ftrForm.CloseForm();
                }
                closeToolBar();
                m_map = null;
                m_markers.Clear();
                queDelayedRedraw();
            }
            if (m_deviceSettings.mid == mid)
            {
                // Resetting the id to 0 makes the next start show the map list.
                m_deviceSettings.mid = 0;
                m_deviceSettings.SaveToFile();
            }
        }
    }
}
