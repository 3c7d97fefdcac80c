// Phone stand-in for paired Bluetooth GPS receivers (the app's BtGpsDevice): env NORVORO_BT_GPS
// = "Name1=/path/a.txt;Name2=/path/b.txt" names them and the fix file each one sends.
using System;
using System.Collections;

namespace NorvoRo.Phone
{
    public class BtGps : FeedDevice, BtGpsDevice
    {
        public ArrayList GetPairedDevices()
        {
            return LineFeed.Names(Environment.GetEnvironmentVariable("NORVORO_BT_GPS"));
        }

        public bool Start(string deviceName, GpsController state)
        {
            string file = (string)LineFeed.ParseDevices(Environment.GetEnvironmentVariable("NORVORO_BT_GPS"))[deviceName ?? ""];
            return Open(file, "Bluetooth device " + deviceName + " is not paired", "Cannot connect to " + deviceName + " (" + file + " not found)",
                line => LineFeed.SetFix(state, line, "Bluetooth GPS", "device: " + deviceName + "\r\n"));
        }
    }
}
