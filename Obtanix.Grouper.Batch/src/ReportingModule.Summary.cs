/*
 * Writes the end-of-batch output to each configured report file. It walks _reportSchema.reports
 * alongside the files array by the same index. "summary" reports go to ReportSummaryFields with
 * the run totals, times, file names and versions. For any report type containing "Calculated", it
 * writes one comma-separated line per key of each section's first count dictionary, with columns
 * chosen by the section's outputs.
 */
using System;
using System.IO;
using System.Text;

namespace Obtanix.Grouper.Batch
{
    /// <summary>
    /// Handles GrouperBatch Reporting
    /// </summary>
    partial class ReportingModule
    {
        /// <summary>
        /// Prints the Summary Status to report files.
        /// </summary>
        public bool Summary(string BatchVersion, string DBVersion, long episodesProcessed, long episodesErrored, long payloadsProcessed,
            long payloadsErrored, DateTime BatchEndTime, DateTime BatchStartTime, string inputFile,
            string outputFile, string rdfFile, string tariffVersion)
        {
            // Only the "summary" branch uses this builder, and it is shared by every summary
            // report in the loop.
            StringBuilder builder = new StringBuilder(1024);
            int numFiles = _reportSchema.reports.Length;

            for (int i = 0; i < numFiles; i++)
            {
                ReportFile current = _reportSchema.reports[i];
                // files[i] is the writer for reports[i], so files needs at least as many entries
                // as reports or this indexing throws.
                StreamWriter file = files[i];

                // Reports with a null or empty type write nothing.
                if (!string.IsNullOrEmpty(current.reportType))
                {
                    switch (current.reportType)
                    {
                        case "summary":
                            {
                                ReportSummaryFields(current, builder, file, BatchVersion, DBVersion,
                                    episodesProcessed, episodesErrored, payloadsProcessed, payloadsErrored,
                                    BatchEndTime, BatchStartTime, inputFile, outputFile, rdfFile, tariffVersion);
                            }
                            break;

                        default:
                            // The match is a case-sensitive substring, so a type like
                            // "CalculatedTotals" qualifies. Types that are neither "summary" nor
                            // contain "Calculated" write nothing, as do reports with no sections.
                            if (current.reportType.Contains("Calculated") && current.sections != null)
                            {
                                // One builder serves every row and is cleared before each row is
                                // built.
                                StringBuilder strBuilder = new StringBuilder(1000);
                                foreach (Section curSection in current.sections)
                                {
                                    // Sections without outputs are skipped. Only counts[0]
                                    // supplies the row keys and their counts; later entries in
                                    // counts never start a row.
                                    if (curSection.outputs != null)
                                    {
                                        foreach (string valKey in curSection.counts[0].dvalue.Keys)
                                        {
                                            long value = curSection.counts[0].dvalue[valKey].count;
                                            // A composite key such as "A,B" splits into k =
                                            // ["A","B"], so single key parts can fill columns.
                                            string[] k = valKey.Split(',');
                                            strBuilder.Clear();
                                            for (int j = 0; j < curSection.outputs.Length; j++)
                                            {
                                                ReportField field = curSection.outputs[j];
                                                // A comma goes before every column except the first,
                                                // so rows have no trailing separator.
                                                if (j > 0)
                                                {
                                                    strBuilder.Append(",");
                                                }
                                                if (field.placeholder == true)
                                                {
                                                    strBuilder.Append(field.value);
                                                }
                                                else if (field.name == "key")
                                                {
                                                    // field.index is 1-based: index 2 with key "A,B"
                                                    // appends "B". An index outside 1..k.Length throws.
                                                    strBuilder.Append(k[field.index - 1]);
                                                }
                                                else
                                                {
                                                    // A comma in the field name, such as "x,y", asks for
                                                    // the difference of two counters. Names past the
                                                    // second are ignored.
                                                    string[] names = field.name.Split(',');
                                                    if (names.Length < 2)
                                                    {
                                                        string counterValue = GetCounterValue(names[0], field, valKey, curSection, value);
                                                        strBuilder.Append(counterValue);
                                                    }
                                                    else
                                                    {
                                                        string counterValue1 = GetCounterValue(names[0], field, valKey, curSection, value);
                                                        string counterValue2 = GetCounterValue(names[1], field, valKey, curSection, value);
                                                        long tempVal1, tempVal2;
                                                        // When both counters parse as long, the numeric
                                                        // difference is written: "10" and "3" give "7".
                                                        // Otherwise both texts are joined with a hyphen, as
                                                        // in "n/a-3".
                                                        if (long.TryParse(counterValue1, out tempVal1) && long.TryParse(counterValue2, out tempVal2))
                                                        {
                                                            strBuilder.Append(string.Format("{0}", tempVal1 - tempVal2));
                                                        }
                                                        else
                                                        {
                                                            strBuilder.Append(string.Format("{0}-{1}", counterValue1, counterValue2));
                                                        }
                                                    }
                                                }
                                            }
                                            // Each key of counts[0] yields exactly one line in
                                            // this report's file.
                                            file.WriteLine(strBuilder.ToString());
                                        }
                                    }
                                }
                            }
                            break;
                    }
                }
            }
            // This always returns true.
            return true;
        }
    }
}
