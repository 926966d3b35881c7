/*
 * Builds the text for one report column by checking a ReportField's settings in a fixed order and
 * taking the first case that applies. The settings are checked in this order: sub-fields, a "json"
 * or "rdf" source, built-in names such as Iteration, RowNo and ClientData, error listings, a
 * "spelljoin" over episode results, plugin output fields, and finally a placeholder constant. Row
 * data comes from the payload row picked by payk. Plugin results are read from the dynamic
 * dResults object, and spell and episode data from djson. Error listings turn plugin field keys
 * into report names through _spellFieldNames, _episodeFieldNames and _schema.outputFields, and
 * prefix messages with names from the two friendly-name maps. Every case returns a string, and a
 * case that finds nothing leaves it empty.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obtanix.Grouper.RdfMapping;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Common.CsvReader;

namespace Obtanix.Grouper.Batch
{
    internal partial class ReportingModule
    {
        /// <summary>
        /// Returns the text for field f in payload row payk. Composite fields call this method
        /// again for each sub-field with the same context. Iteration is zero-based. Iterator is a
        /// '|'-separated list, and the splitter branch calls Split on it, so it must not be null
        /// there.
        /// </summary>
        private string GetReportPayloadField(
            RecordDefinition rdf,
            ReportField f,
            Payload pay,
            int payk,
            dynamic dResults,
            int Iteration,
            string Iterator,
            dynamic djson
        )
        {
            // Any case that finds no data returns this empty string, and the composite branch
            // below drops empty results rather than adding a stray comma.
            string value = "";

            // Sub-fields take precedence over every other setting, so a field with sub-fields
            // never reaches the source or name checks.
            if (f.fields != null)
            {
                // With a splitter set, the sub-fields are not read at all; the value becomes the
                // Iterator pieces joined by commas, so "A|B|C" gives "A,B,C".
                if (!string.IsNullOrEmpty(f.splitter))
                {
                    var i = 0;
                    var sb = new StringBuilder(1024);
                    string[] iterators = Iterator.Split('|');
                    foreach (var it in iterators)
                    {
                        if (i > 0)
                        {
                            sb.Append(",");
                        }
                        sb.Append(it);
                        i++;
                    }
                    value = sb.ToString();
                }
                else
                {
                    // Here first means "something has been written yet", so a comma goes only
                    // between non-empty parts; sub-results "x", "" and "y" give "x,y".
                    var sb = new StringBuilder(1024);
                    bool first = false;
                    foreach (var e in f.fields)
                    {
                        // The recursion has no depth limit and ends only where the nested
                        // sub-fields do.
                        string s = GetReportPayloadField(
                            rdf,
                            e,
                            pay,
                            payk,
                            dResults,
                            Iteration,
                            Iterator,
                            djson
                        );

                        if (s.Length > 0)
                        {
                            if (first)
                            {
                                sb.Append(",");
                            }
                            sb.Append(s);
                            first = true;
                        }
                    }
                    value = sb.ToString();
                }
            }
            else if (f.source == "json")
            {
                // In join mode the current episode's list is wrapped in bars, so ["A","B"] gives
                // "|A|B|", while an empty list leaves the value empty rather than "||".
                if (f.function == "join")
                {
                    string joined = string.Join("|", djson.Spell.Episodes[payk][f.name]);
                    if (!string.IsNullOrEmpty(joined))
                    {
                        value = "|" + joined + "|";
                    }
                }
                else if (f.function == "spelljoin")
                {
                    // Every episode of the spell is scanned, not just episode payk.
                    value = "";
                    foreach (var sp in djson.Spell.Episodes)
                    {
                        string format = "|{0}|";
                        // An empty list formats as "||" (length 2) and is skipped, so episodes
                        // holding ["X"], [] and ["Y","Z"] give "|X||Y|Z|".
                        string s = string.Format(format, string.Join("|", sp[f.name]));
                        if (s.Length > 2)
                        {
                            value += s;
                        }
                    }

                }
                else if (f.function == "spellcount")
                {
                    // Counts only entries whose text is not blank after trimming, across all
                    // episodes; lists ["A"," "] and ["B"] give "2".
                    var count = 0;
                    foreach (var sp in djson.Spell.Episodes)
                    {
                        foreach (var s in sp[f.name])
                        {
                            string text = string.Format("{0}", s).Trim();
                            if (!string.IsNullOrEmpty(text))
                            {
                                count++;
                            }
                        }
                    }
                    value = $"{count}";
                }
                else if (f.function == "count")
                {
                    // The "count" function joins the current episode's values with commas rather
                    // than returning a number, so ["1","2"] gives "1,2".
                    value = string.Join(",", djson.Spell.Episodes[payk][f.name]);
                }
            }
            else if (f.source == "rdf")
            {
                // payk indexes both the payload rows and, in the branches below, the episode
                // results, so the same index selects one row and its matching results.
                var prow = pay.payloads[payk];
                // The column index is taken as 1-based, so index n reads prow[n - 1]; index 0 or
                // below, or beyond the row, gives "not found".
                var index = rdf.GetColumnFromName(f.name);
                if (index > 0 && index <= prow.Length)
                {
                    value = prow[index - 1];
                }
                else
                {
                    value = "not found";
                }
            }
            else if (f.name == "Iteration")
            {
                // Iteration is zero-based, so it is shown one higher; the first iteration (0)
                // prints "1".
                value = $"{Iteration + 1}";
            }
            else if (f.name == "Iterator")
            {
                value = Iterator;
            }
            else if (f.name == "ClientData")
            {
                // Writes the whole payload row as comma-separated CSV cells, each passed through
                // CsvCell.
                var sb = new StringBuilder(1024);
                var row = pay.payloads[payk];
                var columnCount = row.Length;
                var k = 0;
                for (var j = 0; j < columnCount; j++)
                {
                    // When the schema has a sortkey, the row's final column is left out, so a
                    // 5-column row writes 4 cells.
                    if (j == columnCount - 1 && _schema.sortkey != null)
                    {
                        continue;
                    }
                    // k counts the cells written rather than the position j, so the comma rule
                    // still holds when a column is skipped.
                    if (k > 0)
                    {
                        sb.Append(",");
                    }
                    sb.Append(CsvCell(row[j]));
                    k++;
                }
                value = sb.ToString();
            }
            else if (f.name == "RowNo")
            {
                // The row number is the payload's starting row plus the row's offset inside it;
                // originalRowNo 10 with payk 2 gives "12".
                value = $"{pay.originalRowNo + payk}";
            }
            else if (f.name == "PayloadCount")
            {
                // Returns how many rows this payload holds, not the row's position.
                value = $"{pay.payloads.Count}";
            }
            else if (
                f.name == "Errors" ||
                f.name == "SpellErrors" ||
                f.name == "PS_Errors" ||
                f.name == "PS_SpellErrors"
            )
            {
                // These four names are matched before the general outputField branch further down,
                // so they always get the formatted error layout; without an outputField their
                // value stays empty.
                if (f.outputField != null)
                {

                    // Spell-section errors come from the top level of dResults, read under the
                    // plugin's name.
                    if (string.Equals(f.outputField.plugin.section, "spell", StringComparison.OrdinalIgnoreCase))
                    {

                        if (f.outputField.array != null)
                        {
                            var spellerror = new StringBuilder(256);

                            // Each entry is read as an object with Field, Message, Value, Index
                            // and Section keys.
                            dynamic spells = dResults[f.outputField.plugin.name];
                            if (spells != null)
                            {
                                var first = false;
                                foreach (var sp in spells)
                                {
                                    string sfield = sp["Field"];
                                    string msg = sp["Message"];
                                    string sval = sp["Value"];
                                    string index = sp["Index"];
                                    string section = sp["Section"];

                                    // Warning entries write nothing at all, so they never add
                                    // separators or text.
                                    bool warning = string.Equals(section, "warning", StringComparison.OrdinalIgnoreCase);

                                    // In join mode every written entry is introduced by "|" and a
                                    // closing "|" follows the loop. Two entries therefore give
                                    // "|F1|v1|m1|F2|v2|m2|"; outside join mode they give
                                    // "F1|v1|m1,F2|v2|m2".
                                    if (f.function == "join" && !warning)
                                    {
                                        spellerror.Append("|");
                                    }

                                    // first is only set outside join mode, so commas separate
                                    // entries only there; a warning entry writes nothing, not even
                                    // a comma.
                                    if (first && !warning)
                                    {
                                        spellerror.Append(",");
                                    }

                                    // The comparison with "warning" ignores case, so "Warning" is
                                    // skipped too, and a null or empty section counts as a
                                    // non-warning entry.
                                    if (section == null || string.IsNullOrEmpty(section) || !string.Equals(section, "warning", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var spellfield = "";
                                        if (sfield != null)
                                        {
                                            spellfield = sfield;
                                        }
                                        // The lookup key is the field name with the index after a
                                        // colon; field "Diag" with index "2" becomes "Diag:2".
                                        if (!string.IsNullOrEmpty(index))
                                        {
                                            spellfield += ":" + index;
                                        }
                                        // Episode-section entries are renamed through the episode
                                        // map and all other entries through the spell map; a key
                                        // found in neither map is written as it is.
                                        if (section != null && !string.IsNullOrEmpty(section) && string.Equals(section, "episode", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (_episodeFieldNames.ContainsKey(spellfield))
                                            {
                                                spellerror.Append(_episodeFieldNames[spellfield]);
                                            }
                                            else
                                            {
                                                spellerror.Append(spellfield);
                                            }
                                        }
                                        else if (_spellFieldNames.ContainsKey(spellfield))
                                        {
                                            spellerror.Append(_spellFieldNames[spellfield]);
                                        }
                                        else
                                        {
                                            spellerror.Append(spellfield);
                                        }
                                        // Each written entry has the form name|value|message, and
                                        // a null value still leaves its slot empty between the
                                        // bars.
                                        spellerror.Append("|");

                                        spellerror.Append(sval == null ? "" : sval);
                                        spellerror.Append("|");
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            if (section != null && !string.IsNullOrEmpty(section) && string.Equals(section, "episode", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (_episodeFriendlyNames.ContainsKey(spellfield))
                                                {
                                                    var friendly = _episodeFriendlyNames[spellfield];
                                                    // A message starting with "UZ" is written without
                                                    // the friendly-name prefix; other messages get the
                                                    // friendly name and a space in front.
                                                    if (!msg.StartsWith("UZ"))
                                                        spellerror.Append(friendly + " ");
                                                }
                                            }
                                            else
                                            {
                                                if (_spellFriendlyNames.ContainsKey(spellfield))
                                                {
                                                    var friendly = _spellFriendlyNames[spellfield];
                                                    if (!msg.StartsWith("UZ"))
                                                        spellerror.Append(friendly + " ");
                                                }
                                            }
                                            spellerror.Append(msg);
                                        }
                                        // Only outside join mode does first become true, which
                                        // turns on the comma before the next entry.
                                        if (f.function != "join")
                                        {
                                            first = true;
                                        }
                                    }
                                }
                                if (f.function == "join")
                                {
                                    spellerror.Append("|");
                                }
                            }
                            // For PS_SpellErrors the spell-level text is kept in spellerror, and
                            // the episode entries are added to it below before the value is set.
                            if (!string.Equals(f.name, "PS_SpellErrors", StringComparison.OrdinalIgnoreCase))
                            {
                                value = spellerror.ToString();
                            }
                            if (string.Equals(f.name, "PS_SpellErrors", StringComparison.OrdinalIgnoreCase))
                            {
                                // One list is kept per episode so that episodes with no errors can
                                // be dropped when the lists are joined.
                                var episodeAndSpellErrors = new List<List<string>>();

                                foreach (dynamic episode in dResults.Episodes)
                                {
                                    var _episodeAndSpellErrors = new List<string>();
                                    episodeAndSpellErrors.Add(_episodeAndSpellErrors);

                                    var spellerrors = new StringBuilder();
                                    dynamic episodeSpells = episode[f.outputField.plugin.name];
                                    if (episodeSpells != null)
                                    {
                                        // Each episode's errors are read from that episode's
                                        // results under the plugin name; an episode without that
                                        // key adds an empty list.
                                        spellerrors.Clear();
                                        foreach (dynamic sp in episodeSpells)
                                        {
                                            string sfield = sp["Field"];
                                            string msg = sp["Message"];
                                            string sval = sp["Value"];
                                            string index = sp["Index"];
                                            string section = sp["Section"];
                                            // Warning entries are skipped here too, using the same
                                            // case-insensitive test as the spell-level loop.
                                            if (section == null || string.IsNullOrEmpty(section) || !string.Equals(section, "warning", StringComparison.OrdinalIgnoreCase))
                                            {
                                                var spellfield = "";
                                                if (sfield != null)
                                                {
                                                    spellfield = sfield;
                                                }
                                                if (!string.IsNullOrEmpty(index))
                                                {
                                                    spellfield += ":" + index;
                                                }
                                                var idSpell = string.Empty;
                                                // The report name is looked up in this order: the
                                                // spell map, but only for "spell" entries; then the
                                                // episode map; then the output fields. If all three
                                                // fail, the entry starts with an empty name and so
                                                // begins with "|".
                                                if (section != null && !string.IsNullOrEmpty(section) && string.Equals(section, "spell", StringComparison.OrdinalIgnoreCase) && _spellFieldNames.ContainsKey(spellfield))
                                                {
                                                    idSpell = _spellFieldNames[spellfield];
                                                }
                                                if (string.IsNullOrEmpty(idSpell) && _episodeFieldNames.ContainsKey(spellfield))
                                                {
                                                    idSpell = _episodeFieldNames[spellfield];
                                                }

                                                if(string.IsNullOrEmpty(idSpell))
                                                {
                                                    // The first output field in the episode section
                                                    // whose plugin name equals the key gives its name;
                                                    // the break keeps that first match.
                                                    foreach(var _field in _schema.outputFields)
                                                    {
                                                        if(_field.plugin.name == spellfield && string.Equals(_field.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))                                                        {
                                                            idSpell = _field.name;
                                                            break;
                                                        }
                                                    }
                                                }

                                                spellerrors.Append(idSpell);
                                                spellerrors.Append("|");

                                                spellerrors.Append(sval == null ? "" : sval);
                                                spellerrors.Append("|");
                                                if (!string.IsNullOrEmpty(msg))
                                                {
                                                    // The friendly-name prefix follows the same order as
                                                    // the report name: spell map for "spell" entries,
                                                    // then the episode map. The "UZ" rule applies to
                                                    // both.
                                                    var friendly = string.Empty;
                                                    if (section != null && !string.IsNullOrEmpty(section) && string.Equals(section, "spell", StringComparison.OrdinalIgnoreCase) && _spellFriendlyNames.ContainsKey(spellfield))
                                                    {
                                                        var _friendly = _spellFriendlyNames[spellfield];
                                                        if (!msg.StartsWith("UZ"))
                                                        {
                                                            friendly = _friendly + " ";
                                                        }
                                                    }

                                                    if (string.IsNullOrEmpty(friendly) && _episodeFriendlyNames.ContainsKey(spellfield))
                                                    {
                                                        var _friendly = _episodeFriendlyNames[spellfield];
                                                        if (!msg.StartsWith("UZ"))
                                                        {
                                                            friendly = _friendly + " ";
                                                        }
                                                    }

                                                    spellerrors.Append(friendly);
                                                    spellerrors.Append(msg);
                                                }

                                                // Each entry becomes its own list item. Clearing the
                                                // builder afterwards makes the next entry start
                                                // empty.
                                                _episodeAndSpellErrors.Add(spellerrors.ToString());
                                                spellerrors.Clear();
                                            }
                                        }
                                    }
                                }

                                // Episode entries are added only in join mode; outside it the
                                // PS_SpellErrors value is just the spell-level text. In join mode,
                                // spell text "|A|1|m|" plus one episode entry "B|2|n" gives
                                // "|A|1|m||B|2|n|".
                                if (f.function == "join" && episodeAndSpellErrors.Count > 0)
                                {
                                    foreach (var serr in episodeAndSpellErrors)
                                    {
                                        if (serr.Count > 0)
                                        {
                                            spellerror.Append('|');
                                            spellerror.Append(string.Join("|", serr));
                                            spellerror.Append('|');
                                        }
                                    }
                                }


                                value = spellerror.ToString();
                            }
                        }
                        else
                        {
                            // Without an array setting, the plugin's result is returned directly
                            // and not reformatted.
                            value = dResults[f.outputField.plugin.name];
                        }

                    }
                    else if (string.Equals(f.outputField.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                    {
                        if (f.outputField.array != null)
                        {
                            var episodeerror = new StringBuilder(256);

                            // Episode errors are read only from the results of episode payk, so
                            // each row reports only its own episode.
                            dynamic episodes = dResults.Episodes[payk][f.outputField.plugin.name];
                            if (episodes != null)
                            {
                                var episodeErrorList = new List<string>();
                                foreach (var ep in episodes)
                                {
                                    // The builder is cleared for each entry so that every list
                                    // item holds exactly one name|value|message entry.
                                    episodeerror.Clear();

                                    string efield = ep["Field"];
                                    string msg = ep["Message"];
                                    string value2 = ep["Value"];
                                    string index = ep["Index"];
                                    string section = ep["Section"];
                                    if (section == null || string.IsNullOrEmpty(section) || !string.Equals(section, "warning", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var episodefield = "";
                                        if (efield != null)
                                        {
                                            episodefield = efield;
                                        }
                                        if (!string.IsNullOrEmpty(index))
                                        {
                                            episodefield += ":" + index;
                                        }
                                        // For "spell" entries a key missing from the spell map
                                        // writes no name at all. For other entries the episode map
                                        // is tried first, then the episode-section output fields,
                                        // and the raw key is used if neither matches.
                                        if (section != null && !string.IsNullOrEmpty(section) && string.Equals(section, "spell", StringComparison.OrdinalIgnoreCase))
                                        {
                                            if (_spellFieldNames.ContainsKey(episodefield))
                                            {
                                                episodeerror.Append(_spellFieldNames[episodefield]);
                                            }
                                        }
                                        else
                                        {
                                            if (_episodeFieldNames.ContainsKey(episodefield))
                                            {
                                                episodeerror.Append(_episodeFieldNames[episodefield]);
                                            }
                                            else
                                            {
                                                var name = episodefield;
                                                foreach (var _field in _schema.outputFields)
                                                {
                                                    if (_field.plugin.name == episodefield && string.Equals(_field.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                                                    {
                                                        name = _field.name;
                                                        break;
                                                    }
                                                }
                                                episodeerror.Append(name);
                                            }
                                        }
                                        episodeerror.Append("|");

                                        episodeerror.Append(value2 == null ? "" : value2);
                                        episodeerror.Append("|");
                                        if (!string.IsNullOrEmpty(msg))
                                        {
                                            // The friendly prefix comes from the spell map for
                                            // "spell" entries and from the episode map otherwise,
                                            // and is skipped for messages starting with "UZ".
                                            if (section != null && !string.IsNullOrEmpty(section) && string.Equals(section, "spell", StringComparison.OrdinalIgnoreCase))
                                            {
                                                if (_spellFriendlyNames.ContainsKey(episodefield))
                                                {
                                                    var friendly = _spellFriendlyNames[episodefield];
                                                    if (!msg.StartsWith("UZ"))
                                                    {
                                                        episodeerror.Append(friendly + " ");
                                                    }
                                                }
                                            }
                                            else if (_episodeFriendlyNames.ContainsKey(episodefield))
                                            {
                                                var friendly = _episodeFriendlyNames[episodefield];
                                                if (!msg.StartsWith("UZ"))
                                                {
                                                    episodeerror.Append(friendly + " ");
                                                }
                                            }

                                            episodeerror.Append(msg);
                                        }

                                        episodeErrorList.Add(episodeerror.ToString());
                                    }
                                }

                                // The builder is reused for the final text: join mode gives
                                // "|e1|e2|" (or stays empty when there are no entries), and other
                                // modes give "e1,e2". A missing result also leaves the value
                                // empty.
                                episodeerror.Clear();
                                if (f.function == "join")
                                {
                                    if (episodeErrorList.Count > 0)
                                    {
                                        episodeerror.Append('|');
                                        episodeerror.Append(string.Join("|", episodeErrorList));
                                        episodeerror.Append('|');
                                    }
                                }
                                else
                                {
                                    episodeerror.Append(string.Join(",", episodeErrorList));
                                }
                            }
                            value = episodeerror.ToString();
                        }
                        else
                        {
                            value = dResults.Episodes[payk][f.outputField.plugin.name];
                        }
                    }
                }
            }
            else if (f.function == "spelljoin")
            {
                value = "";
                foreach (var sp in dResults.Episodes)
                {
                    var val = sp[f.name] as JArray;
                    if (val != null && val.Count > 0)
                    {
                        var s = "|" + string.Join("|", val) + "|";
                        value += s;
                    }
                }
            }
            else if (f.outputField != null)
            {
                // Plugin output fields outside the error names are read by section. Spell results
                // come from the top level, episode results from episode payk, and tariff results
                // from dResults.Tariff. A field with any other section returns empty.
                if (string.Equals(f.outputField.plugin.section, "spell", StringComparison.OrdinalIgnoreCase))
                {

                    // For array outputs each element's default text is written, separated by
                    // commas, with no name or message formatting.
                    if (f.outputField.array != null)
                    {
                        var spellerror = new StringBuilder(256);

                        dynamic spells = dResults[f.outputField.plugin.name];
                        if (spells != null)
                        {
                            var first = false;
                            foreach (var sp in spells)
                            {
                                if (first)
                                {
                                    spellerror.Append(",");
                                }
                                spellerror.Append(sp);
                                first = true;
                            }
                        }
                        value = spellerror.ToString();
                    }
                    else
                    {
                        value = dResults[f.outputField.plugin.name];
                    }
                }
                else if (string.Equals(f.outputField.plugin.section, "episode", StringComparison.OrdinalIgnoreCase))
                {
                    if (f.outputField.array != null)
                    {
                        var episodeerror = new StringBuilder(256);

                        dynamic episodes = dResults.Episodes[payk][f.outputField.plugin.name];
                        if (episodes != null)
                        {
                            var first = false;
                            foreach (var ep in episodes)
                            {
                                if (first)
                                {
                                    episodeerror.Append(",");
                                }
                                episodeerror.Append(ep);
                                first = true;
                            }
                        }
                        value = episodeerror.ToString();
                    }
                    else
                    {
                        value = dResults.Episodes[payk][f.outputField.plugin.name];
                    }
                }
                else if (string.Equals(f.outputField.plugin.section, "tariff", StringComparison.OrdinalIgnoreCase))
                {
                    value = dResults.Tariff[f.outputField.plugin.name];
                }
            }
            else if (f.placeholder && !string.IsNullOrEmpty(f.value))
            {
                value = f.value;
            }
            // Fields that match no case, such as a placeholder with no text, return the empty
            // default.
            return value;
        }
    }
}
