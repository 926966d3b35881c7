using System.Linq;
using System.Collections.Generic;

using Obtanix.Grouper.RdfMapping.PluginLoader;

namespace Obtanix.Grouper.RdfMapping
{
    public class RdfMapping
    {
        private readonly Dictionary<string, Modes> _maps = new Dictionary<string, Modes>();

        /// <summary>
        /// Plugins whose mapping file is absent or fails to parse are skipped silently, so later
        /// queries for them return null, false or empty. A repeated plugin name throws from
        /// Dictionary.Add.
        /// </summary>
        public RdfMapping(IEnumerable<string> pluginNames, string pluginDataDir)
        {
            foreach (var pluginName in pluginNames)
            {
                if (RdfMappingLoader.Load(pluginName, pluginDataDir, out var mappings))
                {
                    _maps.Add(pluginName, mappings);
                }
            }
        }

        /// <summary>
        /// True when every required, non-ignored field appears by exact name; array fields must
        /// appear as name_01. An unknown plugin or algorithm has no required fields, so it reports
        /// valid.
        /// </summary>
        public bool IsRdfValidForAlgorithm(IList<string> fieldNames, string selectedPlugin, string selectedAlgorithm)
        {
            bool isRdfValid = true;
            var requiredFields = GetRequiredFields(selectedPlugin, selectedAlgorithm);
            foreach (var requiredField in requiredFields.Where(t => t.rdfIgnore == false))
            {
                if (requiredField.array == null)
                    isRdfValid &= fieldNames.Any(t => t == requiredField.name);
                else
                    isRdfValid &= fieldNames.Any(t => t == requiredField.name + "_01");
            }

            return isRdfValid;
        }

        /// <summary>
        /// Scores +1 per required, non-ignored field whose name prefixes some column and -1
        /// otherwise, e.g. three required fields with two present give 1. Unlike
        /// IsRdfValidForAlgorithm, this matches by prefix, so "Id" also matches "IdType".
        /// </summary>
        public int GetRdfFitnessForAlgorithm(IList<string> fieldNames, string selectedPlugin, string selectedAlgorithm)
        {
            int fitness = 0;

            var requiredFields = GetRequiredFields(selectedPlugin, selectedAlgorithm);
            foreach (var requiredField in requiredFields.Where(t => t.rdfIgnore == false))
            {
                var hasField = fieldNames.Any(t => t.StartsWith(requiredField.name));
                if (hasField)
                    fitness++;
                else
                    fitness--;
            }
            return fitness;
        }

        /// <summary>
        /// Returns true only when some schema scores above zero; ties keep the first schema found
        /// in dictionary enumeration order.
        /// </summary>
        public bool DetermineBestAlgorithm(IList<string> fieldNames, out string bestPlugin, out string bestAlgorithm, bool exactMatch = false)
        {
            int bestFitness = 0;
            bestPlugin = null;
            bestAlgorithm = null;

            foreach (var loadedPlugin in _maps)
            {
                // In exact mode the first valid schema wins, in whichever plugin it is found.
                if (exactMatch && bestPlugin != null)
                    break;

                var schemas = loadedPlugin.Value.schemas;
                if (schemas != null)
                {
                    foreach (var schema in schemas)
                    {
                        if (exactMatch)
                        {
                            if (IsRdfValidForAlgorithm(fieldNames, loadedPlugin.Key, schema.name))
                            {
                                bestPlugin = loadedPlugin.Key;
                                bestAlgorithm = schema.name;
                                // Any value above zero works here; it only makes the final check
                                // report success.
                                bestFitness = 1000;
                                break;
                            }

                            continue;
                        }

                        var fitness = GetRdfFitnessForAlgorithm(fieldNames, loadedPlugin.Key, schema.name);
                        if (fitness > bestFitness)
                        {
                            bestFitness = fitness;
                            bestAlgorithm = schema.name;
                            bestPlugin = loadedPlugin.Key;
                        }
                    }
                }
            }
            return bestFitness > 0;
        }

        public Modes ResolveModes(string plugin)
        {
            Modes resolved = null;
            if (_maps.ContainsKey(plugin))
            {
                resolved = _maps[plugin];
            }
            return resolved;
        }

        /// <summary>
        /// Finds the field whose plugin name matches exactly and whose section matches ignoring
        /// case. A schemas or field array missing from the file throws here rather than returning
        /// null.
        /// </summary>
        public Field ResolveToRdfField(string plugin, string algorithm, string section, bool inputField, string name)
        {
            Field returnField = null;
            if (_maps.ContainsKey(plugin))
            {
                var schema = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (schema != null)
                {
                    // Resolve name and section to RDF Name by iterating over the fields
                    // of the selected schema.
                    var fields = inputField ? schema.fields : schema.outputFields;
                    returnField = fields.FirstOrDefault(field => field.plugin != null && name == field.plugin.name && string.Equals(section, field.plugin.section, System.StringComparison.OrdinalIgnoreCase));
                }
            }
            return returnField;
        }

