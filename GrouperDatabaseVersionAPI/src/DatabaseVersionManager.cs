using GrouperDatabaseVersionAPI.PluginLoader;
using System.Collections.Generic;

namespace GrouperDatabaseVersionAPI
{
    /// <summary>
    /// Manager for versions: DB version, Pricing Version
    /// Provide method:
    /// GetVersion method receives Plugin name and returns DB_Version, or null
    /// GetPricingVersion method receives Plugin name and returns Pricing_Version, or null
    /// </summary>
    public class DatabaseVersionManager
    {
        /// <summary>
        /// Plugin name - DB Version pair
        /// </summary>
        private readonly Dictionary<string, string> _versions 
            = new Dictionary<string, string>();

        /// <summary>
        /// Plugin name - Pricing Version pair
        /// </summary>
        private readonly Dictionary<string, string> _pricingVersions 
            = new Dictionary<string, string>();

        /// <summary>
        /// Constructor. Load DB and Pricing Versions for installed plugins
        /// </summary>
        /// <param name="pluginNames">Installed plugins</param>
        /// <param name="pluginDataDir">Path to directory with plugins data</param>
        public DatabaseVersionManager(IEnumerable<string> pluginNames, string pluginDataDir)
        {
            // Each name gets at most one entry per dictionary, so a duplicate name in pluginNames
            // makes Dictionary.Add throw and the constructor fails.
            foreach (var pluginName in pluginNames)
            {
                string dbVersion;
                // A plug-in with no readable version file is simply left out, so lookups for it
                // return null instead of the "Unknown" or empty text the reader hands back.
                if (DatabaseVersionReader.Load(pluginName, pluginDataDir, out dbVersion))
                {
                    _versions.Add(pluginName, dbVersion);
                }

                string pricingVersion;
                // Pricing is loaded independently of the DB version, so a plug-in can have one
                // version and not the other.
                if (DatabaseVersionReader.LoadPricing(pluginName, pluginDataDir, out pricingVersion))
                {
                    _pricingVersions.Add(pluginName, pricingVersion);
                }
            }
        }

        /// <summary>
        /// Method returns DB Version by Plugin name
        /// </summary>
        /// <param name="pluginName">Plugin name</param>
        /// <returns>DB Version if plugin exists, otherwise - null</returns>
        public string GetVersion(string pluginName)
        {
            // Guards TryGetValue, which throws on a null key; an empty name is treated the same as
            // an unknown one.
            if (string.IsNullOrEmpty(pluginName))
            {
                return null;
            }

            string result;

            // Keys compare case-sensitively with the default comparer, so the name must match the
            // casing passed to the constructor.
            if (_versions.TryGetValue(pluginName, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Method returns Pricing Version by Plugin name
        /// </summary>
        /// <param name="pluginName">Plugin name</param>
        /// <returns>Pricing Version if plugin exists, otherwise - null</returns>
        public string GetPricingVersion(string pluginName)
        {
            // Same null and empty guard as GetVersion, for the same reason.
            if (string.IsNullOrEmpty(pluginName))
            {
                return null;
            }

            string result;

            if (_pricingVersions.TryGetValue(pluginName, out result))
            {
                return result;
            }
            return null;
        }
    }
}
