/*
 * Shows a trace toolbar for one named layer of the open map. If the layer is found, a one-second
 * timer polls the GPS. Each fix with a fix time not yet seen that passes hasFix(5, 50) is stored
 * silently through AddPointFeature, and the counter is updated. Stop clears the running flag, and
 * the timer ends itself at its next tick.
 */
using System;
using Xamarin.Forms;

namespace NorvoRo
{
    /// <summary>
    /// Trace toolbar: while it runs, each new good GPS fix adds a point to the chosen layer.
    /// Closing the bar or MainPage.CancelPointPickHandler stops it.
    /// </summary>
    class TraceBar : iToolBar
    {
        string m_layerName;
        MainPage m_mainPage;
        Label m_info;
        bool m_running;
        DateTime m_lastFix;
        int m_count;

        public TraceBar(string layerName)
        {
            m_layerName = layerName;
        }

        public void ShowForm(MainPage mainPage, StackLayout form, Label title, AbsoluteLayout bar)
        {
            m_mainPage = mainPage;
            form.IsVisible = true;
            title.Text = " Trace ";
            bar.Children.Clear();
            m_info = new Label { TextColor = Color.White };
            AbsoluteLayout.SetLayoutBounds(m_info, new Rectangle(5, 5, -1, -1));
            bar.Children.Add(m_info);
            mainPage.positionToolbarForm();

            // A missing name or a layer absent from the map leaves only a message; no timer
            // starts.
            Layer layer = m_layerName == null ? null : mainPage.m_map.GetLayerByName(m_layerName);
            if (layer == null)
            {
                m_info.Text = "Select a layer first";
                return;
            }
            m_info.Text = "Tracing " + m_layerName + ": waiting for GPS";
            // The fix time when the trace starts is taken as already seen, so that fix is not
            // recorded.
            m_lastFix = mainPage.m_gps.timeOfFix;
            m_running = true;
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                if (!m_running)
                {
                    return false;
                }
                GpsController gps = m_mainPage.m_gps;
                if (gps.timeOfFix != m_lastFix && gps.hasFix(5, 50))
                {
                    m_lastFix = gps.timeOfFix;
                    m_mainPage.AddPointFeature(layer.lid, new LatLon(gps.lat, gps.lon), true, true, true);
                    m_count++;
                    m_info.Text = "Tracing " + m_layerName + ": " + m_count + " points";
                }
                // Returning true keeps the timer running; only the running check ends it.
                return true;
            });
        }

        public void Stop()
        {
            // Only the first call after a start updates the message.
            if (m_running)
            {
                m_running = false;
                m_info.Text = "Trace stopped: " + m_count + " points";
            }
        }

        public void Close()
        {
            Stop();
        }
    }
}
