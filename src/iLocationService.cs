namespace NorvoRo
{
    /// <summary>
    /// Interface to a platform specific location service
    /// </summary>
    public interface iLocationService
    {
        /// <summary>
        /// Returns false if it cannot start; GetLastError then gives the reason.
        /// </summary>
        bool Start(GpsController state);
        void Stop();
        bool IsRunning();
        string GetLastError();
    }
}
