// Phone stand-in for paired Bluetooth GPS receivers (the app's BtGpsDevice): env NORVORO_BT_GPS
// = "Name1=/path/a.txt;Name2=/path/b.txt" names them and the fix file each one sends.
using System;
using System.Collections;
using System.IO;

namespace NorvoRo.Phone
{
    public class BtGps : BtGpsDevice
    {
        LineFeed m_feed;
        string m_lastError = "";

        public ArrayList GetPairedDevices()
        {
            return LineFeed.Names(Environment.GetEnvironmentVariable("NORVORO_BT_GPS"));
        }

        public bool Start(string deviceName, GpsController state)
        {
            Stop();
            string file = (string)LineFeed.ParseDevices(Environment.GetEnvironmentVariable("NORVORO_BT_GPS"))[deviceName ?? ""];
            if (file == null)
            {
                m_lastError = "Bluetooth device " + deviceName + " is not paired";
                return false;
            }
            if (!File.Exists(file))
            {
                m_lastError = "Cannot connect to " + deviceName + " (" + file + " not found)";
                return false;
            }
            m_lastError = "";
            m_feed = new LineFeed(file, line => LineFeed.SetFix(state, line, "Bluetooth GPS", "device: " + deviceName + "\r\n"));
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
