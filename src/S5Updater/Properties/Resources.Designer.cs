namespace S5Updater.Properties
{
    /// <summary>
    /// A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Returns the cached ResourceManager instance used by this class.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("S5Updater.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Bitmap SYSTEM5logoconcept
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("SYSTEM5logoconcept"); }
        }

        internal static global::System.Drawing.Bitmap IMG_20170322_163109
        {
            get { return (global::System.Drawing.Bitmap)ResourceManager.GetObject("IMG_20170322_163109"); }
        }
    }
}
