/*
 * Reads Code.csv-style rows into a two-level lookup, keyed first by the row's first column and
 * then by its third column, with the fourth column as the description. Rows can come from a
 * resource embedded in this assembly, from a plugin folder under a data directory, or from an
 * explicit file path. A path ending in .enc is read through EncryptedCsvReader with the given key.
 * Every source ends in ExtractFieldsToDictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Obtanix.Common.CsvReader;

namespace Obtanix.Grouper.Descriptions.PluginLoader
{
    public static class CodeDescriptionReader
    {
        private const string ENCRYPTED_FILE_EXTENSION = ".enc";

        //Load a hard coded Code.csv file embedded within the assembly
        public static bool LoadEmbedded(string embeddedPath, out Dictionary<string, Dictionary<string, string>> trees)
        {
            // Only resources in the assembly containing this class are searched. A missing
            // resource yields a null stream, which gives an empty result and false.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedPath))
            {
                if (stream != null)
                {
                    CsvReader reader = new CsvReader();
                    trees = ExtractFieldsToDictionary(reader.GetStreamFields(stream, 0));
                    return true;
                }
                else
                {
                    trees = new Dictionary<string, Dictionary<string, string>>();
                    return false;
                }
            }
        }

        public static bool Load(string pluginName, string pluginDataDir, out Dictionary<string, Dictionary<string, string>> trees)
        {
            // The key is the plugin name followed by a fixed suffix. LoadFromCodeList uses it only
            // when the chosen file ends in .enc.
            string key = $"{pluginName}ENCRYPTION_KEY_SUFFIX";
            string pluginBaseDir = Path.Combine(pluginDataDir, pluginName);
            if (Directory.Exists(pluginBaseDir))            //data/[pluginName]
            {
                string filePath = Path.Combine(pluginBaseDir, "Code.csv");
                // A plain Code.csv takes priority; Code.csv.enc is used only when the plain file
                // is absent.
                if (!File.Exists(filePath))
                {
                    if (File.Exists(filePath + ENCRYPTED_FILE_EXTENSION))
                        filePath += ENCRYPTED_FILE_EXTENSION;
                    else
                        filePath = null;
                }

                if (filePath != null)
                {
                    return LoadFromCodeList(filePath, key, out trees);
                }
            }

            trees = new Dictionary<string, Dictionary<string, string>>();
            return false;
        }

        public static bool LoadFromCodeList(string targetFile, string key, out Dictionary<string, Dictionary<string, string>> lookupDictionary)
        {
            try
            {
                // The choice of reader depends only on the extension, so an encrypted file without
                // .enc would be read as plain CSV.
                CsvReader csvReader = targetFile.EndsWith(ENCRYPTED_FILE_EXTENSION) ? new EncryptedCsvReader(key) : new CsvReader();
                IEnumerable<IList<string>> fieldIterator = csvReader.GetFileFields(targetFile, 0);
                lookupDictionary = ExtractFieldsToDictionary(fieldIterator);
                return true;
            }
            catch (Exception e)
            {
                throw new Exception("codes.csv", e);
            }
        }

        /// <summary>
        /// Rows with fewer than four fields, or with a blank first, third or fourth column, are
        /// skipped; the second column is never read. For example, the row F,x,C1,Text sets
        /// trees["F"]["C1"] to "Text". Dictionary.Add throws when a code repeats within the same
        /// field.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ExtractFieldsToDictionary(IEnumerable<IList<string>> fieldIterator)
        {
            Dictionary<string, Dictionary<string, string>> trees = new Dictionary<string, Dictionary<string, string>>();
            foreach (IList<string> fields in fieldIterator)
            {
                if (fields.Count >= 4 && !string.IsNullOrWhiteSpace(fields[0]) && !string.IsNullOrWhiteSpace(fields[2]) && !string.IsNullOrWhiteSpace(fields[3]))
                {
                    if (!trees.ContainsKey(fields[0])) trees.Add(fields[0], new Dictionary<string, string>());
                    trees[fields[0]].Add(fields[2], fields[3]);
                }
            }

            return trees;
        }

    }
}
