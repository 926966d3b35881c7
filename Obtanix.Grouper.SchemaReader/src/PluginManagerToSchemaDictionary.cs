using System;
using System.Collections.Generic;
using System.Text;
using Obtanix.Grouper.PluginLoader;

namespace Obtanix.Grouper.SchemaReader
{
    public static class PluginManagerToSchemaDictionary
    {
        /// <summary>
        /// Returns one schema per loaded plugin whose protocol format is exactly "JSON"; other
        /// plugins are skipped, and an empty dictionary comes back when none qualify.
        /// </summary>
        public static Dictionary<string, Schema> ReadSpellEpisodeSchema(this PluginManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentException("PluginManager cannot be null");
            }

            List<PluginManager.PluginElement> pluginElements = manager.ListPlugins();

            Dictionary<string, Schema> returnDictionary = new Dictionary<string, Schema>();

            foreach (PluginManager.PluginElement element in pluginElements)
            {
                pGrouper plugin = manager.GetPlugin(element.Name, element.VersionMajor);

                if (plugin.GetProtocolFormat() == "JSON")
                {
                    // The plugin writes its schema into this buffer; the initial capacity is 128
                    // KiB of characters (131072).
                    StringBuilder schemaString = new StringBuilder(131072);
                    // A false return means the plugin published no schema, so it is left out
                    // rather than failing the whole read.
                    if (plugin.GetSchema(schemaString))
                    {
                        Schema schema = Schema.Parse(schemaString.ToString());
                        // Keys are plugin names only, so two versions of the same plugin would
                        // throw on Add. A schema in no recognised format parses to null and is
                        // left out too.
                        if (schema != null)
                            returnDictionary.Add(element.Name, schema);
                    }
                }
            }

            return returnDictionary;
        }
    }
}
