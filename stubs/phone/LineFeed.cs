// Phone stand-in helper for the device stand-ins (onboard GPS, Bluetooth GPS, cable locator):
// feeds a device's output from a text file, one line a second, on the UI thread.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using Xamarin.Forms;

namespace NorvoRo.Phone
{
    public class LineFeed
    {
        Timer m_timer;
        string m_file;
        int m_linesRead;
        Action<string> m_onLine;

        /// <summary>
        /// Every second the next unread line of file (re-read, so appended lines count; blank
        /// lines and '#' comments skipped) goes to onLine on the UI thread.
        /// </summary>
        public LineFeed(string file, Action<string> onLine)
        {
            m_file = file;
            m_onLine = onLine;
            m_timer = new Timer(Tick, null, 1000, 1000);
        }

        public void Stop()
        {
            m_timer.Dispose();
            m_onLine = null;
        }

        void Tick(object state)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(m_file);
            }
            catch (IOException)
            {
                return;
            }
            while (m_linesRead < lines.Length)
            {
                string line = lines[m_linesRead++];
                int hash = line.IndexOf('#');
                if (hash >= 0)
                    line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                Device.BeginInvokeOnMainThread(() => m_onLine?.Invoke(line));
                return;
            }
        }

        /// <summary>
        /// Sets the controller from a fix line "LAT LON [ELEV_M] [ACCURACY_M] [HDOP]" and updates
        /// it; false if the line is not a fix.
        /// </summary>
        public static bool SetFix(GpsController g, string line, string quality, string metadata)
        {
            string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            double[] v = new double[] { 0, 0, 0, 5 };
            for (int i = 0; i < f.Length && i < v.Length; i++)
            {
                if (!double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                    return false;
            }
            if (f.Length < 2)
                return false;
            g.lat = v[0];
            g.lon = v[1];
            g.elev = v[2] / 0.3048;     // the app shows feet
            g.uncertainty = v[3];
            g.hdop = f.Length > 4 ? f[4] : "";
            g.qualityOfFix = quality;
            g.metadata = metadata;
            g.UpdatePosition();
            return true;
        }

        /// <summary>
        /// Parses "Name1=/path/a.txt;Name2=/path/b.txt".
        /// </summary>
        public static Hashtable ParseDevices(string setting)
        {
            var devices = new Hashtable();
            foreach (string item in (setting ?? "").Split(';'))
            {
                int eq = item.IndexOf('=');
                if (eq > 0)
                    devices[item.Substring(0, eq).Trim()] = item.Substring(eq + 1).Trim();
            }
            return devices;
        }

        public static ArrayList Names(string setting)
        {
            var names = new ArrayList();
            foreach (string item in (setting ?? "").Split(';'))
            {
                int eq = item.IndexOf('=');
                if (eq > 0)
                    names.Add(item.Substring(0, eq).Trim());
            }
            return names;
        }
    }
    /// <summary>
    /// What the device stand-ins share: a feed of their file, Stop, IsRunning and GetLastError.
    /// </summary>
    public class FeedDevice
    {
        protected LineFeed m_feed;
        protected string m_lastError = "";

        /// <summary>
        /// Feeds the lines of file to onLine; false with the reason when there is no such file.
        /// </summary>
        protected bool Open(string file, string noFile, string notFound, Action<string> onLine)
        {
            Stop();
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
            {
                m_lastError = String.IsNullOrEmpty(file) ? noFile : notFound;
                return false;
            }
            m_lastError = "";
            m_feed = new LineFeed(file, onLine);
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
