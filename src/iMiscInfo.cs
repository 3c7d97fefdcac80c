using System;

namespace NorvoRo
{
    public interface iMiscInfo
    {
        /// <summary>
        /// Returns the version number
        /// </summary>
        /// <returns>Version number</returns>
        string GetVersionNumber();
        /// <summary>
        /// Returns the build number
        /// </summary>
        /// <returns>Build number</returns>
        string GetBuildNumber();

        /// <summary>
        /// Open a local document.
        /// </summary>
        /// <param name="fileName">File to open</param>
        /// <returns>True on success</returns>
        bool OpenLocalDoc(string fileName);

        /// <summary>
        /// Internal space is returned directly, but external space is async, so callers must await
        /// it.
        /// </summary>
        DriveSpace GetInternalSpace();
        System.Threading.Tasks.Task<DriveSpace> GetExternalSpace();
    }
}
