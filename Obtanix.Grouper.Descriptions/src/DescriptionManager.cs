/*
 * Holds code-to-description lookups nested three deep: by tree name, then by field name, then by
 * code. Each constructor fills the store from a different source through CodeDescriptionReader: a
 * ready-made dictionary, plugin data folders, embedded resources, or one file with a key. Every
 * tree passes through AddTreeAliases before it is stored, so common field names share the same
 * inner dictionary as their source field. GetDescription and HasDescriptionFor then read the
 * store, and AddAlias can register extra names on a single tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obtanix.Grouper.Descriptions.PluginLoader;

namespace Obtanix.Grouper.Descriptions
{
    public class DescriptionManager
    {
        //Contains the main structure for all loaded description files
        //[PluginName, [CodeAlias, [Code, Description]]]
        //Also contains all "aliases" for important names within the tree, so they can be mapped to a tree.
        private readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> _pluginTrees = 
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        /// <summary>
        /// The caller's inner dictionaries are stored by reference, and alias keys are added to
        /// them in place, so the caller sees those aliases too.
        /// </summary>
        public DescriptionManager(Dictionary<string, Dictionary<string, Dictionary<string, string>>> pluginTrees)
        {
            foreach (string treeName in pluginTrees.Keys)
            {
                AddTreeAliases(pluginTrees[treeName]);
                _pluginTrees.Add(treeName, pluginTrees[treeName]);
            }
        }

        public DescriptionManager(IEnumerable<string> pluginNames, string pluginDataDir)
        {
            foreach (string pluginName in pluginNames)
            {
                // Load returns false when the plugin has no data folder or no Code.csv or
                // Code.csv.enc, and that plugin is skipped without error.
                bool success = CodeDescriptionReader.Load(pluginName, pluginDataDir, out Dictionary<string, Dictionary<string, string>> loadedTree);
                if (success)
                {
                    AddTreeAliases(loadedTree);
                    // A plugin name repeated in pluginNames makes Add throw on its second
                    // successful load.
                    _pluginTrees.Add(pluginName, loadedTree);
                }
            }
        }

        //Load built-in descriptions embedded within the assembly
        public DescriptionManager(IEnumerable<string> embeddedDescriptionNamespaces)
        {
            foreach (string embeddedDescriptionNamespace in embeddedDescriptionNamespaces)
            {
                bool success = CodeDescriptionReader.LoadEmbedded(embeddedDescriptionNamespace, out Dictionary<string, Dictionary<string, string>> loadedTree);

                if (success)
                {
                    AddTreeAliases(loadedTree);
                    _pluginTrees.Add(embeddedDescriptionNamespace, loadedTree);
                }
            }
        }

        //Load from single embeded text (Hard coded into the software)
        public DescriptionManager(string embeddedDescriptionNamespace)
        {
            // A name that matches no resource does not throw; it leaves the manager empty, so
            // IsLoaded returns false.
            if (String.IsNullOrEmpty(embeddedDescriptionNamespace))
                throw new ArgumentException("Invalid namespace for descriptions to load from");

            bool success = CodeDescriptionReader.LoadEmbedded(embeddedDescriptionNamespace, out Dictionary<string, Dictionary<string, string>> loadedTree);

            if (success)
            {
                AddTreeAliases(loadedTree);
                _pluginTrees.Add(embeddedDescriptionNamespace, loadedTree);
            }
        }

        //Load from a Code.csv file, encrypted or unencrypted
        public DescriptionManager(string descriptionNamespace, string filePath, string encryptionKey)
        {
            // Only filePath is checked; descriptionNamespace becomes the tree's key, and a null
            // key would make Dictionary.Add throw.
            if (String.IsNullOrEmpty(filePath))
                throw new ArgumentException("Invalid namespace for descriptions to load from");

            // LoadFromCodeList either returns true or throws, so a failed read surfaces here as an
            // exception that wraps the underlying error.
            bool success = CodeDescriptionReader.LoadFromCodeList(filePath, encryptionKey, out Dictionary<string, Dictionary<string, string>> loadedTree);

            if (success)
            {
                AddTreeAliases(loadedTree);
                _pluginTrees.Add(descriptionNamespace, loadedTree);
            }
        }

        /// <summary>
        /// Returns true once any tree is stored, even one with no rows, such as a file in which
        /// every row was skipped.
        /// </summary>
        public bool IsLoaded()
        {
            return _pluginTrees.Any();
        }

        //Add an alias e.g. mapping OPCS4 to Procedures.
        //This will only apply to a single Grouper plugin
        public bool AddAlias(string pluginName, string existingName, string alias)
        {
            // The alias points at the same inner dictionary as existingName, so any later change
            // made through either name is visible through both. Returns false when the plugin is
            // unknown, existingName is missing, or the alias is already taken. For example,
            // AddAlias(p, "OPCS", "OPCS4") makes lookups on "OPCS4" return the same descriptions
            // as "OPCS".
            if (_pluginTrees.TryGetValue(pluginName, out Dictionary<string, Dictionary<string, string>> pluginTree) 
                && pluginTree.ContainsKey(existingName)
                && !pluginTree.ContainsKey(alias))
            {
                pluginTree.Add(alias, pluginTree[existingName]);
                return true;
            }

            return false;
        }

        //Retrieve a description from a trees field.
        public string GetDescription(string pluginName, string field, string term)
        {
            // A blank field or term returns null before any lookup. A null pluginName is not
            // checked here, and Dictionary.TryGetValue throws on a null key.
            if (String.IsNullOrEmpty(field) || String.IsNullOrEmpty(term))
                return null;

            if (_pluginTrees.TryGetValue(pluginName, out var pluginTree) &&                 //Find the plugin tree
                pluginTree.TryGetValue(field, out var fieldTree) &&                         //Find the field within the tree
                fieldTree.TryGetValue(term, out var description))                           //Find the description within the field
                return description;
            else
                return null;
        }

        //Check to see if this field tree has any descriptions in it or not at all
        public bool HasDescriptionFor(string pluginName, string field)
        {
            if (String.IsNullOrEmpty(pluginName) || String.IsNullOrEmpty(field))
                return false;

            // Only the field key is checked, so an alias counts as a field. Inner dictionaries
            // built from CSV rows always hold at least one entry.
            return _pluginTrees.TryGetValue(pluginName, out var pluginTree) &&
                   pluginTree.ContainsKey(field);
        }

        /// <summary>
        /// Adds fixed alias names that share the inner dictionary of their source field. All of
        /// these use Add except GroupingMethodFlag, so a tree that already contains an alias name
        /// such as "Procedure" or "HRG" makes this method throw ArgumentException.
        /// </summary>
        private void AddTreeAliases(Dictionary<string, Dictionary<string, string>> pluginTree)
        {
            if (pluginTree.ContainsKey("OPCS"))
            {
                pluginTree.Add("Procedure", pluginTree["OPCS"]);
            }

            // Same OPCS condition as above. DGVP is a second alias of the procedure codes.
            if (pluginTree.ContainsKey("OPCS"))
            {
                pluginTree.Add("DGVP", pluginTree["OPCS"]);
            }

            if (pluginTree.ContainsKey("ICD"))
            {
                pluginTree.Add("Diagnosis", pluginTree["ICD"]);
                pluginTree.Add("PDiag", pluginTree["ICD"]);
                pluginTree.Add("SDiag", pluginTree["ICD"]);
            }

            // All eight names look up the same HRG7 dictionary, so a code resolves to the same
            // description whichever of these fields it came from.
            if (pluginTree.ContainsKey("HRG7"))
            {
                pluginTree.Add("HRG", pluginTree["HRG7"]);
                pluginTree.Add("PBC", pluginTree["HRG7"]);
                pluginTree.Add("SSC", pluginTree["HRG7"]);
                pluginTree.Add("BP", pluginTree["HRG7"]);
                pluginTree.Add("SpellSSC", pluginTree["HRG7"]);
                pluginTree.Add("UnbundledHRG", pluginTree["HRG7"]);
                pluginTree.Add("ALT_HRG", pluginTree["HRG7"]);
                pluginTree.Add("DC_HRG", pluginTree["HRG7"]);
            }

            // This is the only alias skipped when it already exists, so a file may supply its own
            // GroupingMethodFlag field.
            if (pluginTree.ContainsKey("GrpMeth") && !pluginTree.ContainsKey("GroupingMethodFlag"))
            {
                pluginTree.Add("GroupingMethodFlag", pluginTree["GrpMeth"]);
            }

            if (pluginTree.ContainsKey("Org"))
            {
                pluginTree.Add("PROCODET", pluginTree["Org"]);
            }

            if (pluginTree.ContainsKey("ServiceLine"))
            {
                pluginTree.Add("SpellServiceLine", pluginTree["ServiceLine"]);
                pluginTree.Add("DominantServiceLine", pluginTree["ServiceLine"]);
            }

            if (pluginTree.ContainsKey("NPOC"))
            {
                pluginTree.Add("DominantNpoc", pluginTree["NPOC"]);
            }
        }

    }
}
