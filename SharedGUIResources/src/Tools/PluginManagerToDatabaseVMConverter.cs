/*
 * Turns the loaded plug-ins and their schemas into the list of databases offered for selection,
 * with one entry for each mode of each plug-in. The plug-in's name and version go into every entry
 * it yields, and each description pairs the plug-in with the mode.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    public static class PluginManagerToDatabaseVMConverter
    {
        /// <summary>
        /// One DatabaseVM per mode of each listed plug-in that has a schema, in plug-in order then
        /// schema order. Plug-ins without a schema offer no modes.
        /// </summary>
        public static ObservableCollection<DatabaseVM> Convert(PluginManager plugins, Dictionary<string, Schema> schemas)
        {
            var databases = new ObservableCollection<DatabaseVM>();
            foreach (PluginManager.PluginElement plugin in plugins.ListPlugins())
            {
                Schema schema;
                // A plug-in is skipped both when no schema is stored under its name and when the
                // stored schema is null.
                if (!schemas.TryGetValue(plugin.Name, out schema) || schema == null)
                {
                    continue;
                }

                foreach (KeyValuePair<string, AlgorithmSchema> algorithm in schema.Algorithms)
                {
                    // For a plug-in described as "HRG" and a mode described as "Inpatient",
                    // FullDescription becomes "HRG - Inpatient".
                    databases.Add(new DatabaseVM
                    {
                        Plugin = plugin.Name,
                        Algorithm = algorithm.Key,
                        FullDescription = string.Format("{0} - {1}", plugin.Description, algorithm.Value.Description),
                        VersionMjr = plugin.VersionMajor,
                        VersionMnr = plugin.VersionMinor
                    });
                }
            }
            // The result is empty, not null, when no plug-in has a schema.
            return databases;
        }
    }
}
