using System.Threading;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.Batch;

namespace HRGGrouperc
{
    /// <summary>
    /// Class to hold a list of variables for the background thread
    /// </summary>
    public class Stuff
    {
        //Variables for the background thread
        public PluginManager pm;
        /// <summary>
        /// Plugin entry handed to BatchProcessor.Process together with pm, c and ct.
        /// </summary>
        public PluginManager.PluginElement pe;
        public CancellationToken ct;
        public BatchGrouperConfig c;
        public BatchProcessor bp;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Stuff()
        {
        }// constructor
    }
}
