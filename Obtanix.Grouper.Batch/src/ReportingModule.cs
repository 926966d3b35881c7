/*
 * Produces a set of CSV report files for a batch grouping run, using a report configuration loaded
 * per plugin. GetReport reads an encrypted JSON file into a set of report schemas, and SetSchema
 * picks one of them by name. Map then links each report field to the output field of the same name
 * in the grouping schema. Start opens one writer per report file and records their paths in a
 * listing file, Headers writes each file's header line, and Flush, Finalise or Cancel act on the
 * open writers. The writers list is matched to the report list by position, so its order must
 * follow _reportSchema.reports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Obtanix.Common.CsvReader;
using Obtanix.Grouper.RdfMapping;

namespace Obtanix.Grouper.Batch
{
    partial class ReportingModule
    {
        /// <summary>
        /// Report schema chosen by SetSchema. Map, Start and Headers all iterate its reports, and
        /// Map returns false while it is null.
        /// </summary>
        ReportsSchema _reportSchema = null;
        /// <summary>
        /// All report schemas read by GetReport. SetSchema searches it, so SetSchema belongs after
        /// a successful load, because a null value here makes its loop throw.
        /// </summary>
        Reports _pluginReports = null;
        Obtanix.Grouper.RdfMapping.Schema _schema = null;
        Dictionary<string, string> _episodeFieldNames = null;
        Dictionary<string, string> _episodeFriendlyNames = null;
        Dictionary<string, string> _spellFieldNames = null;
        Dictionary<string, string> _spellFriendlyNames = null;
        /// <summary>
        /// Writers opened by Start, one per report file and in the same order as
        /// _reportSchema.reports. Headers looks them up by that position.
        /// </summary>
        List<StreamWriter> files = new List<StreamWriter>();

        /// <summary>
        /// Quotes a value that holds a comma or a quote, doubling its quotes, so that it reads
        /// back as one CSV cell. Other values are returned as they are.
        /// </summary>
        internal static string CsvCell(string value)
        {
            // For example, a"b,c becomes "a""b,c" and abc stays abc. A null value throws here.
            return value.Contains(",") || value.Contains("\"") ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }

        public bool Reset()
        {
            bool retVal = true;

            _reportSchema = null;
            _pluginReports = null;
            _schema = null;
            _episodeFieldNames = null;
            _episodeFriendlyNames = null;
            _spellFieldNames = null;
            _spellFriendlyNames = null;
            // Only references are dropped here and the writers are not closed, so Finalise or
            // Cancel comes first while files are open.
            files.Clear();

            return retVal;
        }

        public bool Cancel()
        {
            bool retVal = true;
            
            // Errors from each close are swallowed so the remaining writers still close, and the
            // result is true in every case. Finalise is the variant that reports a failure.
            foreach (StreamWriter f in files)
            {
                try
                {
                    f.Close();
                }
                catch { }
            }

            return retVal;
        }

        public bool Finalise()
        {
            bool retVal = true;

            foreach (StreamWriter f in files)
                try
                {
                    f.Close();
                }
                catch (Exception)
                {
                    // A failed close marks the result false, but the loop goes on to close the
                    // remaining writers.
                    retVal = false;
                }

            return retVal;
        }

        public void Flush()
        {
            // Pushes each writer's buffered text to its file stream without closing it.
            foreach (StreamWriter f in files)
                f.Flush();
        }

        public bool Map(Obtanix.Grouper.RdfMapping.Schema schema, Dictionary<string, string> episodeFieldNames, Dictionary<string, string> episodeFriendlyNames, Dictionary<string, string> spellFieldNames, Dictionary<string, string> spellFriendlyNames)
        {
            bool retval = true;

            // The arguments are stored before the check below, so they are kept even when the call
            // returns false because no schema has been selected.
            _schema = schema;
            _episodeFieldNames = episodeFieldNames;
            _episodeFriendlyNames = episodeFriendlyNames;
            _spellFieldNames = spellFieldNames;
            _spellFriendlyNames = spellFriendlyNames;

            if (_reportSchema == null) return false;

            foreach (ReportFile reportFile in _reportSchema.reports)
            {
                // find field mappings
                if (reportFile.fields != null)
                {
                    foreach (ReportField fld in reportFile.fields)
                    {
                        // Each lookup takes the first output field with an equal, case-sensitive
                        // name and leaves an already linked field alone. A name with no match
                        // keeps outputField null, and the method still returns true.
                        if (fld.outputField == null)
                            foreach (Field ofld in schema.outputFields)
                                if (ofld.name == fld.name)
                                {
                                    fld.outputField = ofld;
                                    break;
                                }

                        // Nested fields are linked one level deep only.
                        if (fld.fields != null)
                        {
                            foreach (ReportField nfld in fld.fields)
                            {
                                if (nfld.outputField == null)
                                    foreach (Field ofld in schema.outputFields)
                                        if (ofld.name == nfld.name)
                                        {
                                            nfld.outputField = ofld;
                                            break;
                                        }
                            }
                        }
                    }


                    // The iterator list is linked only for report files that also have a fields
                    // list.
                    if (reportFile.iterator != null)
                    {
                        foreach (ReportField fld in reportFile.iterator)
                        {
                            if (fld.outputField == null)
                                foreach (Field ofld in schema.outputFields)
                                    if (ofld.name == fld.name)
                                    {
                                        fld.outputField = ofld;
                                        break;
                                    }
                        }
                    }
                }

                // summary reports
                if (reportFile.sections != null)
                {
                    // Each summary section links its target, every key and count, and each count's
                    // validation field. Keys and counts are enumerated without a null check, so
                    // every section needs both lists.
                    foreach (Section sec in reportFile.sections)
                    {
                        if (sec.target.outputField == null)
                            foreach (Field ofld in schema.outputFields)
                                if (ofld.name == sec.target.name)
                                {
                                    sec.target.outputField = ofld;
                                    break;
                                }

                        foreach (ReportField fld in sec.keys)
                        {
                            if (fld.outputField == null)
                                foreach (Field ofld in schema.outputFields)
                                    if (ofld.name == fld.name)
                                    {
                                        fld.outputField = ofld;
                                        break;
                                    }
                        }

                        foreach (ReportField fld in sec.counts)
                        {
                            if (fld.outputField == null)
                                foreach (Field ofld in schema.outputFields)
                                    if (ofld.name == fld.name)
                                    {
                                        fld.outputField = ofld;
                                        break;
                                    }

                            if (fld.validationField != null && fld.validationField.outputField == null)
                                foreach (Field ofld in schema.outputFields)
                                    if (ofld.name == fld.validationField.name)
                                    {
                                        fld.validationField.outputField = ofld;
                                        break;
                                    }
                        }
                    }
                }
            }

            return retval;
        }

        public bool GetReport(string Name, string Directory)
        {
            bool retVal = true;

            // Cleared first so that a failed load leaves no report set from an earlier call.
            _pluginReports = null;

            try
            {
                EncryptedCsvReader myReader = new EncryptedCsvReader(Name + "obtanix");
                // The file sits in a subfolder named after the plugin. For example, Directory
                // D:\plugins and Name Alpha give D:\plugins\Alpha\reports.csv.enc, and
                // reports.json.enc in the same folder is the fallback.
                string filespec = Directory + Path.DirectorySeparatorChar + Name + Path.DirectorySeparatorChar + "reports.csv.enc";
                if (!File.Exists(filespec))
                {
                    filespec = Directory + Path.DirectorySeparatorChar + Name + Path.DirectorySeparatorChar + "reports.json.enc";
                    if (!File.Exists(filespec))
                        filespec = null;
                }
                if (filespec != null)
                {
                    string[] lines = myReader.GetFileLines(filespec, 0).ToArray();
                    // Both file names are read the same way: the decrypted lines are joined with
                    // newlines and parsed as JSON, whatever the extension.
                    string json = String.Join("\n", lines);
                    _pluginReports = JsonConvert.DeserializeObject<Reports>(json);
                }
                else
                {
                    Trace.WriteLine("Could not find report configuration file");
                    retVal = false;
                }
            }
            catch (Exception e)
            {
                // Any read or parse error is traced and turned into a false result instead of
                // being thrown.
                Trace.WriteLine("GetReport: " + e.ToString());
                retVal = false;
            }

            return retVal;
        }

        public bool SetSchema(string Logic)
        {
            bool retVal = false;

            // Names are compared with ordinal, case-sensitive equality, and the first match wins.
            // With no match the result is false, and any earlier _reportSchema stays selected.
            foreach (ReportsSchema reportSchema in _pluginReports.reports)
            {
                if (reportSchema.name == Logic)
                {
                    _reportSchema = reportSchema;
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        public bool Start(string outputFile, string inputfile, string inputfilesort, Obtanix.Grouper.RdfMapping.Schema schema)
        {
            // This replaces any schema stored by Map.
            _schema = schema;

            string path = Path.GetDirectoryName(outputFile);
            string fname = Path.GetFileNameWithoutExtension(outputFile);
            string filespec;
            bool retval = true;

            filespec = string.Empty;

            StreamWriter writer = null;
            // The listing file at outputFile is overwritten and gets one line per output: the
            // sorted input file first when the schema has a sort key, then each report's CSV path.
            using (FileStream fs = new FileStream(outputFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    if (schema.sortkey != null)
                        sw.WriteLine("Output file: {0}", inputfilesort);
                    foreach (ReportFile reportFile in _reportSchema.reports)
                    {
                        // Each report file goes next to the listing file. For example, outputFile
                        // C:\out\run.txt and report Summary give C:\out\run_Summary.csv, and an
                        // existing file there is truncated.
                        filespec = Path.Combine(path, fname + "_" + reportFile.name + ".csv");

                        writer = new StreamWriter(new FileStream(filespec, FileMode.Create, FileAccess.Write, FileShare.None));
                        // Writers are appended in report order, which Headers relies on. A second
                        // Start without Reset appends after the old writers, and Headers would
                        // still pick from the start of the list.
                        if (writer != null)
                            files.Add(writer);

                        sw.WriteLine("Output file: {0}", filespec);
                    }
                    sw.Close();
                    return retval;
                }
            }
        }

        public bool Headers(string header, Payload pay, bool inputFileHeader, Obtanix.Grouper.RdfMapping.Schema mySchema, RecordDefinition rdf)
        {
            bool retVal = true;
            int index = 0;
            StringBuilder line = new StringBuilder(32768);

            foreach (ReportFile reportFile in _reportSchema.reports)
            {
                // The writer is taken before the fields check, so a report file with no fields
                // still uses up its writer and gets no header line.
                StreamWriter writer = files[index++];

                if (reportFile.fields != null)
                {
                    line.Clear();

                    foreach (ReportField field in reportFile.fields)
                    {
                        // Hidden fields add no columns to the header.
                        if (!field.hidden)
                        {
                            // A group with no header of its own contributes one column per nested
                            // field, each titled with that field's name.
                            if (field.fields != null && String.IsNullOrEmpty(field.header))
                            {
                                foreach (ReportField fld in field.fields)
                                {
                                    // Header
                                    if (line.Length > 0) line.Append(",");
                                    line.Append(fld.name);
                                }
                            }
                            else if (field.name == "ClientData")
                            {
                                // Header
                                if (inputFileHeader)
                                {
                                    // pad out with Client Data
                                    string[] Header = CsvReader.SplitText(header, ',', '"', true).ToArray();

                                    for (int i = 0; i < Header.Length; i++)
                                    {
                                        // The input header's last column is dropped when the
                                        // schema has a sort key, and each kept name passes through
                                        // CsvCell.
                                        if (i != Header.Length - 1 || mySchema.sortkey == null)
                                        {
                                            if (line.Length > 0) line.Append(",");
                                            line.Append(CsvCell(Header[i]));
                                        }
                                    }
                                }
                                else
                                {
                                    // pad out new headers with Client Data
                                    int Len = pay.payloads[0].Length;
                                    bool First = true;
                                    // A separator goes between these columns, and in front of
                                    // them when the line already holds earlier columns.
                                    for (int j = 0; j < Len; j++)
                                    {
                                        if (j != Len - 1 || mySchema.sortkey == null)
                                        {
                                            // No text is added here, only commas. The header gets
                                            // one empty column per payload value, less the last
                                            // when a sort key is set. For example, 4 values and a
                                            // sort key gives 3 empty columns, written as 2 commas,
                                            // or as 3 after earlier columns.
                                            if (!First || line.Length > 0) line.Append(",");
                                            First = false;
                                        }
                                    }
                                }
                            }
                            else if (field.name == "RowNo")
                            {
                                if (line.Length > 0) line.Append(",");

                                // RowNo always takes one column, titled with the configured
                                // header, or RowNo when that header is blank.
                                if (!string.IsNullOrWhiteSpace(field.header))
                                {
                                    line.Append(field.header);
                                }
                                else
                                {
                                    line.Append("RowNo");
                                }
                            }
                            else if (field.maxFields > 0)
                            {
                                // A repeating field becomes maxFields numbered columns. For
                                // example, header Diag with maxFields 3 gives Diag1,Diag2,Diag3.
                                // When both header and name are blank, only the commas are
                                // written, leaving empty titles.
                                for (int i = 0; i < field.maxFields; i++)
                                {
                                    // Header
                                    if (line.Length > 0) line.Append(",");

                                    if (!string.IsNullOrWhiteSpace(field.header))
                                    {
                                        line.Append(string.Format(field.header + "{0}", i + 1));
                                    }
                                    else if (!string.IsNullOrWhiteSpace(field.name))
                                    {
                                        line.Append(string.Format(field.name + "{0}", i + 1));
                                    }
                                }
                            }
                            else
                            {
                                bool skip = false;

                                //conditional
                                if (!string.IsNullOrEmpty(field.source) &&
                                    field.source == "rdfconditional" &&
                                    rdf.GetColumnFromName(field.name) > 0)
                                {
                                    // An rdfconditional field is left out when
                                    // rdf.GetColumnFromName returns a number above zero for its
                                    // name. Zero or below keeps the column.
                                    skip = true;
                                }

                                if(!skip)
                                {
                                    // Header
                                    if (line.Length > 0) line.Append(",");

                                    // Plain fields use the header when it has text and fall back
                                    // to the field name.
                                    if (!string.IsNullOrWhiteSpace(field.header))
                                    {
                                        line.Append(field.header);
                                    }
                                    else
                                    {
                                        line.Append(field.name);
                                    }
                                }
                            }
                        }
                    }

                    // Each report file with a fields list gets one header line, even if every
                    // field was skipped, which gives an empty line.
                    writer.WriteLine(line.ToString());
                }
            }
            return retVal;
        }
    }
}
