// Phone stand-in for the phone's onboard GPS (the app's iLocationService): fixes come from the
// file named by env NORVORO_GPS_FIXES, one line a second.
using System;

namespace NorvoRo.Phone
{
    public class LocationService : FeedDevice, iLocationService
    {
        public bool Start(GpsController state)
        {
            string file = Environment.GetEnvironmentVariable("NORVORO_GPS_FIXES");
            return Open(file, "Location is off (no NORVORO_GPS_FIXES file set)", "Location is off (fix file " + file + " not found)",
                line => LineFeed.SetFix(state, line, "GPS", "provider: gps\r\n"));
        }
    }
}
