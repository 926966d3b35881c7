/*
 * Turns grouped payloads into report text by building comma-separated rows and accumulating
 * per-key counters. Counter state lives in each counter field's dvalue dictionary, which is keyed
 * by the comma-joined key string. Each payload adds to that state through ProcessCalculatedTarget,
 * and the stored totals or means are read back by key through GetCounterValue. A key must have
 * been accumulated before it is read back, because the lookup indexes the dictionary directly.
 * Payload rows and the one-line batch summary are built in the supplied StringBuilder and written
 * to the supplied writer.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.PluginLoader;
using Newtonsoft.Json;
using System.Linq;

namespace Obtanix.Grouper.Batch
{
    internal partial class ReportingModule
    {

        /// <summary>
        /// Adds one payload's contribution to every counter in the section under a composite key
        /// made from sec.keys in order. The section's target field takes the passed target string
        /// instead of a payload lookup. For example, keys [HRG, target] with HRG "A12" and target
        /// "X" give the key "A12,X".
        /// </summary>
        private void ProcessCalculatedTarget(RecordDefinition rdf,string target, StringBuilder sbKey, Section sec, Payload pay, int payk, dynamic dResults, dynamic djson)
        {
            // sbKey is reused by the caller, so it is cleared here to stop an earlier key
            // prefixing this one.
            sbKey.Clear();
            for (int v = 0; v < sec.keys.Length; v++)
            {
                ReportField key = sec.keys[v];
                string val = "";
                if (key.name == sec.target.name) { 
                    val = target;
                }
                else {
                    val = GetReportPayloadField(rdf, key, pay, payk, dResults, -1, null, djson);
                }
                if (v > 0)
                    sbKey.Append(",");
                sbKey.Append(val);
            }
            string dictkey = sbKey.ToString();
            foreach (ReportField counter in sec.counts)
            {
                // The first time a key is seen, a zeroed entry is created so the += below has
                // something to add to, and later reads by key find it.
                if (!counter.dvalue.ContainsKey(dictkey))
                {
                    ReportCalculation v = new ReportCalculation();
                    v.value = 0;
                    v.count = 0;
                    counter.dvalue.Add(dictkey, v);
                }
                // The counter named "count" adds one to both value and count for each payload, so
                // its mean is always 1 and its value is the number of payloads for the key.
                if (counter.name == "count")
                {
                    counter.dvalue[dictkey].count += 1;
                    counter.dvalue[dictkey].value += 1;
                }
                else
                {
                    String val = GetReportPayloadField(rdf, counter, pay, payk, dResults, -1, null, djson);
                    bool valid = true;
                    if (counter.validationField != null)
                    {
                        // A validation field excludes the payload only when its value is exactly
                        // "F" or "E"; an empty value or any other value leaves it counted.
                        String strvalid = GetReportPayloadField(rdf, counter.validationField, pay, payk, dResults, -1, null, djson);
                        if (!String.IsNullOrEmpty(strvalid))
                        {
                            if (strvalid == "F" || strvalid == "E")
                                valid = false;
                        }
                    }
                    if (valid) {
                        long ival = 0;
                        // Values that fail to parse as Int64, including empty strings, change
                        // neither value nor count, so a mean covers parsed values only. For
                        // example, values "5", "" and "7" give value 12 and count 2.
                        if (Int64.TryParse(val, out ival))
                        {
                            counter.dvalue[dictkey].value += ival;
                            counter.dvalue[dictkey].count += 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends each visible field of the report file to sb as CSV and writes the finished line
        /// to mf. sb is not cleared here, so any text the caller put in it starts the row and also
        /// makes the first field take a leading comma.
        /// </summary>
        private void ReportPayloadFields(RecordDefinition rdf, ReportFile mr, StringBuilder sb, Payload pay,int payk, dynamic dResults, StreamWriter mf, int Iteration, String Iterator, dynamic djson)
        {
            // Set once a field has been written, so every later field opens its column with a
            // comma even when all before it were empty.
            bool written = false;
            foreach (ReportField rf in mr.fields)
            {
                if (rf.hidden) continue;
                // A conditional field whose column index from the record definition is greater
                // than zero writes nothing, not even a separating comma, so that column is absent
                // from the row.
                if (!String.IsNullOrEmpty(rf.source) && rf.source == "rdfconditional" && rdf.GetColumnFromName(rf.name) > 0)
                {   // Column is loaded from the INR necessary to calculate it

                }
                else {
                    String val = this.GetReportPayloadField(rdf, rf, pay, payk, dResults, Iteration, Iterator, djson);
                    // A comma precedes this field if sb already holds text or an earlier field was
                    // written, which keeps column positions when earlier fields were empty.
                    bool lead = sb.Length > 0 || written;
                    written = true;

                    // For fixed-width fields, each value is written as its own column; values past
                    // maxFields are dropped and missing ones are left empty.
                    if (rf.maxFields > 0)
                    {// This is a multi field output which must be a fixed length regardless of the number of values in the CSV field - old practice compatibility
                        int i = 0;
                        string[] saVals = val.Split(',');
                        // With star expansion, "A*2,B" and maxFields 4 after earlier text give
                        // ",A,A,B,": "A" is repeated twice, "B" is written once, and one empty
                        // column pads the rest.
                        if (rf.starExpansion)
                        {    // Supports UnbundledHRGs columns    
                            foreach (string saVal in saVals)
                            {
                                string[] saExp = saVal.Split('*');
                                if (saExp.Length == 2)
                                {
                                    int repeat = 0;
                                    // A repeat count that does not parse becomes 0, so that entry
                                    // writes no columns and does not advance i.
                                    Int32.TryParse(saExp[1], out repeat);
                                    for (int d = 0; d < repeat; d++)
                                    {
                                        if (i < rf.maxFields)
                                        {
                                            if (lead || i > 0)
                                                sb.Append(",");
                                            if (rf.placeholder)
                                                sb.Append(rf.value);
                                            else
                                                sb.Append(saExp[0]);
                                        }
                                       
                                        i++;

                                    }
                                }
                                else
                                {
                                    if (i < rf.maxFields)
                                    {
                                        if (lead || i > 0)
                                            sb.Append(",");

                                        if (rf.placeholder)
                                            sb.Append(rf.value);
                                        else
                                            sb.Append(saExp[0]);
                                    }
                                    
                                    i++;
                                }
                            }
                            // Pads with bare commas up to maxFields; i may already exceed
                            // maxFields when the expansions overflowed, and then nothing is added.
                            for (int j = i; j < rf.maxFields; j++)
                                sb.Append(",");
                        }
                        else
                        {
                            i = 0;
                            // For example, "a,b" with maxFields 3 after earlier text gives
                            // ",a,b,".
                            for (; i < rf.maxFields; i++)
                            {
                                if (lead || i > 0)
                                    sb.Append(",");
                                if (i < saVals.Length)
                                {
                                    // A placeholder writes its configured value once for each
                                    // value present, not the value itself.
                                    if (rf.placeholder)
                                    {
                                        sb.Append(rf.value);
                                    }
                                    else
                                        sb.Append(saVals[i]);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (lead)
                            sb.Append(",");

                        if (rf.placeholder)
                            sb.Append(rf.value);  // placeholder always adds provided value to output file- normally used to add HRG version to HRG output file
                        else
                            if (rf.function == "count")
                        {
                            if (!String.IsNullOrEmpty(val))
                            {
                                string[] saVals = val.Split(new char[] { ',' });
                                if (rf.starExpansion)
                                { // Add up * expansions irrespective of blanks not trimmed counter
                                    int count = 0;
                                    foreach (string saVal in saVals)
                                    {
                                        string[] saExp = saVal.Split(new char[] { '*' });
                                        if (saExp.Length == 2)
                                        {
                                            int repeat = 0;
                                            Int32.TryParse(saExp[1], out repeat);
                                            count += repeat;
                                        }
                                        else
                                            count = count + 1;
                                    } 
                                    sb.Append(String.Format("{0}", count));
                                }
                                else
                                {   // Count up Trimed values
                                    string[] trimmed = saVals.Where(z => z.Length > 0).ToArray(); // If an output is count no blank fields are counted
                                    sb.Append(String.Format("{0}", trimmed.Length));
                                }
                            }
                            else
                                sb.Append("0");
                        }
                        else
                            if (rf.function == "greaterthan")
                        { // sepcifically counts fields like TotalOP which are greater than zero.
                            int ival = 0;
                            Int32.TryParse(val, out ival);
                            int threshold = 0;
                            string True = "true";
                            string False = "false";
                            if(rf.value.Contains(":")){
                                string[] szParams = rf.value.Split(':');
                                if(szParams.Length==3){
                                    True = szParams[1];
                                    False = szParams[2];
                                    Int32.TryParse(szParams[0], out threshold);
                                }
                            }
                            else
                                if (!String.IsNullOrEmpty(rf.value))
                                    Int32.TryParse(rf.value, out threshold);

                            sb.Append((ival > threshold) ? True : False);
                        }
                        else
                        {
                            if (rf.replace != null)
                            {// This allows for SQG specific formatting which may require the output field quotes, saving conversion process
                                // Replacement runs only on non-empty values: source is first
                                // replaced by destination, then the result is wrapped. For
                                // example, wrap "\"" turns abc into "abc" in quotes.
                                if(val.Length>0){
                                    if (!string.IsNullOrEmpty(rf.replace.source))
                                        val = val.Replace(rf.replace.source, rf.replace.destination);
                                    if (!string.IsNullOrEmpty(rf.replace.wrap))
                                        val = rf.replace.wrap + val + rf.replace.wrap;
                                }
                            }

                            sb.Append(val);
                        }
                    }
                }
            }

            // The line is written even when every field was skipped, so each call adds exactly one
            // line to mf.
            mf.WriteLine(sb.ToString());
          
        }

        /// <summary>
        /// Builds the single summary line from the report's visible fields, choosing batch values
        /// by field name, and always returns true. A visible field whose name matches none of the
        /// known names writes an empty column.
        /// </summary>
        private Boolean ReportSummaryFields(ReportFile mr, StringBuilder sb, StreamWriter sw, String BatchVersion, string DBVersion, Int64 episodesProcessed, long episodesErrored, long payloadsProcessed, long payloadsErrored, DateTime BatchEndTime, DateTime BatchStartTime, String inputFile, String outputFile,String rdfFile,String TariffVersion)
        {
            sb.Clear();
            int i = 0;
            foreach (ReportField rf in mr.fields)
            {
                if (!rf.hidden)
                {
                    // i counts only visible fields, so commas separate visible columns only.
                    if (i > 0)
                        sb.Append(",");

                    if (rf.placeholder)
                    {
                        // A placeholder with no value still takes its column, left empty.
                        if (!string.IsNullOrEmpty(rf.value))
                            sb.Append(rf.value);
                    }
                    else
                        if (rf.name == "GrouperName")
                        sb.Append(String.Format("{0}", BatchVersion));
                    else
                            if (rf.name == "DBVersion")
                        sb.Append(String.Format("{0}", DBVersion));
                    else if (rf.name == "RecordCount")
                        sb.Append(String.Format("{0}", episodesProcessed));
                    else if (rf.name == "ErrorCount")
                        sb.Append(String.Format("{0}", episodesErrored));
                    else if (rf.name == "PayloadCount")
                        sb.Append(String.Format("{0}", payloadsProcessed));
                    else if (rf.name == "PayloadErrorCount")
                        sb.Append(String.Format("{0}", payloadsErrored));
                    else if (rf.name == "BatchEnd")
                        sb.Append(String.Format("{0:dd/MM/yyyy H:mm:ss}", BatchEndTime));
                    else if (rf.name == "BatchStart")
                        sb.Append(String.Format("{0:dd/MM/yyyy H:mm:ss}", BatchStartTime));
                    else if (rf.name == "InputFile")
                        sb.Append(String.Format("\"{0}\"", inputFile));
                    else if (rf.name == "OutputFile")
                        sb.Append(String.Format("\"{0}\"", outputFile));
                    else if(rf.name == "RDFFile")
                        sb.Append(String.Format("\"{0}\"", rdfFile));
                    else if (rf.name == "TariffVersion")
                        sb.Append(String.Format("\"{0}\"", TariffVersion));
                    i++;
                }
            }
            sw.WriteLine(sb.ToString());
            return true;
        }
        /// <summary>
        /// Looks up the section counter named by field and returns its accumulated total for
        /// dictkey. When the output function is "mean", it returns total divided by count instead,
        /// or 0 when count is zero. decimalPlaces is used as a composite format string, so
        /// "{0:0.00}" with value 12 and count 5 gives "2.40". If no counter in the section has that
        /// name, the text "not found" is returned.
        /// </summary>
        private String GetCounterValue(string field, ReportField output, string dictkey, Section sec, long count)
        {
            foreach (ReportField rf in sec.counts)
            {
                if (rf.name == field)
                {
                    
                    // The dictionary indexer throws KeyNotFoundException when
                    // ProcessCalculatedTarget never added this key for this counter.
                    ReportCalculation dv = rf.dvalue[dictkey];
                    if (!String.IsNullOrEmpty(output.function) && output.function == "mean")
                    {
                        decimal mean = 0M;
                        if (dv.count > 0)
                            mean = (decimal)dv.value / (decimal)dv.count;

                        if (!String.IsNullOrEmpty(output.decimalPlaces))
                            return String.Format(output.decimalPlaces, mean);
                        else
                            return mean.ToString();
                    }
                    else
                        return String.Format("{0}", dv.value);
                }
            }
            return "not found";
        }

    }
}
