/*
 * Holds one set of prefix tries per plugin, keyed first by plugin name and then by variable name,
 * and answers autocomplete queries against them. Tries are either passed in ready-built or read
 * through ValidationListToTrie.Load from each plugin's validation list file. Both constructors
 * also register the "OPCS" trie as "Procedure" and the "ICD" trie as "Diagnosis", so either name
 * reaches the same TrieTree instance.
 */
using System.Collections.Generic;
using System.Linq;
using Obtanix.Grouper.AutoComplete.PluginLoader;
using Obtanix.Grouper.AutoComplete.Trie;

namespace Obtanix.Grouper.AutoComplete
{
    public class AutoCompleteManager
    {
        private readonly Dictionary<string, Dictionary<string, TrieTree>> _pluginTrees = new Dictionary<string, Dictionary<string, TrieTree>>();

        /// <summary>
        /// The alias keys are added straight into the caller's inner dictionaries, and
        /// Dictionary.Add throws if a "Procedure" or "Diagnosis" key already exists or a plugin
        /// name repeats.
        /// </summary>
        public AutoCompleteManager(Dictionary<string, Dictionary<string, TrieTree>> pluginTrees)
        {
            foreach (var pluginName in pluginTrees.Keys)
            {
                var trees = pluginTrees[pluginName];
                if (trees.ContainsKey("OPCS"))
                { trees.Add("Procedure", trees["OPCS"]); }
                if (trees.ContainsKey("ICD"))
                { trees.Add("Diagnosis", trees["ICD"]); }
                _pluginTrees.Add(pluginName, trees);
            }
        }

        public AutoCompleteManager(IEnumerable<string> PluginNames, string PluginDataDir)
        {
            foreach (var pluginName in PluginNames)
            {
                // A plugin whose folder or list file is missing, or whose file fails to read, is
                // left out rather than added empty.
                if (ValidationListToTrie.Load(pluginName, PluginDataDir, out var trees))
                {
                    if (trees.ContainsKey("OPCS"))
                    { trees.Add("Procedure", trees["OPCS"]); }
                    if (trees.ContainsKey("ICD"))
                    { trees.Add("Diagnosis", trees["ICD"]); }
                    _pluginTrees.Add(pluginName, trees);
                }
            }
        }

        public bool IsLoaded() => _pluginTrees.Any();

        public bool AutoComplete(string pluginName, string variable, string search, out IEnumerable<string> matches, int limit = 5, bool alphabetical = false)
        {
            // An unknown plugin or variable gives false with null matches. Matching is always
            // case-insensitive: alphabetical selects the depth-first TrieTree.AutoComplete, and
            // otherwise AutoCompleteBreadth is used, which takes at most one word per branch.
            if (_pluginTrees.TryGetValue(pluginName, out var trees) && trees.TryGetValue(variable, out var trie))
            {
                if (alphabetical)
                {
                    matches = trie.AutoComplete(search, false, limit);
                }
                else
                {
                    matches = trie.AutoCompleteBreadth(search, false, limit);
                }
                return true;
            }
            matches = null;
            return false;
        }
    }
}
