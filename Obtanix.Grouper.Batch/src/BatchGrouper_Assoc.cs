using Obtanix.Grouper.PluginLoader;
using System.Threading;

namespace Obtanix.Grouper.Batch
{
    public struct BatchGrouperConfig
    {
        public bool OutputHeader;
        public bool InputHasHeader;
        public string Algorithm;
        public string InputFile;
        public string RdfFile;
        public string OutputFile;
        public string PackageVersion;
    }

    /// <summary>
    /// A delegate to handle errors and exceptions.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void ErrorHandler(object sender, BatchGrouperErrorArgs e);
    /// <summary>
    /// Progress and timing are reported through separate events so a caller can subscribe to either
    /// alone.
    /// </summary>
    public delegate void ProgressHandler(object sender, BatchGrouperProgressArgs e);
    public delegate void TimerHandler(object sender, BatchGrouperTimerArgs e);
    
    public interface IBatchGrouper
    {
        /// <summary>
        /// Run the provided job, using the parameters configured.  Returns when the 
        /// job is finished.
        /// </summary>
        /// <returns>True for success, false for failure.</returns>
        /// <remarks>
        /// Although it returns false on failure, it's recommended that you also
        /// provide a handler for ErrorEvent, for more information about what
        /// went wrong.
        /// </remarks>
        bool Process(PluginManager pluginDatabase, PluginManager.PluginElement selectedPlugin, BatchGrouperConfig config, CancellationToken cancellationToken);        
        /// <summary>
        /// Raised for each problem found during Process, carrying detail that the boolean result of
        /// Process does not give.
        /// </summary>
        event ErrorHandler ErrorEvent;
        event ProgressHandler ProgressEvent;
        event TimerHandler TimerEvent;
    }
        
    /// <summary>
    /// Encoding detected for an input file; Unknown and NotSupported mark files that could not be
    /// matched to a readable encoding.
    /// </summary>
    enum InputFileType
    {
        Unknown,
        ASCII,
        Ansi,
        UTF8,
        /// <summary>
        /// A byte order mark alone is taken to mean UTF-8 here.
        /// </summary>
        UTF8BOM,                            //< BOM plus (presumed to be) UTF-8
        UTF16LE,                            //< Begins with 0xff 0xfe, little endian format.
        UTF16BE,                            //< Begins with 0xfe 0xff, big endian format.
        NotSupported,
    }

    /// <summary>
    /// Lower values are more serious, so Fail is zero and Info is the highest.
    /// </summary>
    public enum ErrorSeverity
    {
        Fail = 0,
        Warning = 1,
        Info = 2
    }
}
