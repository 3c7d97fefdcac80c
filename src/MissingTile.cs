namespace NorvoRo
{
    /// <summary>
    /// A map tile that is not yet stored on disk.
    /// </summary>
    public class MissingTile
    {
        /// <summary>
        /// Size in degrees: 3 for big tiles, 0.3 for small.
        /// </summary>
        public float size;
        public float lon;
        public float lat;
        /// <summary>
        /// The full path the downloaded tile must be saved to so Draw can find it.
        /// </summary>
        public string localPath;

        public MissingTile()
        {
        }
    }
}
