/*
 * Builds a JSON string holding the grouping algorithm name, the spell's own fields and an Episodes
 * array with one object per episode. AddField turns fields with a non-negative Index into
 * positional arrays padded with empty strings, and others into plain properties. Spell-level
 * arrays are attached after every spell field is seen. Each episode's arrays have trailing empty
 * entries trimmed, and episodes without an Id field get a sequential one.
 */
using Newtonsoft.Json.Linq;
using SingleSpellGUI.Viewmodels;
using System.Collections.Generic;
using System.Linq;
using Obtanix.Grouper.SchemaReader.Models;

namespace SingleSpellGUI.Services
{
    static class SpellToPayload
    {
        public static string Create(string groupingAlgorithm, IEnumerable<SingleSpellFieldVM> inputSpell, IEnumerable<SingleEpisodeVM> inputEpisodes)
        {
            dynamic root = new JObject();
            root.Group = groupingAlgorithm;
            root.Spell = new JObject();
            root.Spell.Episodes = new JArray();

            // Counts only episodes lacking an Id field, so the first such episode gets "1" through
            // the pre-increment.
            int episodeNumber = 0;

            var array = new Dictionary<string, JArray>();
            foreach (var field in inputSpell)
            {
                AddField(field, array, root.Spell);
            }

            // Arrays are attached only after all fields are read, so indexed fields can arrive in
            // any order.
            foreach (var val in array)
            {
                root.Spell.Add(val.Key, val.Value);
            }

            foreach (var episode in inputEpisodes)
            {
                JObject node = new JObject();
                var episodeArray = new Dictionary<string, JArray>();
                bool hasId = false;
                foreach (var field in episode.InputFields.Where(t => t.Section == FieldOwner.Episode))
                {
                    AddField(field, episodeArray, node);
                    if (field.FieldName == "Id")
                    {
                        hasId = true;
                    }
                }

                if (!hasId)
                {
                    node.Add("Id", (++episodeNumber).ToString("D"));
                }

                foreach (var val in episodeArray)
                {
                    // Drops trailing empty entries only: ["a","",""] becomes ["a"], while inner
                    // gaps stay.
                    for (var j = val.Value.Count - 1; j >= 0; j--)
                    {
                        if (!string.IsNullOrEmpty(val.Value[j].ToString()))
                        {
                            break;
                        }
                        val.Value.RemoveAt(j);
                    }

                    node.Add(val.Key, val.Value);
                }

                root.Spell.Episodes.Add(node);
            }

            return root.ToString();
        }

        private static void AddField(SingleSpellFieldVM field, Dictionary<string, JArray> array, JObject node)
        {
            if (field.Index >= 0)
            {
                // The array is created before the null check, so an indexed field with a null
                // value still yields its name with an empty array.
                if (!array.ContainsKey(field.FieldName))
                {
                    array.Add(field.FieldName, new JArray());
                }

                if (field.Value != null)
                {
                    // Pads up to the index: Index 2 on an empty array adds three "" entries, then
                    // slot 2 is overwritten; a repeated index overwrites the earlier value.
                    while (array[field.FieldName].Count <= field.Index)
                    {
                        array[field.FieldName].Add("");
                    }

                    array[field.FieldName][field.Index] = field.Value;
                }
            }
            else
            {
                if (field.Value != null)
                {
                    node.Add(field.FieldName, field.Value);
                }
            }
        }
    }
}
