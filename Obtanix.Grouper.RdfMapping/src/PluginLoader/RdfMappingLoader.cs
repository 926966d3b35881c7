/*
 * Finds a plugin's RDF mapping file in that plugin's folder under the data directory and turns it
 * into a Modes object. Load picks the first of four candidate file names that exists and hands it
 * to LoadFromFile. LoadFromFile reads the file with an EncryptedCsvReader when its name ends in
 * .enc, joins the lines and parses the result as JSON. Both methods report success as a bool and
 * leave mappings null on failure.
 */
using System;
using System.IO;
using System.Text;

using Newtonsoft.Json;

using Obtanix.Common.CsvReader;

namespace Obtanix.Grouper.RdfMapping.PluginLoader
{
    static class RdfMappingLoader
    {
        public static bool Load(string pluginName, string pluginDataDir, out Modes mappings)
        {
            // The key is built from the plugin name and is used only for .enc files.
            var jsonEncryptionKey = $"{pluginName}obtanix";
            var loaderPluginDir = Path.Combine(pluginDataDir, pluginName);

            if (Directory.Exists(loaderPluginDir))
            {
                // Try to load RDF Mappings from .json file first.
                var sourceFile = Path.Combine(loaderPluginDir, "rdfmappings.json");
                // Candidates are tried in a fixed order: plain JSON, encrypted JSON, CSV, then
                // encrypted CSV. The first one that exists is used, even if it later fails to
                // load.
                if (!File.Exists(sourceFile))
                {
                    sourceFile = Path.Combine(loaderPluginDir, "rdfmappings.json.enc");
                    if (!File.Exists(sourceFile))
                    {
                        sourceFile = Path.Combine(loaderPluginDir, "rdfmappings.csv");
                        if (!File.Exists(sourceFile))
                        {
                            sourceFile = Path.Combine(loaderPluginDir, "rdfmappings.csv.enc");
                            if (!File.Exists(sourceFile))
                            {
                                sourceFile = null;
                            }
                        }
                    }
                }

                if (sourceFile != null)
                {
                    return LoadFromFile(sourceFile, jsonEncryptionKey, out mappings);
                }
            }

            mappings = null;
            return false;
        }

        private static bool LoadFromFile(string targetFile, string key, out Modes mappings)
        {
            mappings = null;
            try
            {
                // Files named .csv are parsed as JSON too, and the reader only supplies their
                // lines.
                CsvReader csvReader = targetFile.EndsWith(".enc") ? new EncryptedCsvReader(key) : new CsvReader();
                var jsonText = new StringBuilder();
                foreach (var line in csvReader.GetFileLines(targetFile, 0))
                {
                    jsonText.Append(line);
                }
                // An empty file or JSON text of "null" gives null mappings, which is a failure.
                mappings = JsonConvert.DeserializeObject<Modes>(jsonText.ToString());
                return mappings != null;
            }
            catch (Exception)
            {
            }
            // Any exception while reading or parsing ends here with mappings still null.
            return false;
        }
    }
}
