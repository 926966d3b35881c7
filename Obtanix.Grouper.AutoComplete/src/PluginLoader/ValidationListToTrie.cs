/*
 * Builds the tries for one plugin from its ValidationLists.csv, or from ValidationLists.csv.enc
 * when only the encrypted copy exists. In each row, the first field names the variable and the
 * second field is a word added to that variable's trie.
 */
using System.Collections.Generic;
using System.IO;
using Obtanix.Common.CsvReader;
using Obtanix.Grouper.AutoComplete.Trie;

namespace Obtanix.Grouper.AutoComplete.PluginLoader
{
    public static class ValidationListToTrie
    {
        public static bool Load(string pluginName, string pluginDataDir, out Dictionary<string, TrieTree> trees)
        {
            // The decryption key is the module name with "obtanix" appended, e.g. "abc" gives
            // "abcobtanix".
            var key = pluginName + "obtanix";
            var dir = Path.Combine(pluginDataDir, pluginName);
            if (Directory.Exists(dir))
            {
                var file = Path.Combine(dir, "ValidationLists.csv");
                // The plain file is preferred, and the .enc copy is used only when the plain one
                // is absent.
                if (!File.Exists(file))
                {
                    if (File.Exists(file + ".enc"))
                    { file += ".enc"; }
                    else
                    { file = null; }
                }
                if (file != null)
                {
                    return LoadFromValidationLists(file, key, out trees);
                }
            }

            // A missing folder or file returns false with an empty dictionary, so callers can skip
            // the plugin.
            trees = new Dictionary<string, TrieTree>();
            return false;
        }

        private static bool LoadFromValidationLists(string filename, string key, out Dictionary<string, TrieTree> trees)
        {
            trees = new Dictionary<string, TrieTree>();
            try
            {
                CsvReader cr = null;
                // The reader is chosen by file suffix alone, and only the encrypted reader takes
                // the key.
                if (filename.EndsWith(".enc"))
                { cr = new EncryptedCsvReader(key); }
                else
                { cr = new CsvReader(); }
                foreach (var row in cr.GetFileFields(filename, 0))
                {
                    // Rows with fewer than two fields are skipped. A row "ICD,A01" adds "A01" to
                    // the trie named "ICD", creating that trie on first use.
                    if (row.Count >= 2)
                    {
                        if (!trees.ContainsKey(row[0]))
                        { trees.Add(row[0], new TrieTree()); }
                        trees[row[0]].AddWord(row[1]);
                    }
                }
                return true;
            }
            catch
            {
                // Any read failure becomes false. trees may then hold the rows read before the
                // failure, but the manager drops the plugin on false.
                return false;
            }
        }
    }
}
