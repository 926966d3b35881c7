namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// One mode (algorithm) of a grouping plug-in, as offered for selection.
    /// </summary>
    public class DatabaseVM
    {
        /// <summary>
        /// The plug-in's name, as PluginManager lists it.
        /// </summary>
        public string Plugin { get; set; }

        /// <summary>
        /// The mode's name, the key of the plug-in schema's Algorithms.
        /// </summary>
        public string Algorithm { get; set; }

        public string FullDescription { get; set; }

        public int VersionMjr { get; set; }

        public int VersionMnr { get; set; }

        /// <summary>
        /// Text blocks bound to a DatabaseVM show its full description.
        /// </summary>
        public override string ToString()
        {
            return FullDescription;
        }
    }
}
