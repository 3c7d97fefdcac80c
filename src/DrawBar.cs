/*
 * Builds the drawing toolbar: a picker of the map's writable layers that accept points, plus
 * buttons to place a point by tapping the map, at the current GPS position, or along a GPS trace.
 * The point button subscribes this bar to the main page's point picks, and each pick or GPS
 * placement adds a point feature to the selected layer through PointPicked. The chosen layer is
 * saved on the main page as lastDrawLayer, so the next ShowForm preselects it.
 */
using Xamarin.Forms;
using Image = MR.Gestures.Image;
using TapEventArgs = MR.Gestures.TapEventArgs;

namespace NorvoRo
{
    class DrawBar : iPointPickConsumer, iToolBar
    {
        Picker m_picker;
        MainPage m_mainPage;
        StackLayout m_form;
        Image       m_pointBtn;
        Image       m_gpsPointBtn;

        public bool PointPicked(double lat, double lon)
        {
            return PointPicked(lat, lon, false);
        }
        /// <summary>
        /// Returns false without doing anything when the form is hidden. Otherwise it cancels pick
        /// handling, clears the highlight and returns true, adding a point only if a layer is
        /// selected and can still be found by name.
        /// </summary>
        public bool PointPicked(double lat, double lon, bool useGpsState)
        {
            if (m_form.IsVisible == false)
            {
                return false;
            }
            m_mainPage.CancelPointPickHandler(); // Cancel other pickers
            unhighlightButtons();

            if (m_picker.SelectedIndex >= 0)
            {
                string layerName = (string)m_picker.SelectedItem;
                Layer layer = m_mainPage.m_map.GetLayerByName(layerName);
                if (layer != null)
                {
                    m_mainPage.AddPointFeature(layer.lid, new LatLon(lat, lon), false, true, useGpsState);
                }
            }
            return true;
        }

        public void ShowForm(MainPage mainPage, StackLayout form, Label title, AbsoluteLayout bar)
        {
            m_mainPage = mainPage;
            m_form = form;
            form.IsVisible = true;
            title.Text = " Draw ";
            bar.Children.Clear();
            Map map = mainPage.m_map;
            Picker picker = new Picker();
            picker.WidthRequest = 165;
            picker.Title = "Select a layer";
            int jumpTo = -1;

            // Only writable layers that allow points are listed, so picker indices differ from
            // map.layers indices. jumpTo is the picker index of the first entry named like
            // lastDrawLayer.
            for (int i = 0; i < map.layers.Length; i++)
            {
                if (!map.layers[i].m_readOnly && map.layers[i].allowPoints)
                {
                    picker.Items.Add(map.layers[i].name);
                    if (jumpTo == -1 && map.layers[i].name == mainPage.lastDrawLayer)
                    {
                        jumpTo = picker.Items.Count - 1;
                    }
                }
            }
            // Controls are placed left to right: the picker at x 5, then the buttons at 175, 225
            // and 275, each step being the previous control's width plus a small gap.
            int xpos = 5;
            if (jumpTo >= 0)
            {
                picker.SelectedIndex = jumpTo;
            }
           
            m_picker = picker;
            AbsoluteLayout.SetLayoutBounds(picker, new Rectangle(xpos, 5, -1, -1));
            xpos += 170;
            bar.Children.Add(picker);

            Image img = new Image();
            img.Source = "btnDrawPoint.png";
            img.Tapped += Draw_Tapped;
            m_pointBtn = img;
            AbsoluteLayout.SetLayoutBounds(img, new Rectangle(xpos, 5, -1, -1));
            xpos += 50;
            bar.Children.Add(img);

            img = new Image();
            img.Source = "btnDrawGpsPoint.png";
            img.Tapped += DrawGps_Tapped;
            m_gpsPointBtn = img;
            AbsoluteLayout.SetLayoutBounds(img, new Rectangle(xpos, 5, -1, -1));
            xpos += 50;
            bar.Children.Add(img);

            
            img = new Image();
            img.Source = "btnDrawGpsTrace.png";
            img.Tapped += DrawGpsTrace_Tapped;
            AbsoluteLayout.SetLayoutBounds(img, new Rectangle(xpos, 5, -1, -1));
            xpos += 50;
            bar.Children.Add(img);
                        
            mainPage.positionToolbarForm();
        }

        /// <summary>
        /// Saves the selected layer for the next ShowForm and cancels any pending point pick.
        /// </summary>
        public void Close()
        {
            if (m_picker.SelectedIndex >= 0)
            {
                m_mainPage.lastDrawLayer = (string)m_picker.SelectedItem;
            }
            m_mainPage.CancelPointPickHandler(); // Cancel trace if we were in trace mode
            unhighlightButtons();
        }

        void DrawGpsTrace_Tapped(object sender, TapEventArgs e)
        {
            string layer = null;
            if (m_picker.SelectedIndex >= 0)
            {
                layer = (string)m_picker.SelectedItem;
            }
            TraceBar tb = new TraceBar(layer);
            m_mainPage.ShowToolBar(tb);
        }

        /// <summary>
        /// When hasFix(5, 50) succeeds, the current GPS position goes through PointPicked with
        /// useGpsState true; otherwise the GPS setup form opens instead.
        /// </summary>
        void DrawGps_Tapped(object sender, TapEventArgs e)
        {
            if (m_mainPage.m_gps.hasFix(5, 50))
            {
                PointPicked(m_mainPage.m_gps.lat, m_mainPage.m_gps.lon, true);
            }
            else
            {
                m_mainPage.m_gps.DoSetupForm();
            }
        }

        /// <summary>
        /// Does nothing without a selected layer. Otherwise it highlights the point button and
        /// waits for the main page to report a map tap through PointPicked.
        /// </summary>
        void Draw_Tapped(object sender, TapEventArgs e)
        {
            if (m_picker.SelectedIndex < 0)
            {
                return;
            }
            m_mainPage.lastDrawLayer = (string)m_picker.SelectedItem;

			unhighlightButtons();
			m_pointBtn.BackgroundColor = Color.Yellow;

            m_mainPage.SubscribeToPointPick(this);
        }
        /// <summary>
        /// Only the point button is ever highlighted, so only it is reset.
        /// </summary>
        void unhighlightButtons()
        {
            if (m_pointBtn != null)
            {
                m_pointBtn.BackgroundColor = Color.Transparent;
            }

        }
    }
}
