/*
 * Sorts a CSV file of any size by chosen key columns as an external merge sort, and maps field
 * names to columns and cleans field values through RecordDefinition. MergeSort.Sort counts the
 * input lines and resolves key names to columns. It then handles any header and calls Merge, which
 * first calls Split. Split cuts the records into chunks, sorts each chunk by its key fields and
 * then by original row number, and writes each chunk to its own temporary file. Merge then
 * repeatedly takes the smallest head line across those files into the output and deletes them. One
 * progress-args object is filled in place and passed to the handler, and peak private memory is
 * recorded for each phase.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Common.CsvReader;
using System.Threading;
using Obtanix.Grouper.PluginLoader;
using System.Globalization;
using SortKey = Obtanix.Grouper.RdfMapping.SortKey;

namespace Obtanix.Grouper.Batch
{
    public class BatchProcessorEventArgs : EventArgs
    {
        public String Message { get; set; }
        public DateTime eventTime { get; set; }
    }

    public class BatchProcessorTimedEventArgs : BatchProcessorEventArgs
    {
        /// <summary>
        /// Duration of an operation
        /// </summary>
        public TimeSpan eventDuration { get; set; }
    }

    public class BatchProcessorProgressEventArgs : BatchProcessorEventArgs
    {
        public int Count { get; set; }
        public int Total { get; set; }
        public int Errors { get; set; }
    }

    public class BatchGrouperErrorArgs : EventArgs
    {
        public String Message { get; set; }
        public DateTime EventTime { get; set; }
        public ErrorSeverity Severity { get; set; }
    }

    /// <summary>
    /// Filled by MergeSort: Processed and Total count data records without the header, and
    /// ProcessedPercentage is 100 × Processed / Total; MergeSort never sets Errors or
    /// ErrorsPercentage.
    /// </summary>
    public class BatchGrouperProgressArgs : EventArgs
    {
        public DateTime EventTime { get; set; }
        public long Processed { get; set; }
        public long Total { get; set; }
        public long Errors { get; set; }
        public double ProcessedPercentage { get; set; }
        public double ErrorsPercentage { get; set; }
        public String JobName { get; set; }
    }

    public class BatchGrouperTimerArgs : EventArgs
    {
        public String Message { get; set; }
        public DateTime EventTime { get; set; }
        /// <summary>
        /// Duration of an operation
        /// </summary>
        public TimeSpan EventDuration { get; set; }
    }

    /// <summary>
    /// Holds per-run state in fields that Sort sets before it calls Merge, so Merge, Split and the
    /// item readers must only run from inside Sort.
    /// </summary>
    internal class MergeSort
    {
        /// <summary>
        /// Used to clean each input line during Split; the rdf passed to Sort only resolves key
        /// names to columns.
        /// </summary>
        RecordDefinition _rdf;
        /// <summary>
        /// Maximum records per chunk file; Split replaces 0 with the record count.
        /// </summary>
        long sortSize;
        /// <summary>
        /// Non-empty input lines, header excluded once Sort has read it.
        /// </summary>
        long inputRecords;
        /// <summary>
        /// Base path for the output and for chunk names such as output.m0.csv.
        /// </summary>
        string outputFile;
        /// <summary>
        /// Running input row number given to each record. It starts at zero with the instance and
        /// Sort does not reset it.
        /// </summary>
        long readLines;
        /// <summary>
        /// Running sequence number appended to each merged output line. It also starts at zero with
        /// the instance.
        /// </summary>
        long writtenLines;
        SortKey[] sortKey;
        /// <summary>
        /// Highest zero-based column any key reads; rows shorter than this plus one are padded so
        /// indexing cannot go out of range.
        /// </summary>
        int maxSortCol;
        CancellationToken _cancellor;
        /// <summary>
        /// A single instance mutated for every report, so a handler that keeps the reference sees
        /// later values.
        /// </summary>
        BatchGrouperProgressArgs _argsP;
        ProgressHandler _progressHandler;
        bool _stripHeader;

        /// <summary>
        /// Peak private memory in bytes seen during Split (MaxRamSort) and Merge (MaxRamMerge);
        /// these values only ever increase.
        /// </summary>
        public long MaxRamSort = 0;
        public long MaxRamMerge = 0;
        private Process currentProc;

        public MergeSort(RecordDefinition rdf)
        {
            _rdf = rdf;
            currentProc = Process.GetCurrentProcess();
        }

        /// <summary>
        /// Returns false when the input is empty, a sort key name cannot be resolved, there is no
        /// sort key, cancellation is requested or any exception occurs. The output
        /// file is created before those checks, so it may be left empty or partial on failure.
        /// </summary>
        public bool Sort(string input,
                            string output,
                            bool hasheader,
                            int recordlimit,
                            SortKey[] sKey,
                            RecordDefinition rdf,
                            ProgressHandler progressHandler,
                            CancellationToken cancellationToken,
                            bool stripHeader)
        {
            _progressHandler = progressHandler;
            _argsP = new BatchGrouperProgressArgs();
            _cancellor = cancellationToken;
            _stripHeader = stripHeader;

            long Total = 0;
            bool bResult = true;
            sortKey = sKey;
            sortSize = recordlimit;
            outputFile = output;
            Stopwatch elapsed = new Stopwatch();
            elapsed.Start();

            try
            {
                // Counts every non-empty line including any header; the total reported in
                // progress leaves the header out.
                inputRecords = this.GetNumInputRecords(input);
                // Example: a file with a header and 250 data lines counts 251, so Total is 250.
                Total = hasheader ? inputRecords - 1 : inputRecords;
                _argsP.JobName = "Sort - Split";
                _argsP.Total = Total;

                if (inputRecords > 0)
                {
                    using (StreamWriter sw = new StreamWriter(output))
                    {
                        using (StreamReader sr = new StreamReader(input))
                        {
                            for (int i = 0; i < sortKey.Length; i++)
                            {
                                SortKey s = sortKey[i];
                                // A key with column below 1 is looked up by name.
                                // GetColumnFromName gives 0 for an unknown name, and that fails
                                // the sort. The 1-based result is stored zero-based, so a name on
                                // column 3 reads data[2]. A key that already has a column of 1 or
                                // more is used as given as an index.
                                if (s.column < 1)
                                {
                                    int colno = rdf.GetColumnFromName(s.name);
                                    if (colno < 1)
                                    {
                                        return false;
                                    }
                                    s.column = colno - 1;
                                }
                                if (s.column > maxSortCol)
                                {
                                    maxSortCol = s.column;
                                }
                            }
                            // Rejects a sort without keys.
                            if (sortKey.Length == 0)
                            {
                                return false;
                            }

                            // The header is consumed before Merge so it never enters a chunk.
                            // Taking it out of inputRecords keeps Split's chunk limit in step with
                            // the data lines.
                            if (hasheader)
                            {
                                this.ProcessHeader(sr, sw);
                                inputRecords = inputRecords - 1;
                            }
                            bResult = this.Merge(sr, sw);
                        }
                    }
                }
                else
                {
                    bResult = false;
                }

            }
            catch (Exception)
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// Returns false when Split fails or cancellation is requested mid-merge; on cancellation
        /// the chunk readers are closed and the chunk files deleted as after a full merge.
        /// </summary>
        bool Merge(StreamReader sr, StreamWriter sw)
        {
            List<MergeFile> files = new List<MergeFile>();
            List<Sorting> mergeSet = new List<Sorting>();
            bool bSuccess = true;
            long ram = 0;

            // Split must write every chunk file before any can be merged; if it fails or is
            // cancelled, no merging happens.
            if(Split(sr, files))
            {
                // Collects the records Split released before the merge-phase memory readings
                // begin.
                GC.Collect();
                _argsP.JobName = "Sort - Merge";
                _argsP.ProcessedPercentage = 0;
                Stopwatch elapsed = new Stopwatch();
                elapsed.Start();

                // Prepare the first set of records from each file.
                for(int fileno=0; fileno < files.Count; fileno++)
                {
                    MergeFile file = files[fileno];
                    StreamReader fsr = new StreamReader(file.name);
                    file.reader = fsr;

                    if(!fsr.EndOfStream)
                    {
                        Sorting s = GetNextMergeItem(fsr);
                        if(s != null)
                        {
                            s.fileno = fileno;
                            mergeSet.Add(s);
                        }
                    }
                }

                long lineCount = 0;
                // Each pass scans the set for the smallest line: fields are compared in key order,
                // and equal keys fall back to the original row number. Lines with equal keys
                // therefore come out in input order, as in WritePayload's sort. The cost is linear
                // in the number of chunk files for each output line.
                while(mergeSet.Count > 0)
                {
                    Sorting nextItem = mergeSet[0];
                    for(int i=1; i < mergeSet.Count; i++)
                    {
                        Sorting item = mergeSet[i];
                        int result = 0;

                        for (int j = 0, jl = nextItem.fields.Count; j < jl; j++)
                        {
                            result = nextItem.fields[j].CompareTo(item.fields[j]);
                            if (result != 0)
                            {
                                break;
                            }
                        }

                        if (result == 0)
                        {
                            result = nextItem.row.CompareTo(item.row);
                        }
                        if(result > 0)
                        {
                            nextItem = item;
                        }
                    }

                    mergeSet.Remove(nextItem);
                    // Get the next item from the file
                   
                    if (!files[nextItem.fileno].reader.EndOfStream)
                    {
                        Sorting s = GetNextMergeItem(files[nextItem.fileno].reader);
                        if (s != null)
                        {
                            s.fileno = nextItem.fileno;
                            mergeSet.Add(s);
                        }
                    }

                    // Write nextItem to the output
                    WriteMergedLine(sw, nextItem);

                    // Checked after the line is written, so a cancelled run leaves the lines
                    // merged so far in the output and still closes and deletes the chunk files
                    // below.
                    if (_cancellor.IsCancellationRequested)
                    {
                        bSuccess = false;
                        break;
                    }

                    lineCount++;
                    // Progress is reported roughly once per whole percent, plus a final report
                    // when lineCount reaches the total.
                    var thisPercent = (100.0 * lineCount) / _argsP.Total;

                    if (thisPercent >= _argsP.ProcessedPercentage + 1 || lineCount == _argsP.Total)
                    {
                        this.currentProc.Refresh();
                        ram = currentProc.PrivateMemorySize64;
                        if (ram > this.MaxRamMerge)
                        {
                            this.MaxRamMerge = ram;
                        }

                        _argsP.ProcessedPercentage = thisPercent;
                        _argsP.Processed = lineCount;
                        _argsP.EventTime = DateTime.Now;
                        
                        if (_progressHandler != null)
                        {
                            _progressHandler(this, _argsP);
                        }
                    }
                }

                this.currentProc.Refresh();
                ram = currentProc.PrivateMemorySize64;
                if (ram > this.MaxRamMerge)
                {
                    this.MaxRamMerge = ram;
                }

                // complete and tidy up
                foreach (MergeFile file in files)
                {
                    file.reader.Close();
                    File.Delete(file.name);
                }
                files.Clear();
            }
            else
            {
                bSuccess = false;
            }
            return bSuccess;
        }

        /// <summary>
        /// Appends the merged sequence number as a last field, so the first output line "A,B"
        /// becomes "A,B,1". This matches the RowNo column that ProcessHeader adds to a kept header.
        /// </summary>
        public void WriteMergedLine(StreamWriter sw, Sorting s)
        {
            sw.WriteLine(String.Format("{0},{1}", s.data, ++writtenLines));
        }

        /// <summary>
        /// A sortSize of 0 means a single chunk holding all records. Blank lines are skipped and
        /// never written out; a line with too few fields for the sort keys gets them blank.
        /// </summary>
        bool Split(StreamReader sr, List<MergeFile> files)
        {
            bool bSuccess = true;
            Stopwatch elapsed = new Stopwatch();
            elapsed.Start();
            List<Sorting> payload = new List<Sorting>();
            // Example: with 10 records and a sortSize of 4, chunks of 4, 4 and 2 go to
            // output.m0.csv, m1 and m2; the last chunk is written after the loop.
            if(sortSize == 0)
            {
                sortSize = inputRecords;
            }

            _argsP.ProcessedPercentage = 0;
            this.currentProc.Refresh();
            long ram = 0;

            while (!sr.EndOfStream)
            {
                // The two checks below flush a chunk as soon as the limit is reached. An empty
                // line still loops, so reading continues until the end of the stream.
                if (payload.Count < inputRecords && payload.Count < sortSize)
                {
                    Sorting item = this.GetNextSortItem(sr);
                    if(item != null)
                    {
                        item.row = ++readLines;
                        payload.Add(item);

                        if (_cancellor.IsCancellationRequested)
                        {
                            return false;
                        }

                        // Uses a strict "greater than", unlike Merge's ">=", so a split report
                        // needs more than one whole percent of progress since the last report.
                        var thisPercent = (100.0 * readLines) / _argsP.Total;

                        if (thisPercent > _argsP.ProcessedPercentage + 1 || readLines == _argsP.Total)
                        {
                            this.currentProc.Refresh();
                            ram = currentProc.PrivateMemorySize64;
                            if (ram > this.MaxRamSort)
                            {
                                this.MaxRamSort = ram;
                            }

                            _argsP.ProcessedPercentage = thisPercent;
                            _argsP.Processed = readLines;
                            _argsP.EventTime = DateTime.Now;

                            if (_progressHandler != null)
                            {
                                _progressHandler(this, _argsP);
                            }
                        }
                    }
                }
                // Checked after every read, even a blank one, so a full chunk goes to disk before
                // the next record is read.
                if (payload.Count >= inputRecords || payload.Count >= sortSize)
                {
                    this.currentProc.Refresh();
                    ram = currentProc.PrivateMemorySize64;
                    if (ram > this.MaxRamSort)
                    {
                        this.MaxRamSort = ram;
                    }
                    WritePayload(payload, files);
                }

            }
            this.currentProc.Refresh();
            ram = currentProc.PrivateMemorySize64;
            if (ram > this.MaxRamSort)
            {
                this.MaxRamSort = ram;
            }
            
            // Writes the remaining partial chunk; with an empty payload, WritePayload does
            // nothing.
            WritePayload(payload, files);

            _argsP.ProcessedPercentage = 100;
            _argsP.Processed = readLines;
            _argsP.EventTime = DateTime.Now;

            if (_progressHandler != null)
            {
                _progressHandler(this, _argsP);
            }

            return bSuccess;
        }

        /// <summary>
        /// Sorts one chunk in memory and writes it to a new file numbered by the count of files so
        /// far. Each line holds the cleaned, padded fields as CSV cells followed by the original
        /// row number, which GetNextMergeItem later strips back off. The payload list is emptied
        /// afterwards and reused for the next chunk.
        /// </summary>
        void WritePayload(List<Sorting> payload, List<MergeFile> files)
        {
            Stopwatch elapsed = new Stopwatch();
            elapsed.Start();

            if (payload.Count > 0)
            {
                // Key fields first, then original row number. Every record carries the same number
                // of fields, one per alpha or numeric key, so the index is always valid for y.
                payload.Sort(delegate(Sorting x, Sorting y)
                {
                    int result = 0;
                    for (int i = 0, il = x.fields.Count; i < il; i++)
                    {
                        result = x.fields[i].CompareTo(y.fields[i]);
                        if (result != 0)
                        {
                            break;
                        }
                    }
                    if (result == 0)
                    {
                        result = x.row.CompareTo(y.row);
                    }
                    return result;
                });

                MergeFile file = new MergeFile();
                file.name = String.Format(outputFile + ".m{0}.csv", files.Count);
               
                using (StreamWriter sw = new StreamWriter(file.name))
                {
                    files.Add(file);
                    foreach (Sorting r in payload)
                    {
                        // Because Split padded each row to at least maxSortCol + 1 fields, the
                        // appended row number always sits after every key column when the merge
                        // reads the line back.
                        sw.WriteLine("{0},{1}", String.Join(",", r.cleanedData.Select(ReportingModule.CsvCell)), r.row);
                    }

                }
                payload.Clear();
            }

        }

        /// <summary>
        /// Reads a chunk line and drops its last field, which is the original row number added by
        /// WritePayload. The key fields come from the values as Split cleaned them, and row is
        /// that original row number, so merge tie-breaks keep the input order.
        /// </summary>
        Sorting GetNextMergeItem(StreamReader sr)
        {
            Sorting rtn = null;
            // The chunk line is already cleaned, so cleaning is skipped here. The row-number field
            // is present during key extraction but lies beyond every key column.
            rtn = GetNextSortItem(sr, false);
            if(rtn != null)
            {
                // Example: the chunk line "A,B,17" gives row 17 and data "A,B".
                rtn.row = long.Parse(rtn.data.Substring(rtn.data.LastIndexOf(',') + 1));
                rtn.data = rtn.data.Substring(0, rtn.data.LastIndexOf(','));
            }
            return rtn;
        }

        /// <summary>
        /// Returns null for an end-of-stream or empty line, and callers skip it. The fields are
        /// split with double-quote handling, cleaned in place when clean is true, and keyed per
        /// sort key. rawData keeps the line exactly as read, while cleanedData keeps the padded,
        /// cleaned fields.
        /// </summary>
        Sorting GetNextSortItem(StreamReader sr, bool clean = true)
        {
            Sorting rtn = null;
            string rawData = sr.ReadLine();
            if (!string.IsNullOrEmpty(rawData))
            {
                string[] data = CsvReader.SplitText(rawData, ',', '"', true).ToArray();
                // A row with too few fields for the sort keys gets the missing ones blank.
                if (data.Length <= maxSortCol)
                {
                    // Example: maxSortCol 4 and a three-field row add two empty fields, giving
                    // five.
                    data = data.Concat(Enumerable.Repeat("", maxSortCol + 1 - data.Length)).ToArray();
                }
                {
                    rtn = new Sorting(); 
                    rtn.data = rawData;

                    if (clean) _rdf.CleanLine(data);

                    rtn.fields = new List<SortItem>();

                    foreach (SortKey s in sortKey)
                    {
                        // An alpha key compares the text. A numeric key parses an int and uses 0
                        // when parsing fails, so non-numeric values sort as 0. Any other type adds
                        // no field, so that key plays no part in ordering.
                        switch (s.type)
                        {
                            case "alpha":
                                rtn.fields.Add(new StringSortItem(data[s.column]));
                                break;
                            case "numeric":
                                int ival = 0;
                                int.TryParse(data[s.column], out ival);
                                rtn.fields.Add(new IntSortItem(ival));
                                break;
                        }
                    }
                    rtn.cleanedData = data;
                }
            }
            return rtn;
        }

        /// <summary>
        /// Either drops the header or writes it with ",RowNo" appended, to match the extra field
        /// WriteMergedLine adds.
        /// </summary>
        void ProcessHeader(StreamReader sr, StreamWriter sw)
        {
            if(_stripHeader)
            {
                sr.ReadLine();
            }
            else
            {
                sw.WriteLine("{0},RowNo", sr.ReadLine());
            }
        }

        /// <summary>
        /// Counts lines of non-zero length. A line of only spaces counts and is later sorted as a
        /// record, while a truly empty line counts for nothing here and is skipped in Split.
        /// </summary>
        long GetNumInputRecords(string input)
        {
            Stopwatch elapsed = new Stopwatch();
            elapsed.Start();

            int rtc = 0;
            using (StreamReader sr = new StreamReader(input))
            {
                while (!sr.EndOfStream)
                {
                    if (sr.ReadLine().Length > 0)
                        rtc++;
                }
                sr.Close();
            }
            return rtc;
        }
    }

    internal class MergeFile
    {
        public String name;
        public StreamReader reader;
    }

    /// <summary>
    /// Groups several rows with their sort key values and an original row number; Clear resets all
    /// three for reuse.
    /// </summary>
    public class Payload
    {
        public int originalRowNo = 0;
        public List<String[]> payloads = new List<String[]>();
        public List<SortItem> sortkey = new List<SortItem>();

        public void Clear()
        {
            payloads.Clear();        
            originalRowNo = 0;
            sortkey.Clear();
        }
    }

    /// <summary>
    /// Internal RecordDefinition Class that contains the file data about the required file
    /// The RDF file is loaded into a dictionary which is keyed off the unique attribute name
    /// </summary>
    class RecordDefinition
    {
        public Dictionary<String, RdfEntry> entries = new Dictionary<String, RdfEntry>();

        /// <summary>
        /// Returns 0 when the name is unknown, and Sort treats that as an unresolved key.
        /// </summary>
        public Int32 GetColumnFromName(String name)
        {
            int rtc = 0;
            if (entries.ContainsKey(name))
            {
                rtc = entries[name].Column;
            }
            return rtc;
        }

        /// <summary>
        /// Returns null when the name is unknown.
        /// </summary>
        public RdfEntry Entry(String name)
        {
            RdfEntry rtc = null;
            if (entries.ContainsKey(name))
            {
                rtc = entries[name];
            }
            return rtc;
        }

        /// <summary>
        /// Succeeds when compare is null or every name in compare also exists here. Names only here
        /// are ignored. On failure, fieldname holds the first missing name in compare's enumeration
        /// order.
        /// </summary>
        public Boolean Validate(RecordDefinition compare, out String fieldname)
        {
            Boolean bSuccess = true;
            fieldname = "";
            if (compare != null)
            {
                foreach (String f in compare.entries.Keys)
                {
                    if (!entries.ContainsKey(f))
                    {
                        fieldname = f;
                        bSuccess = false;
                        break;
                    }
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Rebuilds the entries from a schema, skipping rdfIgnore fields. With minimum set, only
        /// required fields are taken and arrays expand to minSize entries; otherwise every field is
        /// taken and arrays expand to defaultSize. Every entry gets Column -1, so CleanLine never
        /// touches it. The method returns true unless an exception escapes.
        /// </summary>
        public bool LoadFromSchema(Schema schema, bool minimum)
        {
            bool bResult = true;
            entries.Clear();

            if (minimum == true)
            {
                foreach (Field f in schema.fields)
                {
                    if (!f.rdfIgnore)
                    {
                        if (f.required == true)
                        {
                            if (f.array != null)
                            {
                                for (int i = 1; i <= f.array.minSize; i++)
                                {
                                    String name = "";
                                    if (!String.IsNullOrEmpty(f.format))
                                    {
                                        // The format gets the field name as {0} and the 1-based
                                        // index as {1}. Without a format, a field named Phone
                                        // gives Phone_01, Phone_02 and so on.
                                        name = String.Format(f.format, f.name, i);
                                    }
                                    else
                                    {
                                        name = String.Format("{0}_{1:00}", f.name, i);
                                    }

                                    RdfEntry e = new RdfEntry();
                                    e.Name = name;
                                    e.Description = name;
                                    e.Column = -1;
                                    e.Picture = "";
                                    e.Extract = "";
                                    // Dictionary.Add throws on a name already present, whereas a
                                    // plain field below keeps the first entry with its name.
                                    entries.Add(e.Name, e);
                                }
                            }
                            else
                            {
                                RdfEntry e = new RdfEntry();

                                e.Name = f.name;
                                e.Description = f.name;
                                e.Column = -1; // need to do this as the column from the csv maps to the entry
                                e.Picture = "";
                                e.Extract = "";
                                if (!entries.ContainsKey(e.Name))
                                {
                                    entries.Add(e.Name, e);
                                }
                            }

                        }
                    }
                }
            }
            else
            {
                foreach (Field f in schema.fields)
                {
                    if (!f.rdfIgnore)
                    {
                        if(f.array != null)
                        {
                            for(int i=1; i <= f.array.defaultSize; i++)
                            {
                                String name = "";
                                if(!String.IsNullOrEmpty(f.format))
                                {
                                    name = String.Format(f.format, f.name, i);
                                }
                                else
                                {
                                    name = String.Format("{0}_{1:00}", f.name, i);
                                }

                                RdfEntry e = new RdfEntry();
                                e.Name = name;
                                e.Description = name;
                                e.Column = -1;
                                e.Picture = "";
                                e.Extract = "";
                                entries.Add(e.Name, e);
                            }
                        }
                        else
                        {
                            RdfEntry e = new RdfEntry();

                            e.Name = f.name;
                            e.Description = f.name;
                            e.Column = -1; // need to do this as the column from the csv maps to the entry
                            e.Picture = "";
                            e.Extract = "";
                            if (!entries.ContainsKey(e.Name))
                            {
                                entries.Add(e.Name, e);
                            }
                        }

                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Reads one entry per line, splitting on plain commas with no quote handling. Fields are
        /// name, description and column; fields 3 and 4 are not read, and fields 5 and 6 hold
        /// Picture and Extract. A problem sets the result false but reading continues, except for
        /// an exception, which ends it. Any entries added so far remain.
        /// </summary>
        public Boolean LoadFromFile(String file)
        {
            Boolean bResult = true;
            entries.Clear();

            FileInfo ifi = new FileInfo(file);
            try
            {
                using (StreamReader sr = ifi.OpenText())
                {
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        String[] config = line.Split(',');

                        // Example: "Surname,Family name,3,,,AAAA,-" maps Surname to column 3 with
                        // Picture "AAAA" and Extract "-".
                        if (config.Length > 2)
                        {
                            RdfEntry e = new RdfEntry();

                            e.Name = config[0];
                            e.Description = config[1];
                            int col = -1;
                            // An empty column field leaves -1. A non-numeric one marks failure,
                            // and TryParse leaves col at 0; either way the entry is still added
                            // and CleanLine skips it.
                            if (!String.IsNullOrEmpty(config[2]) && !int.TryParse(config[2], out col))
                            {
                                bResult = false;
                            }
                            e.Column = col;

                            if (config.Length > 5)
                            {
                                e.Picture = config[5];
                            }

                            if(config.Length > 6)
                            {
                                e.Extract = config[6];
                            }

                            // A repeated name makes Add throw, which the catch below turns into
                            // failure and stops reading.
                            entries.Add(e.Name, e);
                        }
                        else if ((config.Length < 1) || (config[0] != "COMMA DELIMITED"))
                        {
                            bResult = false;
                        }
                    }
                }
            }
            catch
            {
                bResult = false;
            }

            // A file with no usable entries fails even when every line was accepted.
            if(!entries.Any())
            {
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Cleans the mapped 1-based column of every stored row in place, skipping entries whose
        /// column is 0 or -1 and rows too short to reach the column.
        /// </summary>
        public void CleanLine(Payload p)
        {
            foreach (RdfEntry e in entries.Values)
            {
                if (e.Column > 0)
                {
                    foreach (String[] data in p.payloads)
                    {
                        if (e.Column <= data.Length)
                        {
                            String newVal = this.Clean(data[e.Column - 1], e.Picture, e.Extract);
                            data[e.Column - 1] = newVal;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes the array in place, so callers see cleaned values in the same array they passed
        /// in.
        /// </summary>
        public void CleanLine(String[] p)
        {
            foreach (RdfEntry e in entries.Values)
            {
                if (e.Column > 0 && e.Column <= p.Length)
                {
                    String newVal = this.Clean(p[e.Column-1], e.Picture, e.Extract);
                    p[e.Column - 1] = newVal;
                }
            }
        }

        /// <summary>
        /// Null or empty input is returned unchanged; otherwise the value is trimmed. Picture keeps
        /// the character at each position where the mask has 'A' and drops all others, stopping at
        /// the shorter of mask and value. Each character of Extract is then removed wherever it
        /// occurs. Example: " AB-12 " trims to "AB-12"; the picture "AAXAA" gives "AB12", while
        /// with Extract "-" alone the result would also be "AB12".
        /// </summary>
        private String Clean(String data, String Picture, String Extract)
        {
            String rtn = data;
            if (!String.IsNullOrEmpty(rtn))
            {
                rtn = data.Trim();
                if (!String.IsNullOrEmpty(rtn) && !String.IsNullOrEmpty(Picture))
                {
                    StringBuilder b = new StringBuilder(Picture.Length);
                    for (int i = 0; i < Picture.Length; i++)
                    {
                        if (i >= rtn.Length)
                        {
                            break;
                        }
                        if (Picture[i] == 'A')
                        {
                            b.Append(rtn[i]);
                        }
                    }
                    rtn = b.ToString();
                }
                if (!String.IsNullOrEmpty(rtn) && !String.IsNullOrEmpty(Extract))
                {
                    String extract = Extract;
                    for (int i = 0; i < extract.Length; i++)
                    {
                        Char e = extract[i];
                        if (String.IsNullOrEmpty(rtn))
                        {
                            break;
                        }
                        rtn = rtn.Replace(String.Format("{0}", e), "");
                    }
                }
            }
            return rtn;
        }
    }

    /// <summary>
    /// One named field: Column is 1-based when mapped, and 0 or -1 leaves the field out of
    /// cleaning; Picture and Extract drive Clean.
    /// </summary>
    internal class RdfEntry
    {
        public String Name { get; set; }
        public String Description { get; set; }
        public int Column { get; set; }
        public String Picture { get; set; }
        public String Extract { get; set; }
    }
}
