namespace NorvoRo
{
    /// <summary>
    /// Interface to a platform specific Bluetooth GPS device
    /// </summary>
    public interface BtGpsDevice
    {
        ///<summary>
        /// Return list of paired devices
        /// </summary>
        System.Collections.ArrayList GetPairedDevices();

        /// <summary>
        /// Start the app listening to a device
        /// </summary>
        /// <param name="deviceName">calle's selected device</param>
        /// <param name="state">GPS controller receiving the data</param>
        bool Start(string deviceName, GpsController state);
        void Stop();
        bool IsRunning();
        string GetLastError();
    }
}
