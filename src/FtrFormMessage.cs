namespace NorvoRo
{
    /// <summary>
    /// Used to pass messagees to map when edit form closes
    /// </summary>
    public class FtrFormMessage
    {
        public bool added = false;
        public bool canceled = false;
        public bool applied = false;
        public Layer layer;
        public Ent ent;
        public string callerId;


        /// <summary>
        /// Constructor for apply
        /// </summary>
        public FtrFormMessage(bool isNew, Layer lay, Ent e, string id)
        {
            added = isNew;
           layer = lay;
           ent = e;
           callerId = id;
        }

        /// <summary>
        /// Cancel edit
        /// </summary>
        public FtrFormMessage(Layer lay, string id)
        {
            canceled = true;
            layer = lay;
            callerId = id;
        }
    }
}
