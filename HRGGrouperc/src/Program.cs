/*
 * Runs a grouping batch from the command line. It loads plugins from the Plugins and PluginData
 * folders beside the executable and asks the batch processor for the grouping logic names it
 * accepts. It then parses and checks the switches and configures the processor in a fixed order:
 * input, record definition, output, then logic. Process runs on the calling thread. Each failure
 * gets its own exit code. The event handlers print errors, and in verbose mode progress and
 * timings; the last progress event is kept in a static field for the final record check. DoWork
 * unpacks a Stuff holder for use as a thread entry point.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.Batch;
using System.Threading;
using System.Windows.Forms;

namespace HRGGrouperc
{
    /// <summary>
    /// This is a console application for processing a data file and producing a list of groups.
    /// </summary>
    public class Program
    {
        // last progress event received
        private static BatchGrouperProgressArgs lastargs = null;
        // Pass extra info to screen?
        private static bool verbose = false;
        /// <summary>
        /// Do the work in a background thread
        /// </summary>
        /// <param name="data"></param>
		// ReSharper disable once UnusedParameter.Global
        public static void DoWork(object data)
        {
            // The thread argument must be a Stuff instance, or this cast throws
            // InvalidCastException. Its fields supply the plugin manager, plugin element, config
            // and cancellation token that this Process overload takes.
            Stuff s = (Stuff)data;

            // From this point on... the data on the screen should not be changed by other threads... beware.
            s.bp.Process(s.pm, s.pe, s.c, s.ct);
        }

        /// <summary>
        /// Entry point when run from command line
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            // Stays an empty list if plugin initialisation fails, so usage then lists no logic
            // values and no -l value can match.
            List<string> grouplogics = new List<string>();
            int returnvalue = 0;
            bool usageonly = false;
            string inputfile = "";
            string rdffile = "";
            string outputfile = "";
            string logic = "";
            // Set only by an exact -h; tells the processor the input file's first row holds field
            // names.
            bool isheader = false;
            // Output gets a header row by default; only an exact -t clears this.
            bool istopheader = true;
            bool displayusage = false;

            // Shared by the argument loop, which advances it to consume a value that follows a
            // switch.
            int index;
            // Work out if a non UK culture, and we should make a note of this in the log file...

            CultureInfo ci = System.Threading.Thread.CurrentThread.CurrentCulture;
            // Only reports the culture; nothing is changed or refused when it is not en-GB.
            if (ci.Name != "en-GB")
            {
                Console.WriteLine("{0}: Detected non-UK settings {1}.", DateTime.Now, ci.Name);
            }

            // The version comes from application settings and is later passed to the batch
            // processor as well.
            Console.WriteLine("{0}: Release version {1}.", DateTime.Now, HRGGrouperc.Settings1.Default.Application_PackageVersion);

            string assemblyloc = Assembly.GetExecutingAssembly().Location;
            Console.WriteLine("AssemblyLocation:" + assemblyloc + ":");

            string startuppath = Application.StartupPath;
            Console.WriteLine("StartupPath:" + startuppath + ":");

            // Check the current memory and warn the user in advance.
            try
            {
                // Reads the Windows "Available MBytes" counter. Any exception from creating or
                // reading it is caught below, so a missing counter only prints a message and the
                // run continues.
                PerformanceCounter ramCounter = new PerformanceCounter("Memory", "Available MBytes");
                float ram = ramCounter.NextValue();

                Console.WriteLine("{0}: Free Memory {1}MB", DateTime.Now, ram);

                // Below 1000 MB free the run only warns; it still proceeds.
                if (ram < 1000)
                {
                    Console.WriteLine("{0}: Please free up some memory or problems may arise.", DateTime.Now);
                }
            }
            catch (Exception)
            {
                Console.WriteLine("{0}: Issue detecting RAM usage.", DateTime.Now);
            }


            // create batch processor based on settings and opend datasets given to us

            string dllbase = Path.GetDirectoryName(assemblyloc);
            // Both folders are built from the executing assembly's directory, not the current
            // directory; an assembly in C:\App gives C:\App\Plugins and C:\App\PluginData.
            string Pluginfolder = dllbase + Path.DirectorySeparatorChar + @"Plugins";
            string Datafolder = dllbase + Path.DirectorySeparatorChar + @"PluginData";

            // Created before the try block; it is configured only if the plugin manager
            // initialises.
            BatchProcessor batch = new BatchProcessor();

            PluginManager pm = new PluginManager();
            try
            {

                // On failure arguments are still parsed so errors are printed, but usageonly
                // forces a usage-only exit, with code 12 unless an argument error overwrites it.
                if (pm.Initialise(Pluginfolder, Datafolder) == true)
                {
                    // The manager must be set before getLogic, because the allowed logic names
                    // come from the loaded plugins.
                    batch.setPluginManager(pm, Datafolder);
                    grouplogics = batch.getLogic();
                }
                else
                {
                    Console.WriteLine("{0}: {1}", DateTime.Now, String.IsNullOrEmpty(pm.LastError) ? "" : pm.LastError);
                    usageonly = true;
                    returnvalue = 12;
                }

                // Arguments are read left to right and a later switch of the same kind overwrites
                // the earlier value, so "-i a -i b" gives input file b.
                for (index = 0; index < args.Length; index++)
                {
                    bool switchfound = false;
                    string tmp = args[index];
                    string s1 = tmp;
                    // Anything not starting with / or - is rejected with code 2. A value with
                    // spaces therefore has to follow its switch as its own argument, or be joined
                    // to the switch.
                    if (s1.StartsWith("/") || s1.StartsWith("-"))
                    {
                        // Only the copy used for matching is lowercased. Joined values are cut
                        // from the original argument, so file names and logic keep their case
                        // until the logic is uppercased.
                        s1 = s1.Substring(1).ToLower();
                        // Matches any switch starting with i, so "-iC:\in.csv" gives the file
                        // "C:\in.csv". A longer word such as "-input" also matches and yields
                        // "nput".
                        if (s1.StartsWith("i"))
                        {
                            switchfound = true;
                            if (s1 == "i")
                            {
                                // filename may be specified in adjacent arg
                                if (++index < args.Length)
                                {
                                    inputfile = args[index];
                                }
                            }
                            else
                            {
                                // filename specified in this arg
                                inputfile = args[index].Substring(2);
                            }
                        }

                        if (s1.StartsWith("o"))
                        {
                            switchfound = true;
                            if (s1 == "o")
                            {
                                // filename may be specified in adjacent arg
                                if (++index < args.Length)
                                {
                                    outputfile = args[index];
                                }
                            }
                            else
                            {
                                // filename specified in this arg
                                outputfile = args[index].Substring(2);
                            }
                        }

                        if (s1.StartsWith("d"))
                        {
                            switchfound = true;
                            if (s1 == "d")
                            {
                                // filename may be specified in adjacent arg
                                if (++index < args.Length)
                                {
                                    rdffile = args[index];
                                }
                            }
                            else
                            {
                                // filename specified in this arg
                                rdffile = args[index].Substring(2);
                            }
                        }

                        if (s1.StartsWith("l"))
                        {
                            switchfound = true;
                            if (s1 == "l")
                            {
                                // logic may be specified in adjacent arg
                                if (++index < args.Length)
                                {
                                    logic = args[index];
                                }
                            }
                            else
                            {
                                // logic specified in this arg
                                logic = args[index].Substring(2);
                            }
                            // Uppercased because it is compared case-sensitively with the names
                            // from getLogic; "-l abc" matches only a logic named "ABC".
                            logic = logic.ToUpper();
                        }

                        if (s1.StartsWith("h"))
                        {
                            // Unlike i, o, d and l, the flag switches must match exactly; "-hx"
                            // falls through to the unknown-switch error.
                            if (s1 == "h")
                            {
                                switchfound = true;
                                isheader = true;
                            }
                        }

                        if (s1.StartsWith("t"))
                        {
                            if (s1 == "t")
                            {
                                switchfound = true;
                                istopheader = false;
                            }
                        }

                        if (s1.StartsWith("v"))
                        {
                            if (s1 == "v")
                            {
                                verbose = true;
                                switchfound = true;
                            }
                        }

                        // Requests usage only, so the file checks are skipped. With no other error
                        // the exit code stays 0.
                        if (s1 == "?")
                        {
                            switchfound = true;
                            displayusage = true;
                            usageonly = true;
                        }

                        // Exit code 1; the usage text is printed later in place of processing.
                        if (!switchfound)
                        {
                            Console.WriteLine("{1}: Error: Unknown switch ({0}) encountered.", tmp, DateTime.Now);
                            returnvalue = 1;
                            displayusage = true;
                        }
                    }
                    else
                    {
                        Console.WriteLine("{1}: Error: Unknown parameter ({0}) encountered.", tmp, DateTime.Now);
                        returnvalue = 2;
                        displayusage = true;
                    }
                }
                // Reached after a plugin initialisation failure or a -? switch. It skips
                // validation and processing, and still disposes the plugin manager via finally.
                if (usageonly)
                {
                    // Just do the usage interogation
                    Usage(grouplogics);
                    return returnvalue;
                }
                else
                {
                    //Validate the cmdline arguments.
                    if (!displayusage)
                    {
                        // These checks run only when parsing found no error. Each missing item
                        // prints its own message, but the exit code keeps the last one set:
                        // missing input and output files gives 5.
                        if (rdffile.Length == 0)
                        {
                            Console.WriteLine("{0}: Error: <RecordDefinition FileFile> is blank", DateTime.Now);
                            returnvalue = 3;
                            displayusage = true;
                        }
                        if (inputfile.Length == 0)
                        {
                            Console.WriteLine("{0}: Error: <Input File> is blank", DateTime.Now);
                            returnvalue = 4;
                            displayusage = true;
                        }
                        if (outputfile.Length == 0)
                        {
                            Console.WriteLine("{0}: Error: <Output File> is blank", DateTime.Now);
                            returnvalue = 5;
                            displayusage = true;
                        }
                        // validate the logic parameter
                        // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                        if (!string.IsNullOrEmpty(logic))
                        {
                            bool isunknown = true;

                            // Exact, case-sensitive match against the names reported by the loaded
                            // plugins.
                            foreach (string l in grouplogics)
                            {
                                if (l == logic)
                                {
                                    isunknown = false;
                                    break;
                                }
                            }

                            if (isunknown)
                            {
                                // invalid logic parameter
                                Console.WriteLine("{1}: Error: Unknown grouping logic parameter ({0}) encountered.", logic.Length == 0 ? "blank" : logic, DateTime.Now);
                                returnvalue = 6;
                                displayusage = true;
                            }
                        }
                    }
                    if (displayusage)
                    {
                        // Main parameters were invalid so dump usage info
                        Usage(grouplogics);
                    }
                    else
                    {
                        // Handlers are attached before InitialiseErrorHandlers and before any
                        // setter runs, so events raised during configuration or processing are
                        // printed.
                        if (returnvalue == 0)
                        {
                            //Create the result objects and setup for event handling.
                            batch.ErrorEvent += Error;
                            batch.TimerEvent += Timed;
                            batch.ProgressEvent += Progress;
                            batch.InitialiseErrorHandlers();

                            // Configure instance if object based on the command line arguments
                            if (batch.setInputFile(inputfile, isheader) == true)
                            {
                                if (batch.setRecordDefinitionFile(rdffile) == true)
                                {
                                    if (batch.setOutputFile(outputfile, istopheader) == true)
                                    {
                                        if (batch.setLogic(logic) == true)
                                        {
                                            batch.setPackageVersion(HRGGrouperc.Settings1.Default.Application_PackageVersion);
                                            // Setup must be complete before Process, which is
                                            // called directly on this thread rather than through
                                            // DoWork.
                                            batch.SetConsoleBehaviour();

                                            // do work not using background thread
                                            if (batch.Process() == false)
                                            {
                                                returnvalue = 7;
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("{0}: Failed to set logic to: {1}", DateTime.Now, logic);
                                            returnvalue = 8;
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("{0}: Failed to set output file to: {1}", DateTime.Now, outputfile);
                                        returnvalue = 9;
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("{0}: Failed to set rdf file to: {1}", DateTime.Now, rdffile);
                                    returnvalue = 10;
                                }
                            }
                            else
                            {
                                Console.WriteLine("{0}: Failed to set input file to: {1}", DateTime.Now, inputfile);
                                returnvalue = 11;
                            }

                            // lastargs is set only by Progress events. It stays null if none was
                            // raised, including when a setter failed, so this message can also
                            // follow a configuration failure.
                            if (lastargs == null || lastargs.Total <= 0)
                            {
                                Console.WriteLine("{0}: No records processed", DateTime.Now);
                            }
                        }
                    }
                    // Any non-zero code gets this line, including argument and validation errors
                    // that just printed usage.
                    if (returnvalue != 0)
                    {
                        Console.WriteLine("{0}: Processing failed.", DateTime.Now);
                    }
                }
            }
            finally
            {

                // The finally block disposes the plugin manager on every exit from the try block,
                // including the early usage-only return and any exception.
                if (pm != null)
                {
                    pm.Dispose();
                    pm = null;
                }

            }

            return returnvalue;
        }// Main

        /// <summary>
		/// Called when an error event occurs.
		/// </summary>
		/// <param name="sender">The object where the event handler is attached.</param>
		/// <param name="e">An object that contains the event data.</param>
		private static void Error(object sender, BatchGrouperErrorArgs e)
        {
            // Errors are printed whether or not verbose is set, using the time carried by the
            // event rather than the current time.
            Console.WriteLine("{0}: {1}", e.EventTime, e.Message);
        }// Error

        /// <summary>
        /// Called when a progress event occurs.
        /// </summary>
		// ReSharper disable once UnusedParameter.Local
		private static void Progress(object sender, BatchGrouperProgressArgs e)
        {
            // Only the printing depends on verbose. The event is stored either way, so Main can
            // tell whether any records were counted. The percentage is floored, so 99.7 shows as
            // 99.
            if (verbose)
                Console.WriteLine("{0}: {4} records:{1} total:{2} errors:{3} Percent:{5}", e.EventTime, e.Processed, e.Total, e.Errors, e.JobName, Math.Floor(e.ProcessedPercentage));
            lastargs = e;
        }// Progress

        /// <summary>
        /// Called when a timer event occurs.
        /// </summary>
		// ReSharper disable once UnusedParameter.Local
		private static void Timed(object sender, BatchGrouperTimerArgs e)
        {
            // The "c" format prints the elapsed TimeSpan invariantly, for example
            // 00:01:05.2500000.
            if (verbose)
                Console.WriteLine("{0}: {1} Elapsed time {2:c}", e.EventTime, e.Message, e.EventDuration);
        }

        /// <summary>
        /// Public so that other callers can get the same text without writing to the console. The
        /// result depends only on the logic list passed in.
        /// </summary>
        public static List<string> GetUsage(List<string> allowedlogic)
        {
            List<string> usage = new List<string>();

            usage.Add("HRGGrouperc.exe -i <Input File> -o <Output File> -d <RecordDefinition File> -l <Grouping Logic> [-h] [-t] [-v] [-?]");
            usage.Add("Command line parameters:");
            usage.Add("-i The path and filename of the input file.");
            usage.Add("-o The path and filename of the output file.");
            usage.Add("-d The path and filename of the record definition file.");
            StringBuilder alloweds = new StringBuilder();
            alloweds.Append("-l The grouping logic. The available values are: ");
            // Joins the names with bare commas, so ["A","B"] gives "A,B"; an empty list leaves
            // only the lead-in text.
            for (int index = 0; index < allowedlogic.Count; index++)
            {
                if (index > 0) alloweds.Append(",");
                alloweds.Append(allowedlogic[index]);
            }
            usage.Add(alloweds.ToString());
            usage.Add("-h Where present, indicates that the input file has a header row (field names).");
            usage.Add("   Omit this parameter where the first row in the file is a data row.");
            usage.Add("-t Where present, stops generation of field names in the top row of the outputfile. ");
            usage.Add("   If this parameter is omitted then each of the output files will contain a header row.");
            usage.Add("-v Adds verbose output to display progress for longer running batches.");
            usage.Add("-? Where present, directs the Grouper to list the available command line parameters to the hrg.log file");
            usage.Add("Where there are spaces in paths or filenames for parameter values, the parameter value must be enclosed within double-quote characters.");

            return usage;
        }

        /// <summary>
        /// Writes each usage line to the console in the order GetUsage built it.
        /// </summary>
        private static void Usage(List<string> logics)
        {
            foreach (string msg in GetUsage(logics))
            {
                Console.WriteLine(msg);
            }
        }
    }
}
