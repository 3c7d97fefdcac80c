// Phone stand-in for paired Radio Detection cable locators (the app's RadioDetectionListener):
// env NORVORO_RD = "Name=/path/file;..." names them and the file of lines each one sends.
using System;
using System.Collections;

namespace NorvoRo.Phone
{
    public class RadioDetection : FeedDevice, RadioDetectionListener
    {
        public ArrayList GetPairedDevices()
        {
            return LineFeed.Names(Environment.GetEnvironmentVariable("NORVORO_RD"));
        }

        public bool Start(string deviceName)
        {
            string file = (string)LineFeed.ParseDevices(Environment.GetEnvironmentVariable("NORVORO_RD"))[deviceName ?? ""];
            if (!Open(file, "Radio Detection device " + deviceName + " is not paired", "Cannot connect to " + deviceName + " (" + file + " not found)", line => m_lastError = line))
            {
                return false;
            }
            m_lastError = "Connected to " + deviceName;
            return true;
        }
    }
}
