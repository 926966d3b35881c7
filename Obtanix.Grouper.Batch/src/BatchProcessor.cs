/*
 * Runs one batch grouping job over a CSV input file, using a plugin chosen through a plugin
 * manager and a record-definition file that maps field names to columns. The public setters, or
 * Process with a config, check the files and the logic name and keep the results in fields. The
 * parameterless Process then loads the plugin's schemas and the record definition, and picks and
 * validates a schema. It sorts the input by the schema's sort key when there is one, then reads
 * the rows in groups that share that key. Each group becomes a JSON request for the plugin's Group
 * call, and the JSON reply goes to a reporting module that writes the output and summary.
 * Progress, timing and error messages go out through three events, which are copied into handler
 * fields before use. GetPayload keeps a one-row lookahead in fields between calls, and
 * GetInputFieldMapping must run before GenerateJSON because it fills each input field's column
 * list.
 */
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.PluginLoader;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;
using System.Text;
using Obtanix.Common.CsvReader;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace Obtanix.Grouper.Batch
{
    /// <summary>
    /// All run state lives in instance fields, so an instance carries one batch at a time. Reset,
    /// or Process with a config, which calls Reset, clears that state between runs.
    /// </summary>
    public class BatchProcessor : IBatchGrouper
    {
        /// <summary>
        /// Peak memory figures copied from MergeSort after sorting and shown in the final memory
        /// message; they stay 0 when the schema has no sort key.
        /// </summary>
        long MaxRamSort = 0;
        long MaxRamMerge = 0;

        /// <summary>
        /// Header line read from the input during grouping and later passed to repMod.Headers; it
        /// stays empty when the input is declared to have no header.
        /// </summary>
        private string originalHeader = "";
        /// <summary>
        /// Passed as the last argument to MergeSort.Sort; being a const it cannot change at run
        /// time.
        /// </summary>
        private const bool _stripSortFileHeader = false;

        /// <summary>
        /// Receives the field mapping, headers, each plugin reply, the summary and the final
        /// Finalise or Cancel call for the run.
        /// </summary>
        private ReportingModule repMod = new ReportingModule();

        // Input properties
        private string rdfFile = "";
        /// <summary>
        /// Path of the raw input; records are always counted from this file, even when grouping
        /// reads the sorted copy.
        /// </summary>
        private string inputFile = "";
        /// <summary>
        /// Path of the sorted copy built by SortInputFile; an empty string makes the grouping loop
        /// read inputFile directly.
        /// </summary>
        private string inputFileSort = "";
        /// <summary>
        /// When true, the first line is skipped when counting records and is kept as originalHeader
        /// during grouping.
        /// </summary>
        private bool inputFileHeader = false;
        private string outputFile = "";
        /// <summary>
        /// Controls whether repMod.Headers is called once, just before the first payload is
        /// written.
        /// </summary>
        private bool outputFileHeaders = false;
        /// <summary>
        /// Both come from setOutputFile and together name the sort file; for "/data/run.csv" they
        /// are "/data" and "run", giving "/data/run_sort.csv".
        /// </summary>
        private string outputPath = "";
        private string outputRoot = "";
        /// <summary>
        /// Name of the schema to group with; an empty value makes Process work it out from the
        /// record definition.
        /// </summary>
        private string logic = "";
        /// <summary>
        /// The chosen schema; it supplies the sort key, the input fields, the extra item lists, the
        /// output fields and the plugin name written into each request.
        /// </summary>
        private Schema mySchema = null;

        // Plugin
        private PluginManager pm = null;
        /// <summary>
        /// The plugin to run; when null, Process uses the only plugin listed by the manager and
        /// fails if there is not exactly one.
        /// </summary>
        private PluginManager.PluginElement pmElement = null;
        /// <summary>
        /// Plugin data directory, used to resolve schemas, find reports and read the version files.
        /// </summary>
        private string pm_data = null;

        // Record definition
        private RecordDefinition rdf = null;

        // Schemas from plugin
        private Modes pluginSchemas = null;

        // Dynamic fields
        private Dictionary<string, string> episodeFieldNames = new Dictionary<string, string>();
        /// <summary>
        /// These maps, together with episodeFieldNames, are filled by GetInputFieldMapping and
        /// keyed by plugin field name, with ":index" added for array elements. They are handed to
        /// repMod.Map so that outputs can be labelled with record-definition and friendly names.
        /// </summary>
        private Dictionary<string, string> episodeFriendlyNames = new Dictionary<string, string>();
        private Dictionary<string, string> spellFieldNames = new Dictionary<string, string>();
        private Dictionary<string, string> spellFriendlyNames = new Dictionary<string, string>();

        // Non-input properties
        private long inputRecordCount = 0;
        /// <summary>
        /// Episodes are input rows and payloads are row groups sent to the plugin; the errored
        /// counters are raised by repMod.Payload through ref parameters.
        /// </summary>
        private long episodesProcessed = 0;
        private long episodesErrored = 0;
        private long payloadsProcessed = 0;
        private long payloadsErrored = 0;
        /// <summary>
        /// Start and end of the run, passed to repMod.Summary; the end time is set only when the
        /// grouping loop runs to the end of the input.
        /// </summary>
        private DateTime BatchStartTime = DateTime.Now;
        private DateTime BatchEndTime = DateTime.Now;
        /// <summary>
        /// Sort key of the chosen schema; null means no sort, and each input line becomes a payload
        /// of its own.
        /// </summary>
        private SortKey[] sortKey = null;
        /// <summary>
        /// The schema's input fields; their columns lists are filled by GetInputFieldMapping before
        /// any JSON is built.
        /// </summary>
        private Field[] pluginInputs = null;
        /// <summary>
        /// One argument object per event kind, changed and raised again for every message; a
        /// handler that keeps the reference sees later values.
        /// </summary>
        private BatchGrouperErrorArgs argsE = new BatchGrouperErrorArgs();
        private BatchGrouperProgressArgs argsP = new BatchGrouperProgressArgs();
        private BatchGrouperTimerArgs argsT = new BatchGrouperTimerArgs();

        /// <summary>
        /// Copies of the event delegates; a subscriber added after a copy is taken is not called
        /// until the next copy, made by InitialiseErrorHandlers or either Process.
        /// </summary>
        private ErrorHandler errorHandler = null;
        private ProgressHandler progressHandler = null;
        private TimerHandler timerHandler = null;

        /// <summary>
        /// One-based count of non-empty data lines read by GetPayload; only Reset sets it back to
        /// 0, so it becomes each payload's originalRowNo.
        /// </summary>
        private int RowNo = 0;
        /// <summary>
        /// currentPayload is reused from call to call; nextPayload holds the first row of the
        /// following group, read ahead while the current group was being closed.
        /// </summary>
        private Payload currentPayload = null;
        private Payload nextPayload = null;

        public event ErrorHandler ErrorEvent;
        public event ProgressHandler ProgressEvent;
        public event TimerHandler TimerEvent;

        /// <summary>
        /// Checked once per payload in the grouping loop and passed on to the sort so that both
        /// stages can stop early.
        /// </summary>
        private CancellationToken cancellor;

        //
        // Versioning
        //
        private string DBVersion = "";
        /// <summary>
        /// DB and tariff versions are read from files by GetVersions; the plugin version comes from
        /// pmElement and the batch version from the config or the assembly.
        /// </summary>
        private string TariffVersion = "";
        private string PluginVersion = "";
        private string BatchVersion = "";

        /// <summary>
        /// Milliseconds the grouping loop waits, counted from the start of Process, before it reads
        /// input; 0 disables the wait.
        /// </summary>
        private int ConsoleDelay = 0;

        /// <summary>
        /// Sets a 4000 ms start delay; Reset leaves ConsoleDelay alone, so the setting lasts across
        /// runs.
        /// </summary>
        public void SetConsoleBehaviour()
        {
            ConsoleDelay = 4000;
        }

        /// <summary>
        /// Clears paths, plugin references, schemas, maps, counters, versions and the payload
        /// lookahead. ConsoleDelay, the cancellation token, the event argument objects and the
        /// handler copies are left as they are.
        /// </summary>
        public void Reset()
        {
            // repMod.Reset is called first so that the report module starts each run fresh,
            // together with the rest of the state.
            repMod.Reset();

            rdfFile = "";
            inputFile = "";
            inputFileHeader = false;
            outputFile = "";
            outputFileHeaders = false;
            outputPath = "";
            outputRoot = "";
            logic = "";
            mySchema = null;

            pm = null;
            pmElement = null;
            pm_data = null;

            rdf = null;
            pluginSchemas = null;

            episodeFieldNames.Clear();
            episodeFriendlyNames.Clear();
            spellFieldNames.Clear();
            spellFriendlyNames.Clear();

            inputRecordCount = 0;
            episodesProcessed = 0;
            episodesErrored = 0;
            payloadsProcessed = 0;
            payloadsErrored = 0;
            BatchStartTime = DateTime.Now;
            BatchEndTime = DateTime.Now;
            sortKey = null;
            pluginInputs = null;

            RowNo = 0;
            currentPayload = null;
            nextPayload = null;

            DBVersion = "";
            TariffVersion = "";
            PluginVersion = "";
            BatchVersion = "";

            MaxRamSort = 0;
            MaxRamMerge = 0;
        }

        /// <summary>
        /// Runs a batch with the given plugin and configuration
        /// </summary>
        /// <returns></returns>
        public bool Process(PluginManager pluginDatabase, PluginManager.PluginElement selectedPlugin, BatchGrouperConfig config, CancellationToken cancellationToken)
        {
            // Handlers are captured before the setters run, so that warnings and failures from
            // setInputFile and the others reach subscribers.
            errorHandler = ErrorEvent;
            timerHandler = TimerEvent;
            progressHandler = ProgressEvent;
            InitialiseErrorHandlers();

            // Reset must come before the assignments below, because it nulls pm, pmElement,
            // pm_data and BatchVersion.
            Reset();
            cancellor = cancellationToken;
            pm = pluginDatabase;
            pmElement = selectedPlugin;
            // pm_data has to be set before setLogic, which loads schemas from this directory.
            pm_data = pluginDatabase.GetPluginDataDir();
            // An empty package version is later replaced by GetVersions with the executing
            // assembly's version.
            BatchVersion = config.PackageVersion;
            // The setters run in this order; the first failure raises a Fail event naming the
            // config value and returns false without grouping. setLogic comes last because it
            // needs pm, pmElement and pm_data to load schemas.
            if (!setInputFile(config.InputFile, config.InputHasHeader))
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Failed to set input file to:" + config.InputFile + ".";
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }
            if (!setRecordDefinitionFile(config.RdfFile))
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Failed to set rdf file to:" + config.RdfFile + ".";
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }
            if (!setOutputFile(config.OutputFile, config.OutputHeader))
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Failed to set output file to:" + config.OutputFile + ".";
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }
            if (!setLogic(config.Algorithm))
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Failed to set logic";
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // The rest of the run uses only the fields set above, so the parameterless overload
            // can also be called directly after the setters.
            return Process();
        }

        /// <summary>
        /// Loads every plugin schema as a test definition and checks it against the record
        /// definition held in the rdf field. A schema is returned only when exactly one of them
        /// validates.
        /// </summary>
        private Schema IdentifySchemaFromRDF(RecordDefinition somerdf)
        {
            Schema ret = null;
            // Counts validating schemas; with two matches found ends at 2 and null is returned, so
            // an ambiguous record definition yields no logic.
            int found = 0;

            foreach (Schema s in pluginSchemas.schemas)
            {
                RecordDefinition testrdf = new RecordDefinition();
                testrdf.LoadFromSchema(s, true);

                string missing;
                if (rdf.Validate(testrdf, out missing))
                {
                    found++;
                    ret = s;
                }
            }
            // Zero matches and several matches are handled alike, and Process reports both as
            // undetermined logic.
            if (found != 1)
            {
                ret = null;
            }
            return ret;
        }

        /// <summary>
        /// Needed when the setters are called directly: subscribe to the events first, then call
        /// this so that setter messages reach those subscribers.
        /// </summary>
        public void InitialiseErrorHandlers()
        {
            errorHandler = ErrorEvent;
            timerHandler = TimerEvent;
            progressHandler = ProgressEvent;
        }

        /// <summary>
        /// Runs the job set up by the setters. It loads schemas and the record definition, counts
        /// records, chooses and validates the schema, then sorts and groups. Every failure raises a
        /// Fail event and returns false; true means the output was finalised.
        /// </summary>
        public bool Process()
        {
            // Measures from the start of this method; it is used only to work out the console
            // start delay.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            // Captured again so that subscribers added after the setters ran are included.
            errorHandler = ErrorEvent;
            timerHandler = TimerEvent;
            progressHandler = ProgressEvent;

            // Initialize progress
            argsP.JobName = "Starting";
            // The initial "Starting" progress has every count at zero, since the record count is
            // not known yet.
            argsP.EventTime = DateTime.Now;
            argsP.Processed = 0;
            argsP.ProcessedPercentage = 0;
            argsP.Errors = 0;
            argsP.ErrorsPercentage = 0;
            argsP.Total = 0;
            progressHandler?.Invoke(this, argsP);

            // Private memory is sampled from this object; its property values stay cached until
            // Refresh, which runs only at progress reports.
            System.Diagnostics.Process grouperProcess = System.Diagnostics.Process.GetCurrentProcess();

            // Required to monitor ram usage
            System.Diagnostics.PerformanceCounter RAMCounter;
            // The peak starts from memory in use before grouping, so the reported figure is never
            // below that value.
            long PrivMemory = grouperProcess.PrivateMemorySize64;
            long PeakMemory = PrivMemory;

            // Stays 0 when the counter cannot be created or read, and ram > 0 later gates the
            // low-memory check, so a failure here turns that check off for the whole run.
            float ram = 0;
            try
            {
                RAMCounter = new PerformanceCounter("Memory", "Available MBytes");
                ram = RAMCounter.NextValue();
            }
            catch (Exception)
            {

            }

            // Largest request buffer size worked out per payload and largest reply capacity asked
            // for by the plugin.
            int MaxBufferUsedSize = 0;
            int MaxBufferAllocationSize = 0;

            // Start from a blank bottle
            GC.Collect();

            // Start timing
            BatchStartTime = DateTime.Now;
            // GroupingStartTime is the base of the final "Time taken" figure, which spans loading
            // and sorting as well; taskTime is reset before each timed step.
            DateTime GroupingStartTime = DateTime.Now;
            DateTime taskTime = DateTime.Now;

            // Severity and EventTime are set once and shared by the five setup messages that
            // follow.
            argsE.Severity = ErrorSeverity.Info;
            argsE.Message = "Starting -----------------------------------";
            argsE.EventTime = DateTime.Now;
            errorHandler?.Invoke(this, argsE);
            argsE.Message = "Using Input File:" + inputFile;
            errorHandler?.Invoke(this, argsE);
            argsE.Message = "Using Output File:" + outputFile;
            errorHandler?.Invoke(this, argsE);
            argsE.Message = "Using Record Definition File:" + rdfFile;
            errorHandler?.Invoke(this, argsE);
            argsE.Message = "Using Logic:" + logic;
            errorHandler?.Invoke(this, argsE);

            // Identify plugin
            if (pmElement == null)
            {
                // With no plugin selected, exactly one listed plugin is accepted; any other count
                // ends the run.
                List<PluginManager.PluginElement> eligible = pm.ListPlugins();
                if (eligible.Count != 1)
                {
                    argsE.Severity = ErrorSeverity.Fail;
                    argsE.Message = string.Format("More than one plugin present and not selected");
                    argsE.EventTime = DateTime.Now;
                    errorHandler?.Invoke(this, argsE);
                    return false;
                }
                pmElement = eligible[0];
            }

            // Runs before schema loading; it needs pmElement and pm_data and fills DBVersion for
            // the next message.
            GetVersions(pmElement.Name);

            argsE.Severity = ErrorSeverity.Info;
            argsE.Message = string.Format("Using Database version {0}", DBVersion);
            argsE.EventTime = DateTime.Now;
            errorHandler?.Invoke(this, argsE);

            // Load Schemas
            argsT.Message = "Loading plugin schema";
            // Each timed step sets the message first, so that a failure can reuse the same text.
            argsT.EventTime = DateTime.Now;
            taskTime = DateTime.Now;
            // Schemas are loaded again from the selected plugin alone, even if setLogic already
            // loaded them.
            List<PluginManager.PluginElement> plist = new List<PluginManager.PluginElement> { pmElement };
            if (GetPluginSchemas(plist))
            {
                argsT.EventDuration = DateTime.Now - taskTime;
                timerHandler?.Invoke(this, argsT);
            }
            else
            {
                argsE.Severity = ErrorSeverity.Fail;
                // The failure text is the step name with a prefix, for example "Error:Loading
                // plugin schema".
                argsE.Message = "Error:" + argsT.Message;
                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // Load Record Definition File
            argsT.Message = "Loading Record Definition File";
            argsT.EventTime = DateTime.Now;
            taskTime = DateTime.Now;
            // Loads rdfFile into a new rdf, which schema identification, validation, field mapping
            // and JSON building all read.
            if (GetRecordDefinition())
            {
                argsT.EventDuration = DateTime.Now - taskTime;
                timerHandler?.Invoke(this, argsT);
            }
            else
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Error:" + argsT.Message;
                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // Count records in input
            argsT.Message = "Reading input file size";
            taskTime = DateTime.Now;
            // A count below 1 covers both an input with no data lines and a read error, since
            // GetInputFileRecordSize returns 0 on an exception.
            inputRecordCount = GetInputFileRecordSize();
            if (inputRecordCount < 1)
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = string.Format("Error: Zero records ({0})", inputFile);
                errorHandler?.Invoke(this, argsE);
                return false;
            }
            // The timer event carries the message "Reading input file size" set above.
            argsT.EventDuration = DateTime.Now - taskTime;
            timerHandler?.Invoke(this, argsT);

            // Check RDF contains correct fields for schema
            mySchema = null;
            // An empty logic name is resolved from the record definition; this works only when
            // exactly one schema fits it.
            if (string.IsNullOrEmpty(logic))
            {
                mySchema = IdentifySchemaFromRDF(rdf);
                if (mySchema != null)
                {
                    // The identified schema's name becomes the logic, so repMod.SetSchema and the
                    // throttle step-size switch both see it.
                    logic = mySchema.name;
                    argsE.Severity = ErrorSeverity.Info;
                    argsE.Message = string.Format("Identified logic {0} from Record Definition File.", logic);
                    argsE.EventTime = DateTime.Now;
                    errorHandler?.Invoke(this, argsE);
                }
                else
                {
                    argsE.Severity = ErrorSeverity.Fail;
                    argsE.Message = string.Format("Logic not specified and unable to determine from Record Definition File.");
                    argsE.EventTime = DateTime.Now;
                    errorHandler?.Invoke(this, argsE);
                    return false;
                }
            }
            // With a named logic, the first schema whose name matches exactly, case included, is
            // chosen.
            if (mySchema == null)
            {
                foreach (Schema schema in pluginSchemas.schemas)
                {
                    if (schema.name == logic)
                    {
                        mySchema = schema;
                        break;
                    }
                }
            }
            if (mySchema == null)
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = string.Format("Logic not found in plugin ({0})", logic);
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }
            // The record definition must hold every field the chosen schema needs; this check also
            // runs for an identified schema, and missing receives the text that Validate reports.
            RecordDefinition testRDF = new RecordDefinition();
            testRDF.LoadFromSchema(mySchema, true);
            string missing;
            if (!rdf.Validate(testRDF, out missing))
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = string.Format("Record Definition File does not contain {0} which is required", missing);
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // Select the right report object
            if (!repMod.GetReport(pmElement.Name, pm_data))
            {
                // The report set is looked up by plugin name in the plugin data directory before
                // any sorting starts.
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = string.Format("Reports not found.");
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // Report logic has to match the schema name, otherwise nothing can be written.
            if (!repMod.SetSchema(logic))
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = string.Format("Report Logic not found in plugin ({0})", logic);
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // Sort Input File
            inputFileSort = "";
            // Thanks to the short-circuit, the sort runs only when the schema defines a sort key;
            // otherwise inputFileSort stays empty and the raw file is grouped.
            sortKey = mySchema.sortkey;
            if (sortKey != null && SortInputFile() == false)
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.EventTime = DateTime.Now;
                // A failed sort is told apart as cancelled or bad data by the token state at the
                // moment of failure.
                if (cancellor.IsCancellationRequested)
                {
                    argsE.Message = "Error: Sorting cancelled.";
                }
                else
                {
                    argsE.Message = "Error: Sorting failed, please check data file.";
                }

                errorHandler?.Invoke(this, argsE);
                return false;
            }

            // Taken from the schema; GetInputFieldMapping later fills the columns of these same
            // Field objects.
            pluginInputs = mySchema.fields;

            // The plugin is loaded by name and major version; a null result ends the run before
            // the output is started.
            PluginLoader.pGrouper grouper = pm.GetPlugin(pmElement.Name, pmElement.VersionMajor);
            if (grouper == null)
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Error: Failed to load plugin";
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);

                return false;
            }

            // Reset here so that "Grouping elapsed time" covers only the grouping loop, after any
            // sort.
            taskTime = DateTime.Now;

            // percentComplete holds the percentage at the last progress report, and
            // percentFinished the current one.
            double percentComplete = 0;
            double percentFinished = 0;

            // One buffer serves for each request and then for its reply; it starts at 1024
            // characters and is resized below.
            StringBuilder jsonString = new StringBuilder(1024);

            originalHeader = "";

            try
            {
                // The report module is given the output, input and sort paths together with the
                // schema before any mapping or payload is written.
                repMod.Start(outputFile, inputFile, inputFileSort, mySchema);

                bool HeaderWritten = false;

                try
                {

                    // Identify input fields
                    GetInputFieldMapping();

                    // Map schema output fields to rdf and write out detail
                    repMod.Map(mySchema,
                        episodeFieldNames, episodeFriendlyNames,
                        spellFieldNames, spellFriendlyNames
                        );

                    // Never changed in this method, so the throttle sleeps below always run.
                    bool beginThrottle = true;
                    // speedup
                    int stepSizeEpisodes = 6000;

                    // Sets how many episodes pass between throttle checks: "APC" checks after more
                    // than 3000, and a logic not listed keeps the 6000 default.
                    switch (logic)
                    {
                        case "APC":
                            {
                                stepSizeEpisodes = 3000;
                                break;
                            }
                        case "PCC":
                        case "NCC":
                            {
                                stepSizeEpisodes = 4000;
                                break;
                            }
                        case "NAC":
                            {
                                stepSizeEpisodes = 5000;
                                break;
                            }
                        case "NRD":
                        case "EM":
                        case "ACC":
                            {
                                stepSizeEpisodes = 6000;
                                break;
                            }
                    }

                    // threshold is the per-report sleep in ms, and consoleDelayIncrement counts
                    // progress reports since the last throttle check; both feed the throttle
                    // block.
                    long prevCount = episodesProcessed;
                    int threshold = 0;
                    int consoleDelayIncrement = 0;
                    // Cleared here as well as in Reset, because repMod.Payload adds to it by
                    // reference during the loop.
                    episodesErrored = 0;
                    // Times each throttle step, restarted after every check.
                    Stopwatch TimerStopwatch = new Stopwatch();
                    TimerStopwatch.Start();

                    // console app is going too fast to observe manually: hack
                    if(ConsoleDelay > 0)
                    {
                        // For example, with ConsoleDelay at 4000 and 1500 ms already spent
                        // loading, the thread sleeps for 2500 ms.
                        long elapsed = sw.ElapsedMilliseconds;
                        if (elapsed < ConsoleDelay)
                            Thread.Sleep((int)(ConsoleDelay - elapsed));
                    }

                    // Grouping reads the sorted copy when one was made, otherwise the original
                    // file, opened read-only with shared read access.
                    using (FileStream stream = new FileStream(string.IsNullOrEmpty(inputFileSort) ? inputFile : inputFileSort, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        // The first line is taken as the header only when the input is declared to
                        // have one; otherwise it is treated as data.
                        if (!sr.EndOfStream)
                        {
                            // ignore header from input file.
                            if (inputFileHeader)
                            {
                                // keep header for the overall output
                                originalHeader = sr.ReadLine();
                            }
                        }

                        // The loop also continues while a lookahead payload is held, so the last
                        // group, read ahead at end of file, is still processed.
                        while (!sr.EndOfStream || nextPayload != null)
                        {
                            // Checked once per payload; the report is cancelled rather than
                            // finalised, and the summary is not written.
                            if (cancellor.IsCancellationRequested)
                            {
                                repMod.Cancel();
                                argsE.Severity = ErrorSeverity.Fail;
                                argsE.Message = "Grouping Cancelled";
                                argsE.EventTime = DateTime.Now;
                                errorHandler?.Invoke(this, argsE);
                                return false;
                            }

                            // Throttling runs once every stepSizeEpisodes episodes. If that step
                            // finished in under a second, the remaining time is either slept or
                            // spread over the progress reports that fell within the step. If the
                            // step took longer, the per-report delay is reduced, but never below
                            // zero.
                            if (episodesProcessed > (prevCount + stepSizeEpisodes))
                            {
                                // Example: a step of 400 ms gives sleeper 600; with 3 reports in
                                // the step, threshold grows by 200 ms per report. A step of 1300
                                // ms gives -300, so threshold drops by 100 but is floored at 0.
                                long sleeper = 1000 - TimerStopwatch.ElapsedMilliseconds;
                                if (sleeper > 0)
                                {
                                    // de-incentivise delay for small groups, maybe less than 10 seconds for 1, 2 or 3 million
                                    if (consoleDelayIncrement > 0)
                                    {
                                        // Integer division, so the spread delay is rounded toward
                                        // zero, for example 600 / 7 gives 85.
                                        threshold += (int)sleeper / consoleDelayIncrement; // shorter  time stepped
                                        consoleDelayIncrement = 0;
                                    }
                                    else
                                    {
                                        // No progress report fell within the step, so the whole
                                        // remainder is slept at once and no per-report delay is
                                        // kept.
                                        if (beginThrottle)
                                            Thread.Sleep((int)sleeper);
                                        threshold = 0; // reset to zero each group step
                                    }
                                }
                                else if (sleeper < 0)
                                {
                                    // this means we can speed up
                                    if (consoleDelayIncrement > 0)
                                    {
                                        threshold += (int)sleeper / consoleDelayIncrement; // shorter  time stepped
                                        if (threshold < 0)
                                            threshold = 0;
                                        consoleDelayIncrement = 0;
                                    }
                                    else
                                    {
                                        threshold = 0;
                                    }
                                }

                                // The next step is measured from here, and prevCount marks where
                                // it began.
                                TimerStopwatch.Restart();
                                prevCount = episodesProcessed;
                            }

                            // Cleared before the payload is read; GenerateJSON clears it again
                            // itself.
                            jsonString.Clear();
                            // The payload is empty when only empty lines were left.
                            if (GetPayload(sr).payloads.Count == 0)
                                continue;

                            // An empty result is the signal to retry.
                            string jsonInput = "";
                            // GenerateJSON is retried with a doubled buffer capacity whenever the
                            // buffer could not grow. Any other exception reaches the outer catch,
                            // which reports it.
                            do
                            {
                                try
                                {
                                    // GenerateJSON clears the buffer and returns its whole
                                    // content, so a successful call never returns an empty string.
                                    jsonInput = GenerateJSON(jsonString, currentPayload);
                                }
                                catch (OutOfMemoryException)
                                {
                                    jsonString.Capacity *= 2;
                                }
                            }
                            while (jsonInput == "");

                            // Because Process values are cached until Refresh, this sample only
                            // changes after a progress report has refreshed grouperProcess.
                            PrivMemory = grouperProcess.PrivateMemorySize64;
                            if (PrivMemory > PeakMemory)
                                PeakMemory = PrivMemory;

                            // The size is twice the request length, with a floor of 1024; a
                            // 300-character request gives 600, which is raised to 1024. A buffer
                            // that grew larger for an earlier payload has its capacity cut back to
                            // this size.
                            int bytesAllocated = 2 * jsonString.Length;
                            if (bytesAllocated < 1024)
                                bytesAllocated = 1024;
                            if (MaxBufferUsedSize < bytesAllocated)
                                MaxBufferUsedSize = bytesAllocated;

                            if (jsonString.Capacity > bytesAllocated)
                                jsonString.Capacity = bytesAllocated;

                            bool blankSortKey = false;
                            // capture missing sortkey fields (frailty?)
                            jsonString.Clear();
                            // When a required sort-key value is blank, this writes a ready-made
                            // failure reply into jsonString and returns true, so the plugin is not
                            // called for the payload.
                            blankSortKey = CheckBlankSortKey(currentPayload, jsonString);

                            while (!blankSortKey)
                            {
                                // A positive return is taken as the capacity the reply needs: the
                                // buffer is resized and Group is called again. Zero or less ends
                                // the loop with the reply in jsonString.
                                int newsize = grouper.Group(0, jsonInput, jsonString);
                                if (newsize > 0)
                                {
                                    jsonString.Capacity = newsize;
                                    if (MaxBufferAllocationSize < jsonString.Capacity)
                                        MaxBufferAllocationSize = jsonString.Capacity;
                                }
                                else
                                {
                                    blankSortKey = true;
                                }
                            }

                            // Headers are written once, just before the first payload, and only
                            // when output headers were requested.
                            if (outputFileHeaders && HeaderWritten == false)
                            {
                                repMod.Headers(originalHeader, currentPayload, inputFileHeader, mySchema, rdf);
                                HeaderWritten = true;
                            }

                            // The report module receives the reply along with the request and the
                            // record definition, and raises the errored counters through ref.
                            repMod.Payload(currentPayload, jsonString, ref episodesErrored, ref payloadsErrored, rdf, jsonInput);

                            payloadsProcessed++;
                            // Episodes advance by the number of rows in the payload, not by one.
                            episodesProcessed += currentPayload.payloads.Count;

                            // For example, 250 episodes out of 1000 records gives 25.0.
                            percentFinished = (100.0 * episodesProcessed) / inputRecordCount;

                            // A report is made when the percentage has gained at least one point
                            // since the last report, or when every record is done. After a report
                            // at 25.0, the next one comes at 26.0 or above.
                            if (percentFinished >= percentComplete + 1 || episodesProcessed == inputRecordCount)
                            {
                                grouperProcess.Refresh();

                                // The low-memory check runs only if the first counter reading
                                // before grouping succeeded.
                                if (ram > 0)
                                {
                                    try
                                    {
                                        // Each counter is disposed once read, so none pile up.
                                        using (RAMCounter = new PerformanceCounter("Memory", "Available MBytes"))
                                            ram = RAMCounter.NextValue();
                                    }
                                    catch (Exception)
                                    {

                                    }

                                    // The exception reaches the outer catch, which reports
                                    // "Exception: " plus this message and cancels the report.
                                    if (ram < 100)
                                    {
                                        throw new System.Exception("Less than 100Mb ram available, aborting.");
                                    }
                                }

                                // Counts reports within the current throttle step, so that the
                                // next check can spread its spare time over them.
                                ++consoleDelayIncrement;
                                // Output is flushed at each progress report rather than after each
                                // payload.
                                repMod.Flush();

                                percentComplete = percentFinished;
                                argsP.JobName = "Grouping";
                                argsP.EventTime = DateTime.Now;
                                argsP.Processed = episodesProcessed;
                                argsP.ProcessedPercentage = percentFinished;
                                argsP.Errors = episodesErrored;
                                argsP.ErrorsPercentage = (100.0 * episodesErrored) / episodesProcessed;
                                argsP.Total = inputRecordCount;
                                progressHandler?.Invoke(this, argsP);

                                // The delay set by the throttle block is applied once per progress
                                // report.
                                if(threshold > 0)
                                {
                                    //gets smaller as group in milliseconds decreases
                                    if (beginThrottle)
                                        Thread.Sleep(threshold);
                                }
                            }
                        }

                        // The end time and summary are recorded only when the loop reaches the end
                        // of the input; cancellation and exceptions skip both.
                        BatchEndTime = DateTime.Now;
                        repMod.Summary(BatchVersion, DBVersion, episodesProcessed, episodesErrored, payloadsProcessed, payloadsErrored, BatchEndTime, BatchStartTime, inputFile, outputFile, rdfFile, TariffVersion);
                    }


                }
                catch (Exception)
                {
                    // Rethrown unchanged, so the outer catch handles every failure from this
                    // block.
                    throw;
                }

            }
            catch (Exception ex)
            {
                // Any exception here, the low-memory abort included, becomes a Fail event, and the
                // report is cancelled instead of finalised.
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Exception: " + ex.Message;
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);

                repMod.Cancel();
                return false;
            }

            // Complete Abnormal file
            repMod.Finalise();

            // Measured from taskTime, which was reset just before the grouping loop.
            argsT.Message = "Grouping elapsed time";
            argsT.EventDuration = DateTime.Now - taskTime;
            argsT.EventTime = DateTime.Now;
            timerHandler?.Invoke(this, argsT);

            // Each size is divided by 1024 until it falls below 1024 or reaches TB; 3,221,225,472
            // bytes becomes 3,145,728 KB, then 3072 MB, then 3 GB, shown as "3GB".
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };

            double d1 = PeakMemory;
            int i1 = 0;
            for (; d1 >= 1024 && i1 < suffix.Length - 1; i1++, d1 /= 1024)
            { }

            // Without a sort these stay 0 and are shown as "0B".
            double d2 = MaxRamSort;
            int i2 = 0;
            for (; d2 >= 1024 && i2 < suffix.Length - 1; i2++, d2 /= 1024)
            { }

            double d3 = MaxRamMerge;
            int i3 = 0;
            for (; d3 >= 1024 && i3 < suffix.Length - 1; i3++, d3 /= 1024)
            { }

            argsE.Severity = ErrorSeverity.Info;
            argsE.Message = string.Format("Maximum memory used Grouping:{0:0.#}{1} Split:{2:0.#}{3} Merge:{4:0.#}{5}",
                d1, suffix[i1],
                d2, suffix[i2],
                d3, suffix[i3]
                );
            argsE.EventTime = DateTime.Now;
            errorHandler?.Invoke(this, argsE);

            // Spans the whole method from GroupingStartTime, so loading and sorting are included.
            TimeSpan taken = DateTime.Now - GroupingStartTime;

            argsE.Severity = ErrorSeverity.Info;

            // Uses the last progress report's values; with a Total of 1000 and 25 Errors this
            // gives 975 grouped (97.500%) and 25 ungrouped (2.500%).
            long metric = argsP.Total - argsP.Errors;
            double metricPercent = (100.0 * metric) / argsP.Total;
            double ungroupedPercent = (100.0 * argsP.Errors) / argsP.Total;

            metricPercent = Math.Round(metricPercent, 3);
            ungroupedPercent = Math.Round(ungroupedPercent, 3);

            // The placeholders are out of order: {3} is the time, shown as days.hh:mm:ss, for
            // example 0.01:02:03.
            argsE.Message = string.Format("Time taken {3} Processed {0} records, {1} records grouped ({4:#,0.000}%), {2} records ungrouped ({5:#,0.000}%) ",
                argsP.Total,
                metric, argsP.Errors,
                taken.ToString(@"d\.hh\:mm\:ss"),
                metricPercent, ungroupedPercent);
            argsE.EventTime = DateTime.Now;
            errorHandler?.Invoke(this, argsE);

            return true;
        }

        /// <summary>
        /// Backslash is replaced first, so the backslashes added by the later replacements are not
        /// doubled again. For example, a"b\c becomes a\"b\\c.
        /// </summary>
        private string JSONEscape(string input)
        {
            return input.Replace("\\", "\\\\")
                .Replace("/", "\\/")
                .Replace("\"", "\\\"")
                .Replace("\t", "\\t")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\f", "\\f")
                .Replace("\b", "\\b");
        }

        /// <summary>
        /// Checks the payload's first row for each sort-key column marked payload and nonblank,
        /// since all rows in a payload share those values. When any are blank, it writes a failure
        /// reply in place of a plugin call and returns true.
        /// </summary>
        public bool CheckBlankSortKey(Payload p, StringBuilder sb)
        {
            // With no sort key there is nothing to check, and the payload goes to the plugin.
            if (sortKey == null)
                return false;

            List<string> spell = new List<string>();
            List<string> episodes = new List<string>();

            foreach (SortKey sk in sortKey)
            {
                if (sk.payload == true && sk.nonblank == true)
                {
                    if (string.IsNullOrEmpty(p.payloads[0][sk.column]))
                    {
                        // A blank key column is recorded only when a schema input field has the
                        // same name, and it is sorted into the spell or episode lists by that
                        // field's section. Without such a field the blank value adds no error.
                        foreach (Field f in pluginInputs)
                        {
                            if (f.name == sk.name)
                            {
                                if (string.Equals(f.plugin.section, "spell", StringComparison.OrdinalIgnoreCase))
                                    spell.Add(f.plugin.name);
                                else
                                    episodes.Add(f.plugin.name);
                                break;
                            }
                        }
                    }
                }
            }

            if (spell.Count > 0 || episodes.Count > 0)
            {
                // The reply is marked unsuccessful, with a fixed HRG code and method flag "U" at
                // spell level and again on every episode.
                sb.Append("{ \"Success\":false");

                if (spell.Count > 0)
                {
                    // Spell-level errors appear once, at the top; episode-level errors are
                    // repeated inside every episode.
                    sb.Append(",\"Errors\":[");

                    for (int i = 0; i < spell.Count; i++)
                    {
                        if (i > 0)
                            sb.Append(",");
                        sb.Append("{\"Field\":\"");
                        sb.Append(spell[i]);
                        sb.Append("\",\"Message\":\"is blank\",\"Value\":\"\",\"Index\":\"\"}");
                    }

                    sb.Append("]");
                }

                sb.Append(",\"HRG\":\"UZ01Z\",\"GroupingMethodFlag\":\"U\"");
                sb.Append(",\"EpiCount\":\"");
                // EpiCount and the episode Ids are written as strings; three rows give
                // "EpiCount":"3" and Ids "1" to "3".
                sb.Append(string.Format("{0}", p.payloads.Count));
                sb.Append("\"");

                sb.Append(",\"Episodes\":[");

                for (int i = 0; i < p.payloads.Count; i++)
                {
                    if (i > 0)
                        sb.Append(",");
                    sb.Append("{\"Id\":\"");
                    sb.Append(string.Format("{0}", i + 1));
                    sb.Append("\",\"Success\":false,\"Errors\":[");

                    for (int j = 0; j < episodes.Count; j++)
                    {
                        if (j > 0)
                            sb.Append(",");
                        sb.Append("{\"Field\":\"");
                        sb.Append(episodes[j]);
                        sb.Append("\",\"Message\":\"is blank\",\"Value\":\"\",\"Index\":\"\"}");
                    }
                    sb.Append("],\"HRG\":\"UZ01Z\",\"GroupingMethodFlag\":\"U\"}");
                }
                sb.Append("]");

                sb.Append("}");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the request as {"Group":plugin name, optional extra item name lists,
        /// "Spell":{spell values..., "Episodes":[{...}, ...]}}. Episodes sits inside the Spell
        /// object, and the request ends with two closing braces. The buffer is cleared first, and
        /// the result is its whole content.
        /// </summary>
        public string GenerateJSON(StringBuilder sb, Payload p)
        {
            string data = "";

            sb.Clear();
            sb.Append("{\"Group\":\"");
            sb.Append(mySchema.pluginName);
            sb.Append("\",");

            // Special case: RecordDefinition doesn't have a method to do this yet
            if (sortKey == null)
                rdf.CleanLine(p);

            string picture = "";
            string extract = "";

            // Extra Items
            if (mySchema.extraSpellItems != null)
            {
                // Only the names of the extra items are sent; the trailing comma is safe because
                // "Spell" always follows.
                sb.Append("\"ExtraSpellItems\":[");
                for (int i = 0; i < mySchema.extraSpellItems.Length; i++)
                {
                    if (i > 0)
                        sb.Append(",");

                    Field f = mySchema.extraSpellItems[i];
                    sb.Append("\"" + f.name + "\"");
                }
                sb.Append("],");
            }

            if (mySchema.extraEpisodeItems != null)
            {
                sb.Append("\"ExtraEpisodeItems\":[");
                for (int i = 0; i < mySchema.extraEpisodeItems.Length; i++)
                {
                    if (i > 0)
                        sb.Append(",");

                    Field f = mySchema.extraEpisodeItems[i];
                    sb.Append("\"" + f.name + "\"");
                }
                sb.Append("],");
            }


            sb.Append("\"Spell\":{");

            int spellOutputCount = 0;
            // Spell values come from the first row only. A column beyond that row's length gives
            // an empty string. Fields whose columns are null, which GetInputFieldMapping leaves
            // that way for non-array fields absent from the record definition, are sent only when
            // named RowNo.
            foreach (Field f in pluginInputs)
            {
                picture = "";
                extract = "";

                if (f.columns != null)          // dynamic fields have columns == null
                {
                    if (f.plugin != null && string.Equals(f.plugin.section, "spell", StringComparison.OrdinalIgnoreCase))
                    {
                        if (f.rdfIgnore == false)
                        {
                            RdfEntry entry = rdf.Entry(f.name);
                            if (entry != null)
                            {
                                if (!string.IsNullOrEmpty(entry.Picture))
                                    picture = entry.Picture;
                                if (!string.IsNullOrEmpty(entry.Extract))
                                    extract = entry.Extract;
                            }
                        }

                        if (spellOutputCount > 0)
                            sb.Append(",");

                        data = "";
                        if (f.columns[0] < p.payloads[0].Length)
                        {
                            data = p.payloads[0][f.columns[0]];
                        }

                        data = JSONEscape(data);

                        sb.Append(string.Format("\"{0}\":\"{1}\"", f.plugin.name, data));
                        spellOutputCount++;
                    }
                }
                else
                {
                    if (f.plugin != null && string.Equals(f.plugin.section, "spell", StringComparison.OrdinalIgnoreCase) && f.name == "RowNo")
                    {
                        if (spellOutputCount > 0)
                            sb.Append(",");

                        // The dynamic RowNo field carries the payload's originalRowNo, the number
                        // of its first data line.
                        sb.Append(string.Format("\"{0}\":\"{1}\"", f.plugin.name, p.originalRowNo));
                        spellOutputCount++;
                    }
                }
            }

            // A comma is needed before "Episodes" only when at least one spell value was written.
            if (spellOutputCount > 0)
                sb.Append(",");
            sb.Append("\"Episodes\":[");

            // One object per row in the payload, holding that row's episode-section fields.
            for (int i = 0; i < p.payloads.Count; i++)
            {
                if (i > 0)
                    sb.Append(",");
                sb.Append("{");

                int outputCount = 0;
                foreach (Field f in pluginInputs)
                {
                    picture = "";
                    extract = "";

                    if (f.columns != null)          // dynamic fields have columns == null
                    {
                        if (f.plugin != null && string.Equals(f.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                        {
                            // An array field's trailing blank elements are dropped. The backward
                            // scan finds the last non-empty element in this row, and everything
                            // from the first element to that one is sent. Values "A","","B","",""
                            // give ["A","","B"], and all blanks give [].
                            if (f.array != null)
                            {
                                if (outputCount > 0)
                                    sb.Append(",");
                                sb.Append(string.Format("\"{0}\":[", f.plugin.name));

                                // The scan starts from the last mapped column, and columns beyond
                                // the row's length are passed over.
                                int c = f.columns.Count - 1;

                                for (; c >= 0; c--)
                                {
                                    // get size of array for payload index
                                    if (f.columns[c] < p.payloads[i].Length)
                                    {
                                        data = p.payloads[i][f.columns[c]];
                                        if (data != "")
                                            break;
                                    }
                                }

                                if (c >= 0)
                                {
                                    bool firstRow = true;

                                    // Sends elements 0 to c in order; blanks in the middle are
                                    // kept so that element positions stay the same.
                                    for (int k = 0; k <= c; k++)
                                    {
                                        if (!string.IsNullOrEmpty(picture))
                                            picture = "";
                                        if (!string.IsNullOrEmpty(extract))
                                            extract = "";

                                        if (f.rdfIgnore == false)
                                        {
                                            RdfEntry entry = null;
                                            // The record-definition name follows the field's
                                            // format, or the default of name, underscore and two
                                            // digits; element k = 2 of field X looks up "X_03".
                                            if (!string.IsNullOrEmpty(f.format))
                                                entry = rdf.Entry(string.Format(f.format, f.name, k + 1));
                                            else
                                                entry = rdf.Entry(string.Format("{0}_{1:00}", f.name, k + 1));

                                            if (entry != null)
                                            {
                                                if (!string.IsNullOrEmpty(entry.Picture))
                                                    picture = entry.Picture;
                                                if (!string.IsNullOrEmpty(entry.Extract))
                                                    extract = entry.Extract;
                                            }
                                        }

                                        int column = f.columns[k];

                                        data = "";
                                        if (p.payloads[i].Length > column)
                                        {
                                            data = p.payloads[i][column];
                                        }

                                        data = JSONEscape(data);

                                        if (firstRow == false)
                                            sb.Append(",");
                                        sb.Append(string.Format("\"{0}\"", data));

                                        firstRow = false;
                                    }
                                }

                                sb.Append("]");
                                outputCount++;
                            }
                            else
                            {
                                // single value
                                if (!string.IsNullOrEmpty(picture))
                                    picture = "";
                                if (!string.IsNullOrEmpty(extract))
                                    extract = "";

                                if (f.rdfIgnore == false)
                                {
                                    RdfEntry entry = rdf.Entry(f.name);
                                    if (entry != null)
                                    {
                                        if (!string.IsNullOrEmpty(entry.Picture))
                                            picture = entry.Picture;
                                        if (!string.IsNullOrEmpty(entry.Extract))
                                            extract = entry.Extract;
                                    }
                                }

                                // A single value is read from column 0 of this row and becomes an
                                // empty string when the row is too short.
                                data = "";
                                if (p.payloads[i].Length > f.columns[0])
                                {
                                    data = p.payloads[i][f.columns[0]];
                                }

                                data = JSONEscape(data);

                                if (outputCount > 0)
                                    sb.Append(",");
                                sb.Append(string.Format("\"{0}\":\"{1}\"", f.plugin.name, data));
                                outputCount++;
                            }
                        }
                    }
                    else
                    {
                        // dynamic field (dynamic fields have section but no columns
                        if (f.plugin != null && string.Equals(f.plugin.section, "episode", StringComparison.OrdinalIgnoreCase) && f.name == "RowNo")
                        {
                            if (outputCount > 0)
                                sb.Append(",");

                            sb.Append(string.Format("\"{0}\":\"{1}\"", f.plugin.name, p.originalRowNo));
                            outputCount++;
                        }
                    }
                }

                sb.Append("}");
            }

            sb.Append("]");

            // The first brace closes the Spell object, which holds Episodes, and the second closes
            // the request.
            sb.Append("}");
            sb.Append("}");

            return sb.ToString();
        }

        /// <summary>
        /// Returns the next group of consecutive rows whose payload sort-key values are equal. The
        /// first row of the following group is held back in nextPayload and returned first on the
        /// next call. Without a sort key, each non-empty line is returned as a payload of its own.
        /// </summary>
        public Payload GetPayload(StreamReader reader)
        {
            // Create/Load payload container
            if (nextPayload != null)
            {
                // The row read ahead last time opens this group, already carrying its sort key and
                // row number.
                currentPayload = nextPayload;
                nextPayload = null;
            }
            else if (currentPayload == null)
            {
                // First call: no payload exists yet.
                currentPayload = new Payload();
            }
            else
            {
                // Reused after Payload.Clear instead of being replaced.
                currentPayload.Clear();
            }

            // At end of input the promoted lookahead is returned unchanged; this is how the last
            // group reaches the loop once the reader is exhausted.
            if (reader.EndOfStream)
            {
                return currentPayload;
            }

            // Inside do/while, continue jumps to the EndOfStream test, so a blank last line ends
            // the loop and returns the rows gathered so far.
            do
            {
                // Create data rows containing a unique patient or episode
                var line = reader.ReadLine();
                // Empty lines are not records.
                if (line.Length == 0)
                    continue;
                // Fields are split on commas with double-quote quoting; RowNo rises only for
                // non-empty lines, so it is one-based over data lines alone.
                var fields = Common.CsvReader.CsvReader.SplitText(line, ',', '"', true).ToArray();
                RowNo++;

                // With no sort key, every non-empty line is its own payload and no lookahead row
                // is ever kept.
                if (sortKey == null)
                {
                    // If no sortkeys to check we have no nextPayload
                    currentPayload.payloads.Add(fields);
                    if (currentPayload.originalRowNo == 0)
                        currentPayload.originalRowNo = RowNo;
                    return currentPayload;
                }

                // Only keys marked payload take part. "alpha" compares as strings and "numeric" as
                // ints, where an unparsable value counts as 0, so "abc" matches "0". "filename"
                // and unknown types add nothing.
                List<SortItem> contextKey = new List<SortItem>();
                foreach (SortKey sk in sortKey)
                {
                    if (sk.payload)
                    {
                        switch (sk.type)
                        {
                            case "alpha":
                                {
                                    contextKey.Add(new StringSortItem(fields[sk.column]));
                                    break;
                                }
                            case "numeric":
                                {
                                    int value = 0;
                                    int.TryParse(fields[sk.column], out value);
                                    contextKey.Add(new IntSortItem(value));
                                    break;
                                }
                            case "filename":
                                {
                                    break;
                                }
                        }
                    }
                }

                // A non-empty stored key means the group already has rows to compare against.
                if (currentPayload.sortkey.Count > 0)
                {
                    bool match = true;

                    // Items are compared by position; the first difference ends the group.
                    for (int i = 0; i < contextKey.Count; i++)
                    {
                        if (contextKey[i].CompareTo(currentPayload.sortkey[i]) != 0)
                        {
                            match = false;
                            break;
                        }
                    }

                    if (match == true)
                    {
                        currentPayload.payloads.Add(fields);
                        if (currentPayload.originalRowNo == 0)
                            currentPayload.originalRowNo = RowNo;
                    }
                    else
                    {
                        // A row with a different key starts the next payload and is kept as
                        // lookahead, and the completed group is returned without it.
                        nextPayload = new Payload();
                        nextPayload.payloads.Add(fields);
                        nextPayload.originalRowNo = RowNo;
                        nextPayload.sortkey = contextKey;
                        return currentPayload;
                    }
                }
                else
                {
                    // The first row of an empty payload sets that payload's key.
                    currentPayload.payloads.Add(fields);
                    if (currentPayload.originalRowNo == 0)
                        currentPayload.originalRowNo = RowNo;
                    currentPayload.sortkey = contextKey;
                }
            }
            while (!reader.EndOfStream);

            // End of input was reached while every row still matched, so the group is returned
            // with no lookahead.
            return currentPayload;
        }

        /// <summary>
        /// Counts the data records in the unsorted input; the count is the denominator of every
        /// progress percentage.
        /// </summary>
        public long GetInputFileRecordSize()
        {
            long records = 0;

            try
            {
                using (FileStream stream = new FileStream(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader sr = new StreamReader(stream))
                {
                    if (!sr.EndOfStream)
                    {
                        // ignore header from input file.
                        if (inputFileHeader)
                        {
                            sr.ReadLine();
                        }
                    }

                    // Every non-empty line after the header counts as a record. This total is the
                    // denominator for the progress percentages.
                    while (!sr.EndOfStream)
                    {
                        if (sr.ReadLine().Length > 0)
                            records++;
                    }
                }
            }
            catch (Exception e)
            {
                // A read error is reported and the count becomes 0, which Process treats as an
                // empty input.
                argsE.Message = string.Format("Error: reading input file: {0})", e.Message);
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
                records = 0;
            }

            return records;

        }

        /// <summary>
        /// Turns record-definition names into zero-based column positions on each input field,
        /// treating GetColumnFromName results above 0 as found. It also builds the field-name and
        /// friendly-name maps that repMod.Map uses for labelling outputs.
        /// </summary>
        public void GetInputFieldMapping()
        {
            episodeFieldNames.Clear();
            episodeFriendlyNames.Clear();
            spellFieldNames.Clear();
            spellFriendlyNames.Clear();

            foreach (Field f in pluginInputs)
            {
                if (f.array != null)
                {
                    // Array logic: get number of from rdf as upper limit
                    f.columns = new List<int>();

                    // Array fields try element numbers 1 to 99. Every name found is added in order
                    // and names missing are skipped, so columns for X_01, X_02 and X_04 give a
                    // list of three.
                    for (int i = 1; i < 100; i++)
                    {
                        string fieldRDFName = "";
                        if (!string.IsNullOrEmpty(f.format))
                        {
                            fieldRDFName = string.Format(f.format, f.name, i);
                        }
                        else
                        {
                            // With no format, element 7 of field X is looked up as "X_07".
                            fieldRDFName = string.Format("{0}_{1:00}", f.name, i);
                        }

                        int tmpCol = rdf.GetColumnFromName(fieldRDFName);
                        // Elements absent from the record definition add no column.
                        if (tmpCol > 0)
                        {
                            //We need to ID all episode diagnosis for grouping flags
                            f.columns.Add(tmpCol - 1);          // column number in payload is zero-based

                            if (f.rdfIgnore == false && f.plugin != null && string.Equals(f.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                            {
                                // Keys are the plugin name with a zero-based index, so element 1
                                // is stored as "P:0". Only episode-section array elements are
                                // recorded, and only when not marked rdfIgnore.
                                episodeFieldNames[string.Format("{0}:{1}", f.plugin.name, i - 1)] = fieldRDFName;
                                // The first element uses friendlyName1 when set; every other
                                // element, and the first without friendlyName1, uses friendlyName
                                // when present.
                                if (i == 1 && !string.IsNullOrEmpty(f.friendlyName1))
                                {
                                    episodeFriendlyNames[string.Format("{0}:{1}", f.plugin.name, i - 1)] = f.friendlyName1;
                                }
                                else if (!string.IsNullOrEmpty(f.friendlyName))
                                {
                                    episodeFriendlyNames[string.Format("{0}:{1}", f.plugin.name, i - 1)] = f.friendlyName;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Standard input value
                    int col = rdf.GetColumnFromName(f.name);
                    // A plain field missing from the record definition gets no columns, which
                    // GenerateJSON treats like a dynamic field.
                    if (col > 0)
                    {
                        f.columns = new List<int>();
                        f.columns.Add(col - 1);                 // column number in payload is zero-based

                        // Any section other than episode, compared without case, goes to the spell
                        // maps.
                        if (f.rdfIgnore == false && f.plugin != null)
                        {
                            if (string.Equals(f.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                            {
                                episodeFieldNames[f.plugin.name] = f.name;
                                episodeFriendlyNames[f.plugin.name] = f.friendlyName;
                            }
                            else
                            {
                                spellFieldNames[f.plugin.name] = f.name;
                                spellFriendlyNames[f.plugin.name] = f.friendlyName;
                            }
                        }
                    }
                }
            }

            // Episode output fields add their friendly name only when the plugin name is not
            // already there, so names taken from the inputs win.
            foreach (Field f in mySchema.outputFields)
            {
                // Update friendly episode output field name
                if (f.plugin != null && f.plugin.section != null && string.Equals(f.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(f.plugin.friendlyName))
                    {
                        if (episodeFriendlyNames.ContainsKey(f.plugin.name) == false)
                            episodeFriendlyNames[f.plugin.name] = f.plugin.friendlyName;
                    }
                }

            }
        }

        /// <summary>
        /// Writes the sorted copy of the input beside the output file and records the sort's memory
        /// peaks. It returns the sort's own success flag.
        /// </summary>
        public bool SortInputFile()
        {
            MergeSort sort = new MergeSort(rdf);

            // For an output of "/data/run.csv" this gives "/data/run_sort.csv"; a bare file name
            // gives an empty directory and "run_sort.csv".
            inputFileSort = Path.Combine(outputPath, outputRoot) + "_sort.csv";

            // The sort reports success by returning true.
            bool ret = sort.Sort(
                inputFile,
                inputFileSort,
                inputFileHeader,
                1000000,
                sortKey,
                rdf,
                progressHandler,
                cancellor,
                _stripSortFileHeader
                );

            // The memory peaks are read even when the sort failed, so the values come from the
            // sort object either way.
            MaxRamSort = sort.MaxRamSort;
            MaxRamMerge = sort.MaxRamMerge;

            // reduce memory usage for grouping
            GC.Collect();

            return ret;
        }

        /// <summary>
        /// Sets the plugin manager and data directory for callers that use the setters directly
        /// instead of Process with a config.
        /// </summary>
        public void setPluginManager(PluginManager p, string datapath)
        {
            pm = p;
            pm_data = datapath;
        }

        /// <summary>
        /// Any exception from the check is caught and counts as not existing.
        /// </summary>
        public bool testFileExists(string file)
        {
            bool ret = false;
            try
            {
                if (File.Exists(file))
                {
                    ret = true;
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// The file counts as readable only if it exists and can be opened read-only with shared
        /// read access.
        /// </summary>
        public bool testFileReadable(string file)
        {
            bool ret = false;

            if (testFileExists(file))
            {
                try
                {
                    using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        ret = true;
                    }
                }
                catch (Exception)
                {

                }

            }
            return ret;
        }

        /// <summary>
        /// Accepts byte values 32 to 127, plus tab (9), LF (10) and CR (13); for example 7 and 233
        /// are both rejected.
        /// </summary>
        private bool testByteAscii(byte data)
        {
            if (data < 32 && data != 10 && data != 13 && data != 9)
                return false;

            if (data > 127)
                return false;

            return true;
        }

        /// <summary>
        /// In C#, files contain binary data.  Strings are unicode which makes them 16 bit rather than 8 bit.
        /// This test becomes tedious to determine whether input files only contain ASCII characters.
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public bool testFileAscii(string file)
        {
            bool ret = false;

            if (testFileReadable(file))
            {
                bool found = false;
                try
                {
                    InputFileType bom = InputFileType.Unknown;
                    byte[] bomCheck = new byte[4];

                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        stream.Read(bomCheck, 0, 4);
                    }

                    // FE FF marks big-endian UTF-16, FF FE little-endian UTF-16, and EF BB BF
                    // UTF-8; anything else stays Unknown and is scanned byte by byte.
                    if (bomCheck[0] == 0xfe && bomCheck[1] == 0xff)
                        bom = InputFileType.UTF16BE;
                    else if (bomCheck[0] == 0xff && bomCheck[1] == 0xfe)
                        bom = InputFileType.UTF16LE;
                    else if (bomCheck[0] == 0xef && bomCheck[1] == 0xbb && bomCheck[2] == 0xbf)
                        bom = InputFileType.UTF8BOM;

                    // The file is reopened so that the scan starts from offset 0 and can skip
                    // exactly the length of the mark.
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        byte[] buffer = new byte[5000];
                        int readLen = 0;

                        if (bom == InputFileType.UTF8BOM)
                            stream.Read(buffer, 0, 3);
                        else
                        {
                            switch (bom)
                            {
                                case InputFileType.UTF16LE:
                                case InputFileType.UTF16BE:
                                    stream.Read(buffer, 0, 2);
                                    break;
                            }
                        }

                        // flip toggles once per byte and keeps its value from one block to the
                        // next, so pairs stay aligned across the 5000-byte boundary. The first
                        // byte after the mark has flip true.
                        bool flip = true;       // alternate odd/even

                        while (!found && ((readLen = stream.Read(buffer, 0, 5000)) > 0))
                        {
                            for (int i = 0; i < readLen; i++, flip = !flip)
                            {
                                if (bom == InputFileType.UTF16BE)
                                {
                                    // Big-endian: the high byte comes first and must be 0, then
                                    // the low byte must pass the ASCII test, so "A" must be 00 41.
                                    if (flip)
                                    {
                                        if (buffer[i] != 0)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (!testByteAscii(buffer[i]))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                else if (bom == InputFileType.UTF16LE)
                                {
                                    // Little-endian: the low byte comes first and must pass the
                                    // ASCII test, then the high byte must be 0, so "A" must be 41
                                    // 00.
                                    if (flip == false)
                                    {
                                        if (buffer[i] != 0)
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        if (!testByteAscii(buffer[i]))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    if (bom == InputFileType.UTF8 || bom == InputFileType.UTF8BOM || bom == InputFileType.Unknown)
                                    {
                                        if (!testByteAscii(buffer[i]))
                                        {
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {

                }


                // The result is true only when the file was readable and no byte failed the test.
                if (found == false)
                {
                    ret = true;
                }
            }
            return ret;
        }

        #region Property Setters 

        /// <summary>
        /// Path and header flag are stored even on failure. A non-ASCII file raises a Warning and
        /// returns false, which Process with a config then reports as a failure.
        /// </summary>
        public bool setInputFile(string file, bool hasHeader)
        {
            bool ret = false;

            inputFile = file;
            inputFileHeader = hasHeader;

            if (testFileExists(file) && testFileReadable(file))
            {
                if (!testFileAscii(file))
                {
                    argsE.Severity = ErrorSeverity.Warning;
                    argsE.Message = "Non-ASCII characters detected: " + file + ".";
                    argsE.EventTime = DateTime.Now;
                    errorHandler?.Invoke(this, argsE);
                }
                else
                    ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Performs no checks and always returns true; it only stores the path and splits out the
        /// directory and root name used for the sort file.
        /// </summary>
        public bool setOutputFile(string file, bool addHeaders)
        {
            bool ret = true;
            outputFile = file;

            outputPath = Path.GetDirectoryName(file);
            outputRoot = Path.GetFileNameWithoutExtension(file);
            outputFileHeaders = addHeaders;

            return ret;
        }

        /// <summary>
        /// Lists the names of the loaded schemas, first loading them from the only listed plugin
        /// when none are loaded. With zero or several plugins and nothing loaded, it returns an
        /// empty list.
        /// </summary>
        public List<string> getLogic()
        {
            List<string> logics = new List<string>();

            if (pluginSchemas == null)
            {
                List<PluginManager.PluginElement> eligible = pm.ListPlugins();
                if (eligible.Count == 1)
                {
                    GetPluginSchemas(eligible);
                }
            }

            // Schemas loaded by an earlier call or by setLogic are listed too.
            if (pluginSchemas != null)
            {
                foreach (Schema schema in pluginSchemas.schemas)
                {
                    logics.Add(schema.name);
                }
            }

            return logics;
        }

        public void setPackageVersion(string version)
        {
            BatchVersion = version;
        }

        /// <summary>
        /// Stores the logic name and, when no schemas are loaded, loads them from the selected
        /// plugin, or from the only plugin listed. Returns true when the name matches a schema
        /// exactly, or when it is empty so that Process can identify it later.
        /// </summary>
        public bool setLogic(string l)
        {
            bool ret = false;
            logic = l;

            // Override everything as we know we need an explicit logic. A plugin selected by the
            // caller is the only one eligible.
            if (pluginSchemas == null)
            {
                // A selected plugin makes a one-item list, so the count check below can only fail
                // when nothing is selected.
                List<PluginManager.PluginElement> eligible = pmElement != null ? new List<PluginManager.PluginElement> { pmElement } : pm.ListPlugins();
                if (eligible.Count == 1)
                {
                    GetPluginSchemas(eligible);
                }
                else
                {
                    argsE.Severity = ErrorSeverity.Fail;
                    argsE.Message = string.Format("Wrong number of plugins detected:{0}", eligible.Count);
                    argsE.EventTime = DateTime.Now;
                    errorHandler?.Invoke(this, argsE);
                }
            }

            if (pluginSchemas != null)
            {
                foreach (Schema schema in pluginSchemas.schemas)
                {
                    if (schema.name == logic)
                    {
                        ret = true;
                    }
                }
            }
            else
            {
                argsE.Severity = ErrorSeverity.Fail;
                argsE.Message = "Failed to load plugins";
                argsE.EventTime = DateTime.Now;
                errorHandler?.Invoke(this, argsE);
            }

            // No logic supplied - see if we can detect
            if (string.IsNullOrEmpty(logic))
            {
                // An empty name is accepted even if schema loading failed; Process then loads the
                // schemas again and works out the logic.
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Same checks as setInputFile: the path is always stored, and a non-ASCII file gives a
        /// Warning and false.
        /// </summary>
        public bool setRecordDefinitionFile(string file)
        {
            bool ret = false;

            rdfFile = file;

            if (testFileExists(file) && testFileReadable(rdfFile))
            {
                if (!testFileAscii(rdfFile))
                {
                    argsE.Severity = ErrorSeverity.Warning;
                    argsE.Message = "Non-ASCII characters detected: " + rdfFile + ".";
                    argsE.EventTime = DateTime.Now;
                    errorHandler?.Invoke(this, argsE);
                }
                else
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Load RecordDefinitionFile for data file
        /// </summary>
        /// <returns></returns>
        public bool GetRecordDefinition()
        {
            // A new definition is built on every call, and success is whatever LoadFromFile
            // returns.
            rdf = new RecordDefinition();
            return rdf.LoadFromFile(rdfFile);
        }
        #endregion 

        #region Version Methods 

        //
        // collect version information from shipping components
        //
        public bool GetVersions(string Name)
        {
            // Batch/Upload Version

            if (string.IsNullOrEmpty(BatchVersion))
            {
                // Used when no package version was given; it is overwritten by the assembly
                // version, or by the exception message if reading that fails.
                BatchVersion = "Batch=N/A";

                try
                {
                    System.Reflection.AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();
                    BatchVersion = "Batch=" + assemblyName.Version.ToString();
                }
                catch (Exception e)
                {
                    BatchVersion = "Batch=" + e.Message;
                }
            }

            // Plugin version from selected plugin
            PluginVersion = string.Format("Grouper={0}.{1}.{2}", pmElement.Name, pmElement.VersionMajor, pmElement.VersionMinor);

            // Database version from principals
            try
            {
                // The version is the first line of an encrypted file at
                // pm_data/Name/DBVersion.csv.enc. On failure the exception message is stored
                // instead and shows up in the "Using Database version" message.
                StringBuilder builder = new StringBuilder();

                EncryptedCsvReader csv = new EncryptedCsvReader(Name + "ENCRYPTION_KEY_SUFFIX");
                foreach (string line in csv.GetFileLines(pm_data + Path.DirectorySeparatorChar + Name + Path.DirectorySeparatorChar + "DBVersion.csv.enc", 0))
                {
                    builder.Append(line);
                    break;      // single line file
                }
                DBVersion = builder.ToString();
            }
            catch (Exception e)
            {
                DBVersion = e.Message;
            }

            // Tariff version from principals
            try
            {
                // Same pattern for the tariff version, read from Pricing_Version.csv.enc; it goes
                // into repMod.Summary.
                StringBuilder builder = new StringBuilder();

                EncryptedCsvReader csv = new EncryptedCsvReader(Name + "ENCRYPTION_KEY_SUFFIX");
                foreach (string line in csv.GetFileLines(pm_data + Path.DirectorySeparatorChar + Name + Path.DirectorySeparatorChar + "Pricing_Version.csv.enc", 0))
                {
                    builder.Append(line);
                    break;      // single line file
                }
                TariffVersion = builder.ToString();
            }
            catch (Exception e)
            {
                TariffVersion = e.Message;
            }

            // Always returns true, because every failure is turned into version text instead.
            return true;
        }

        #endregion

        #region pluginSchemas Methods 
        /// <summary>
        /// Builds a mapping from the names of all plugins in the list and resolves schemas for the
        /// first one only. An exception leaves pluginSchemas as it was and returns false; a null
        /// result sets it to null and also returns false.
        /// </summary>
        public bool GetPluginSchemas(List<PluginManager.PluginElement> plist)
        {
            bool ret = false;

            try
            {
                RdfMapping.RdfMapping m = new RdfMapping.RdfMapping(plist.Select(t => t.Name), pm_data);
                pluginSchemas = m.ResolveModes(plist[0].Name);
                if (pluginSchemas != null)
                    ret = true;
            }
            catch (Exception)
            {

            }

            return ret;
        }


        #endregion
    }
}
