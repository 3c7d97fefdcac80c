// Phone stand-in for paired Radio Detection cable locators (the app's RadioDetectionListener):
// env NORVORO_RD = "Name=/path/file;..." names them and the file of lines each one sends.
using System;
using System.Collections;
using System.IO;

namespace NorvoRo.Phone
{
    public class RadioDetection : RadioDetectionListener
    {
        LineFeed m_feed;
        string m_lastError = "";

        public ArrayList GetPairedDevices()
        {
            return LineFeed.Names(Environment.GetEnvironmentVariable("NORVORO_RD"));
        }

        public bool Start(string deviceName)
        {
            Stop();
            string file = (string)LineFeed.ParseDevices(Environment.GetEnvironmentVariable("NORVORO_RD"))[deviceName ?? ""];
            if (file == null)
            {
                m_lastError = "Radio Detection device " + deviceName + " is not paired";
                return false;
            }
            if (!File.Exists(file))
            {
                m_lastError = "Cannot connect to " + deviceName + " (" + file + " not found)";
                return false;
            }
            m_lastError = "Connected to " + deviceName;
            m_feed = new LineFeed(file, line => m_lastError = line);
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
