// Phone stand-in for the phone's onboard GPS (the app's iLocationService): fixes come from the
// file named by env NORVORO_GPS_FIXES, one line a second.
using System;
using System.IO;

namespace NorvoRo.Phone
{
    public class LocationService : iLocationService
    {
        LineFeed m_feed;
        string m_lastError = "";

        public bool Start(GpsController state)
        {
            Stop();
            string file = Environment.GetEnvironmentVariable("NORVORO_GPS_FIXES");
            if (String.IsNullOrEmpty(file))
            {
                m_lastError = "Location is off (no NORVORO_GPS_FIXES file set)";
                return false;
            }
            if (!File.Exists(file))
            {
                m_lastError = "Location is off (fix file " + file + " not found)";
                return false;
            }
            m_lastError = "";
            m_feed = new LineFeed(file, line => LineFeed.SetFix(state, line, "GPS", "provider: gps\r\n"));
            return true;
        }

        public void Stop()
        {
            m_feed?.Stop();
            m_feed = null;
        }

        public bool IsRunning() { return m_feed != null; }

        public string GetLastError() { return m_lastError; }
    }
}