        /// <summary>
        /// Returns the <see cref="Field"/> instance from the loaded Plugins <see cref="Field"/> instances
        /// with the specified rdf name.
        /// </summary>
        /// <param name="plugin">The name of the plugin to source the query at.</param>
        /// <param name="algorithm">The name of the schema to source the query at.</param>
        /// <param name="section">The name of the section to ground query from, only used if none-null.</param>
        /// <param name="inputField">If <c>true</c> will query input fields, otherwise outputs.</param>
        /// <param name="rdfName">The ontological Obtanix rdf name of the field.</param>
        public Field GetRdfField(string plugin, string algorithm, string section, bool inputField, string rdfName)
        {
            if (_maps.ContainsKey(plugin))
            {
                var schema = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (schema != null)
                {
                    var fields = inputField ? schema.fields : schema.outputFields;
                    foreach(var field in fields)
                    {
                        // Array fields match any rdfName starting with their name, so name_01,
                        // name_02 and so on all resolve to the same Field.
                        if (rdfName == field.name || (field.array != null && rdfName.StartsWith(field.name)))
                        {
                            if (section == null || (field.plugin != null && string.Equals(section, field.plugin.section, System.StringComparison.OrdinalIgnoreCase)))
                            {
                                return field;
                            }
                        }
                    }                
                }
            }
            return null;            
        }

        public IEnumerable<Field> GetNonAlgorithmFields(string plugin, string algorithm)
        {
            if (_maps.ContainsKey(plugin))
            {
                var schema = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (schema != null && schema.nonAlgorithmFields != null)
                {
                    foreach (var field in schema.nonAlgorithmFields)
                        yield return field;
                }
            }
        }
        /// <summary>
        /// Returns the set of <see cref="Field"/> instances for the schema with the passed algorithm for the passed plugin,
        /// where those instances are tagged as required.
        /// </summary>
        /// <param name="plugin">The name of the plugin to source the query at.</param>
        /// <param name="algorithm">The name of the schema to source the query at.</param>
        public IEnumerable<Field> GetRequiredFields(string plugin, string algorithm)
        {
            if (_maps.ContainsKey(plugin))
            {
                var schema = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (schema == null)
                    yield break;

                // A schema without a fields array throws when the sequence is enumerated, not when
                // this method is called.
                var requiredFields = schema.fields.Where(field => field.required);
                foreach (var requiredField in requiredFields)
                    yield return requiredField;
            }
        }

        /// <summary>
        /// Returns the set of <see cref="Field"/> instances for the schema with the passed algorithm for the passed plugin.
        /// </summary>
        /// <param name="plugin">The name of the plugin to source the query at.</param>
        /// <param name="algorithm">The name of the schema to source the query at.</param>
        public IEnumerable<Field> GetFields(string plugin, string algorithm)
        {
            if (_maps.ContainsKey(plugin))
            {
                var schema = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (schema == null)
                    yield break;

                foreach (var field in schema.fields)
                    yield return field;
            }
        }

        /// <summary>
        /// Returns a value indicating whether the specified field is sortable with-respect-to its grouping schema
        /// within the loaded grouping mappings.
        /// </summary>
        /// <param name="plugin">The plugin that the field belongs to.</param>
        /// <param name="algorithm">The grouping schema within the plugin that the field derives from.</param>
        /// <param name="RDFName">The RDF qualified name of the field.</param>
        /// <param name="Primary">
        /// If <c>true</c>, the field is also checked to ensure that it is a group-by-field in its grouping schema;
        /// otherwise, the check focuses solely on sortability.
        /// </param>
        public bool IsFieldSortable(string plugin, string algorithm, string RDFName, bool Primary)
        {
            // Every sort key with this name is checked, so a duplicate name that is a payload
            // makes the field primary.
            var returnValue = false;
            if (_maps.ContainsKey(plugin))
            {
                var schema = _maps[plugin].schemas.FirstOrDefault(t => t.name == algorithm);
                if (schema != null && schema.sortkey != null)
                {
                    foreach (var sortkey in schema.sortkey)
                    {
                        if (sortkey.name == RDFName)
                        {
                            if (Primary)
                            {
                                // Only payload (groupby) elements are primary
                                if (sortkey.payload)
                                    returnValue = true;
                            }
                            else
                            {
                                returnValue = true;
                            }
                        }
                    }
                }
            }
            return returnValue;
        }

    }
}
