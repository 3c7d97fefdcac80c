// Stand-in for the Plugin.Geolocator package (the phone's location service).
// Holds only the members the app calls. Fixes come from the file named by env NORVORO_GPS_FIXES,
// one line a second: LAT LON [ELEV_M] [ACCURACY_M] [HDOP], '#' starts a comment.
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;
using Xamarin.Forms;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Accuracy { get; set; }
        public double AltitudeAccuracy { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; private set; }

        public PositionEventArgs(Position position)
        {
            Position = position;
        }
    }

    public class ListenerSettings
    {
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        bool IsListening { get; }
        Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings);
        Task<bool> StopListeningAsync();
        event EventHandler<PositionEventArgs> PositionChanged;
    }
}

namespace Plugin.Geolocator
{
    public class Geolocator : IGeolocator
    {
        Timer m_timer;
        int m_linesRead;

        public event EventHandler<PositionEventArgs> PositionChanged;
        public double DesiredAccuracy { get; set; }
        /// <summary>
        /// Fixed true in this stub; the real plugin reports whether the device has a location
        /// provider.
        /// </summary>
        public bool IsGeolocationAvailable { get { return true; } }
        /// <summary>
        /// Here "enabled" means only that the fix file exists; the real plugin reports whether the
        /// user has location services switched on.
        /// </summary>
        public bool IsGeolocationEnabled { get { return File.Exists(Environment.GetEnvironmentVariable("NORVORO_GPS_FIXES") ?? ""); } }
        public bool IsListening { get { return m_timer != null; } }

        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading, ListenerSettings listenerSettings)
        {
            // Only minimumTime is used here, as the timer period. The distance, heading and
            // listener settings that the real plugin applies are ignored.
            if (m_timer != null)
                return Task.FromResult(true);
            m_linesRead = 0;
            m_timer = new Timer(Tick, null, minimumTime, minimumTime);
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            m_timer?.Dispose();
            m_timer = null;
            return Task.FromResult(true);
        }

        void Tick(object state)
        {
            Position p = ReadNext();
            if (p != null)
                Device.BeginInvokeOnMainThread(() => { if (IsListening) PositionChanged?.Invoke(this, new PositionEventArgs(p)); });
        }

        // next unread fix line of the file (re-read each time, so appended lines count)
        Position ReadNext()
        {
            string file = Environment.GetEnvironmentVariable("NORVORO_GPS_FIXES");
            if (String.IsNullOrEmpty(file) || !File.Exists(file))
                return null;
            string[] lines = File.ReadAllLines(file);
            while (m_linesRead < lines.Length)
            {
                string line = lines[m_linesRead++];
                int hash = line.IndexOf('#');
                if (hash >= 0)
                    line = line.Substring(0, hash);
                string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                double[] v = new double[] { 0, 0, 0, 5 };
                if (f.Length < 2)
                    continue;
                for (int i = 0; i < f.Length && i < v.Length; i++)
                    v[i] = double.Parse(f[i], CultureInfo.InvariantCulture);
                return new Position { Latitude = v[0], Longitude = v[1], Altitude = v[2], Accuracy = v[3], AltitudeAccuracy = v[3] };
            }
            return null;
        }
    }

    public static class CrossGeolocator
    {
        public static bool IsSupported { get { return true; } }
        public static IGeolocator Current { get; } = new Geolocator();
    }
}
