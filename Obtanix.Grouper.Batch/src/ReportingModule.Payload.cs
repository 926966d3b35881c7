/*
 * Writes the per-episode report lines for one grouped payload and tallies its errors. The results
 * text and the input JSON are parsed as dynamic JSON, then each episode index in pay.payloads is
 * crossed with each report in _reportSchema.reports. Each report writes through the StreamWriter
 * at the same index in files, so the two collections must stay parallel. A report may be skipped
 * by its type or by its limit rules. Otherwise it is written through one of three paths: a row
 * iterator, calculated sections, or a single plain field pass. Error counts are added to the
 * caller's ref counters after the loop, even when the loop stops on an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Obtanix.Grouper.Batch
{
    internal partial class ReportingModule
    {
        #region Reporting


        /// <summary>
        /// Returns false when results is empty, with the counters left untouched. It also returns
        /// false when anything in the parse or write loop throws, but in that case the errors
        /// counted before the throw are still added to episodesErrored and payloadsErrored. The
        /// rdf, pay, resultsObj and jsonObj values are passed unchanged to the field helpers, which
        /// build and write the actual text.
        /// </summary>
        public bool Payload(Payload pay, StringBuilder results, ref long episodesErrored, ref long payloadsErrored, RecordDefinition rdf, string json)
        {
            bool success = true;

            // One reusable line buffer with a 32K-character starting capacity. It is cleared
            // before every report and every iterator row, so no text carries over between outputs.
            StringBuilder lineBuilder = new StringBuilder(1024 * 32);

            // cnt indexes both _reportSchema.reports and files below, so files needs at least as
            // many writers as there are reports.
            int reportCnt = _reportSchema.reports.Length;

            string resultsStr = results.ToString();

            if (string.IsNullOrEmpty(resultsStr))
            {
                success = false;
            }
            if (success)
            {
                int episodeErrors = 0;
                int payloadErrors = 0;

                try
                {
                    dynamic resultsObj = JsonConvert.DeserializeObject(resultsStr);
                    // Newtonsoft yields JObject/JArray values, so a missing property read by name
                    // comes back null rather than throwing. That is why the null checks below
                    // work.
                    dynamic jsonObj = JsonConvert.DeserializeObject(json);

                    // Any top-level Errors property marks the payload as errored, even an empty
                    // array. payloadErrors is only ever 0 or 1.
                    if (resultsObj["Errors"] != null)
                    {
                        payloadErrors++;
                    }
                    // The loop bound comes from pay.payloads, not from resultsObj.Episodes. If
                    // Episodes has fewer entries, the index throws and the catch turns the whole
                    // call into a failure.
                    for (int ep = 0; ep < pay.payloads.Count; ep++)
                    {
                        lineBuilder.Clear();

                        // An episode counts at most once. An Errors array that is present but
                        // empty counts as an error. A non-empty array counts only if some message
                        // has no Section or a Section other than "warning", in any case. For
                        // example, [] gives 1, [warning, warning] gives 0, and [warning, error]
                        // gives 1.
                        if (resultsObj.Episodes[ep]["Errors"] != null)
                        {
                            if (resultsObj.Episodes[ep]["Errors"].Count == 0)
                            {
                                episodeErrors++;
                            }
                            foreach (dynamic msg in resultsObj.Episodes[ep]["Errors"])
                            {
                                if (msg.Section == null || !string.Equals(msg.Section.Value, "warning", StringComparison.OrdinalIgnoreCase))
                                {
                                    episodeErrors++;
                                    // The break stops at the first real error, so an episode with
                                    // several errors still adds only 1.
                                    break;
                                }
                            }
                        }

                        for (int cnt = 0; cnt < reportCnt; cnt++)
                        {
                            ReportFile rf = _reportSchema.reports[cnt];

                            // Summary reports are never written here, only per-episode reports.
                            if (!(rf.reportType == "summary"))
                            {
                                // Reports whose type contains "payload" are written once per
                                // payload, on episode 0 only. Contains is case-sensitive, so
                                // "Payload" would not match.
                                if (string.IsNullOrEmpty(rf.reportType) || !rf.reportType.Contains("payload") || ep <= 0)
                                {
                                    // Types containing "NoContent" produce no output in this
                                    // method.
                                    if (string.IsNullOrEmpty(rf.reportType) || !rf.reportType.Contains("NoContent"))
                                    {
                                        StreamWriter sw = files[cnt];

                                        lineBuilder.Clear();

                                        // A report with no fields writes nothing, including the
                                        // iterator and calculated variants nested below.
                                        if (rf.fields != null)
                                        {
                                            // Limit rules are OR-combined: any one passing rule
                                            // lets the report through. If limit is non-null but
                                            // has no episode or spell rule that passes, including
                                            // when it is empty, the report is skipped for this
                                            // episode.
                                            bool ok = false;

                                            if (rf.limit != null)
                                            {
                                                foreach (Obtanix.Grouper.Batch.ReportLimit rl in rf.limit)
                                                {
                                                    if (string.Equals(rl.section, "episode", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        if (rl.array != null)
                                                        {
                                                            // output may be a plain property name or
                                                            // "name:filter". Only the first two colon-separated
                                                            // parts are used.
                                                            string path = rl.output;
                                                            string opt = "";

                                                            if (path.Contains(":"))
                                                            {
                                                                string[] words = path.Split(':');

                                                                path = words[0];
                                                                opt = words[1];
                                                            }
                                                            int cnt2 = 0;

                                                            // Episode rules look at an array on the current
                                                            // episode. Spell rules look at the top-level results
                                                            // instead.
                                                            dynamic arrayMsgs = resultsObj.Episodes[ep][path];

                                                            if (arrayMsgs != null)
                                                            {
                                                                // With no filter, every element counts toward
                                                                // minSize.
                                                                if (string.IsNullOrEmpty(opt))
                                                                {
                                                                    cnt2 = arrayMsgs.Count;
                                                                }
                                                                else
                                                                {
                                                                    // A leading "^" inverts the filter, so elements
                                                                    // whose Section differs from the filter are counted,
                                                                    // and so are elements with no Section. Over
                                                                    // [warning, error, (none)], "^warning" counts 2
                                                                    // while "error" counts 1.
                                                                    bool not = false;
                                                                    if (opt[0] == '^')
                                                                    {
                                                                        not = true;
                                                                        opt = opt.Substring(1);
                                                                    }
                                                                    opt = opt.ToLower();
                                                                    foreach (dynamic obj in arrayMsgs)
                                                                    {
                                                                        if (obj.Section == null)
                                                                        {
                                                                            if (not)
                                                                            {
                                                                                cnt2++;
                                                                            }
                                                                        }
                                                                        else if (string.Equals(obj.Section.Value, opt, StringComparison.OrdinalIgnoreCase))
                                                                        {
                                                                            if (!not)
                                                                            {
                                                                                cnt2++;
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            if (not)
                                                                            {
                                                                                cnt2++;
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                // minSize is a lower bound on matching elements. For
                                                                // example, minSize 1 needs at least one. A missing
                                                                // array never passes, even with minSize 0.
                                                                if (cnt2 >= rl.array.minSize)
                                                                {
                                                                    ok = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    else if (string.Equals(rl.section, "spell", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        if (rl.array != null)
                                                        {
                                                            string path = rl.output;
                                                            // Spell array rules take output as a plain name with
                                                            // no ":filter" support and compare the whole array
                                                            // length to minSize.
                                                            dynamic spellMsgs = resultsObj[path];
                                                            if (spellMsgs != null)
                                                            {
                                                                if (spellMsgs.Count >= rl.array.minSize)
                                                                {
                                                                    ok = true;
                                                                }
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // A spell rule without array settings passes when
                                                            // the named top-level value exists and its Value is
                                                            // a non-empty string.
                                                            dynamic var = resultsObj[rl.output];

                                                            if (var != null && !string.IsNullOrEmpty(var.Value))
                                                            {
                                                                ok = true;
                                                            }
                                                        }
                                                    }
                                                }
                                                if (!ok)
                                                {
                                                    // This continue moves to the next report only. Other
                                                    // reports for this episode and later episodes still
                                                    // run.
                                                    continue;  // we are skipping the record altogether for this input file
                                                }
                                            }
                                            // Row iterator reports gather the iterator fields into
                                            // one comma-joined list, then write one row per list
                                            // item.
                                            if (!string.IsNullOrEmpty(rf.reportType) && rf.reportType.Contains("RowIterator"))
                                            {
                                                StringBuilder wsb = new StringBuilder();
                                                bool expandStars = false;
                                                if (rf.iterator != null)
                                                {
                                                    foreach (ReportField r1 in rf.iterator)
                                                    {
                                                        // A single iterator field with starExpansion turns
                                                        // on expansion for every item in the list, whichever
                                                        // field produced it.
                                                        if (r1.starExpansion)
                                                        {
                                                            expandStars = true;
                                                        }
                                                        string s1 = GetReportPayloadField(rdf, r1, pay, ep, resultsObj, -1, null, jsonObj);

                                                        // Empty field values are dropped so they do not
                                                        // create blank items or doubled commas.
                                                        if (s1.Length > 0)
                                                        {
                                                            if (wsb.Length > 0)
                                                            {
                                                                wsb.Append(",");
                                                            }
                                                            wsb.Append(s1);
                                                        }
                                                    }
                                                }
                                                string row = wsb.ToString();

                                                if (row.Length > 0)
                                                {
                                                    // cnt2 is the running row index passed to
                                                    // ReportPayloadFields. It increases for every
                                                    // written row, repeats included.
                                                    int cnt2 = 0;

                                                    // Splitting on commas means a field value that
                                                    // itself contains a comma becomes several rows.
                                                    string[] words = row.Split(',');

                                                    for (int i = 0; i < words.Length; i++)
                                                    {
                                                        lineBuilder.Clear();

                                                        if (expandStars)
                                                        {
                                                            int k = words[i].IndexOf("*");
                                                            // "ABC*3" is written as three rows for "ABC" with
                                                            // indexes 0, 1 and 2. The star must have at least
                                                            // two characters before it, so "A*3" (k = 1) and
                                                            // items without a star fall through and are written
                                                            // once as they are.
                                                            if (k >= 2)
                                                            {
                                                                string word = words[i].Substring(0, k);
                                                                int repeat;

                                                                // If the count after the star does not parse, repeat
                                                                // stays 0 and the item writes no rows.
                                                                int.TryParse(words[i].Substring(k + 1), out repeat);

                                                                // lineBuilder is cleared before each repeat so the rows do
                                                                // not run into one another.
                                                                for (int j = 1; j <= repeat; j++)
                                                                {
                                                                    lineBuilder.Clear();
                                                                    ReportPayloadFields(rdf, rf, lineBuilder, pay, ep, resultsObj, sw, cnt2++, word, jsonObj);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                ReportPayloadFields(rdf, rf, lineBuilder, pay, ep, resultsObj, sw, cnt2++, words[i], jsonObj);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            ReportPayloadFields(rdf, rf, lineBuilder, pay, ep, resultsObj, sw, cnt2++, words[i], jsonObj);
                                                        }
                                                    }
                                                }
                                            }
                                            else if (!string.IsNullOrEmpty(rf.reportType) && rf.reportType.Contains("Calculated"))
                                            {
                                                // A single work buffer is shared by every section of
                                                // this report for the current episode and is handed
                                                // to each ProcessCalculatedTarget call.
                                                StringBuilder work = new StringBuilder(1000);

                                                foreach (Section s in rf.sections)
                                                {
                                                    // Spell sections run only on episode 0, so
                                                    // spell-level values are processed once per payload.
                                                    if (!string.Equals(s.section, "spell", StringComparison.OrdinalIgnoreCase) || ep <= 0)
                                                    {
                                                        string ws = GetReportPayloadField(rdf, s.target, pay, ep, resultsObj, -1, null, jsonObj);

                                                        // countBlank lets a section with an empty value
                                                        // still reach ProcessCalculatedTarget.
                                                        if (!string.IsNullOrEmpty(ws) || s.countBlank)
                                                        {
                                                            // Only targets whose output field is declared as an
                                                            // array are split into comma-separated items. Other
                                                            // targets are processed as one whole string.
                                                            if (s.target.outputField != null && s.target.outputField.array != null)
                                                            {
                                                                string[] words = ws.Split(',');
                                        
                                                                for (int i = 0; i < words.Length; i++)
                                                                {
                                                                    if (s.starExpansion)
                                                                    {
                                                                        // This expansion has no minimum prefix length,
                                                                        // unlike the row iterator. "A*3" processes "A" three
                                                                        // times, and "A*x" processes nothing because the
                                                                        // count parses to 0.
                                                                        string[] sps = words[i].Split('*');
                                                                        if (sps.Length > 1)
                                                                        {
                                                                            int repeat;
                                                                            int.TryParse(sps[1], out repeat);
                                                                            for (int j = 1; j <= repeat; j++)
                                                                            {
                                                                                ProcessCalculatedTarget(rdf, sps[0], work, s, pay, ep, resultsObj, jsonObj);
                                                                            }
                                                                        }
                                                                        else
                                                                        {
                                                                            ProcessCalculatedTarget(rdf, words[i], work, s, pay, ep, resultsObj, jsonObj);
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        ProcessCalculatedTarget(rdf, words[i], work, s, pay, ep, resultsObj, jsonObj);
                                                                    }
                                                                }
                                                            }
                                                            else
                                                            {
                                                                ProcessCalculatedTarget(rdf, ws, work, s, pay, ep, resultsObj, jsonObj);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Plain reports write their fields once for this
                                                // episode, with no row index and no item value.
                                                ReportPayloadFields(rdf, rf, lineBuilder, pay, ep, resultsObj, sw, -1, null, jsonObj);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // The exception is swallowed. The counters below still receive whatever was
                    // tallied before it.
                    success = false;
                }
                // episodesErrored grows by the number of failing episodes. For example, 2 errored
                // episodes out of 5 add 2.
                if (episodeErrors > 0)
                {
                    episodesErrored += episodeErrors;
                }
                // payloadsErrored grows by at most 1 per call, whether the error was at payload
                // level, in episodes, or both.
                if (episodeErrors > 0 || payloadErrors > 0)
                {
                    payloadsErrored++;
                }
            }

            return success;
        }

        #endregion
    }
}
