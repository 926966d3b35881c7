using System.IO;
using Obtanix.Common.CsvReader;
using System;
using System.Linq;

namespace GrouperDatabaseVersionAPI.PluginLoader
{
    /// <summary>
    /// DB version csv reader
    /// </summary>
    public static class DatabaseVersionReader
    {
        /// <summary>
        /// Load database version for specified plugin
        /// </summary>
        /// <param name="pluginName">Plugin name</param>
        /// <param name="pluginDataDir">Plugin data directory</param>
        /// <param name="version">Ref to version</param>
        /// <returns></returns>
        public static bool Load(string pluginName, string pluginDataDir, out string version)
        {
            // The key is the plug-in name plus a fixed suffix, so renaming a plug-in changes the
            // key its encrypted files need.
            var encKey = pluginName + "<encryption-key-suffix>";

            var pluginDir = Path.Combine(pluginDataDir, pluginName);

            if (Directory.Exists(pluginDir))
            {
                var DBVersionFile = Path.Combine(pluginDir, "DBVersion.csv");

                // A plain file wins over an encrypted one when both exist; the encrypted file is
                // only tried when the plain one is missing.
                if (!File.Exists(DBVersionFile))
                {
                    if (File.Exists(DBVersionFile + ".enc"))
                    {
                        DBVersionFile += ".enc";
                    }
                    else
                    {
                        DBVersionFile = null;
                    }
                }

                if (DBVersionFile != null)
                {
                    return LoadFromFile(DBVersionFile, encKey, out version);
                }
            }
            // A missing directory or file yields an empty string, unlike "Unknown" for a file that
            // exists but cannot be read.
            version = string.Empty;

            return false;
        }

        /// <summary>
        /// Load pricing version for specified plugin
        /// </summary>
        /// <param name="pluginName">Plugin name</param>
        /// <param name="pluginDataDir">Plugin data directory</param>
        /// <param name="version">Ref to version</param>
        /// <returns></returns>
        public static bool LoadPricing(string pluginName, string pluginDataDir, out string version)
        {
            // Same key rule as Load, so both files of a plug-in share one key.
            var encKey = pluginName + "<encryption-key-suffix>";

            var pluginDir = Path.Combine(pluginDataDir, pluginName);

            if (Directory.Exists(pluginDir))
            {
                var pricingVersionFile = Path.Combine(pluginDir, "Pricing_Version.csv");

                // Same lookup order as Load: plain first, then the ".enc" variant.
                if (!File.Exists(pricingVersionFile))
                {
                    if (File.Exists(pricingVersionFile + ".enc"))
                    {
                        pricingVersionFile += ".enc";
                    }
                    else
                    {
                        pricingVersionFile = null;
                    }
                }

                if (pricingVersionFile != null)
                {
                    return LoadFromFile(pricingVersionFile, encKey, out version);
                }
            }
            version = string.Empty;

            return false;
        }


        /// <summary>
        /// Load file version from csv file. File could be encrypted or not
        /// </summary>
        /// <param name="targetFile">Path to target file</param>
        /// <param name="key">Decryption key</param>
        /// <param name="version">Out. Readed data</param>
        /// <returns></returns>
        private static bool LoadFromFile(string targetFile, string key, out string version)
        {
            try
            {
                // The reader is chosen only by the ".enc" suffix, matching how Load and
                // LoadPricing build the path.
                var reader = targetFile.EndsWith(".enc") ?
                    (ICsvReader)new EncryptedCsvReader(key) :
                    new CsvReader();
                var rows = reader.GetFileFields(targetFile, 0);
                
                // Skips leading rows with no fields; the version is the first field of the first
                // non-empty row.
                var dbDataRow = rows.FirstOrDefault(r => r.Any());
                if (dbDataRow != null)
                {
                    //version extraction
                    version = dbDataRow.First();
                    return true;
                }             
            }
            catch (Exception)
            {
                //do nothing 
                //will return false at the end of this method
            }

            // Reached when every row is empty or reading throws, such as a bad key or unreadable
            // file; all errors collapse into false.
            version = "Unknown";

            return false;
        }
    }
}
