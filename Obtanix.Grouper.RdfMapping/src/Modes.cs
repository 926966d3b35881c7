/*
 * Plain data classes that Newtonsoft.Json fills from a plugin's mapping text, setting both public
 * fields and properties. Modes holds the schemas, and each Schema holds its Field arrays and sort
 * keys. RdfMapping finds a schema by name and reads the required, rdfIgnore, plugin and array
 * values on its fields.
 */
using System.Collections.Generic;

namespace Obtanix.Grouper.RdfMapping
{
    public class Modes
    {
        public string majorVersion { get; set; }
        public string minorVersion { get; set; }
        /// <summary>
        /// Stays null when the text has no schemas entry, and DetermineBestAlgorithm skips such a
        /// plugin.
        /// </summary>
        public Schema[] schemas;
    }

    public class Schema
    {
        public string name { get; set; }
        public string pluginName { get; set; }
        public Field[] fields;
        public Field[] outputFields;
        public Field[] extraSpellItems;
        public Field[] extraEpisodeItems;
        public SortKey[] sortkey;
        public Field[] nonAlgorithmFields;
    }

    public class SortKey
    {
        public string name { get; set; }
        public string type { get; set; }
        public string order { get; set; }
        public int column { get; set; }
        public bool payload { get; set; }
        public bool nonblank { get; set; }

    }

    public class ArrayInfo
    {
        public int minSize { get; set; }
        public int defaultSize { get; set; }
    }
    public class PluginInfo
    {
        public string name { get; set; }
        public string section { get; set; }
        public string friendlyName { get; set; }
    }

    public class Field
    {
        public string name { get; set; }
        public string format { get; set; }
        public bool required { get; set; }
        public List<int> columns { get; set; }
        public bool rdfIgnore { get; set; }
        public PluginInfo plugin;
        public string singleSpellNameOverride { get; set; }
        public string friendlyName { get; set; }
        public string friendlyName1 { get; set; }
        public string value { get; set; }
        /// <summary>
        /// When set, RdfMapping checks for name plus "_01" and matches any RDF name that starts
        /// with name.
        /// </summary>
        public ArrayInfo array;
        public int RowNo;
        public bool disableAutocomplete { get; set; }
    }
}
