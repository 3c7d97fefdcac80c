namespace NorvoRo
{
    /// <summary>
    /// Interface to a platform specific RadioDetectionListener
    /// </summary>
    public interface RadioDetectionListener
    {
        ///<summary>
        /// Return list of paired devices
        /// </summary>
        System.Collections.ArrayList GetPairedDevices();

        /// <summary>
        /// Start the app listening to a device
        /// </summary>
        /// <param name="deviceName">calle's selected device</param>
        bool Start(string deviceName);
        void Stop();
        bool IsRunning();
        string GetLastError();
    }
}
