/*
 * Loads native grouper plugins listed in plugins.txt inside the plugin directory and keeps each
 * one under the name it reports. Callers then fetch a plugin by that name and its major version.
 * Initialise must run first. It turns each list line into a DLL path, loads that path through
 * pGrouper, and stops at the first failure with LastError set. Dispose frees every loaded library
 * and empties the list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Obtanix.Grouper.PluginLoader
{
    public class PluginManager : IDisposable
    {
        public class PluginElement
        {
            public string Name;
            public string Description;
            public string Protocol;
            public int VersionMajor;
            public int VersionMinor;
        }

        /// <summary>
        /// Keyed by the name each plugin reports, not by its file name, so two files reporting one
        /// name collide.
        /// </summary>
        private readonly Dictionary<string, pGrouper> _list = new Dictionary<string, pGrouper>();

        /// <summary>
        /// Set only when Initialise returns false and never cleared, so it may describe an earlier
        /// failed call.
        /// </summary>
        public string LastError;

        private bool _disposed;

        private string _pluginDir;
        private string _pluginDataDir;

        public bool Initialise(string pluginDir, string pluginDataDir)
        {
            _pluginDir = pluginDir;
            _pluginDataDir = pluginDataDir;
            // The list file must sit directly in the plugin directory.
            var pluginsListPath = Path.Combine(pluginDir, "plugins.txt");

            if (!File.Exists(pluginsListPath))
            {
                LastError = "Could not find " + pluginsListPath + " please check installation.";
                return false;
            }

            try
            {
                using (var sr = new StreamReader(pluginsListPath))
                {
                    string line;
                    // plugin list file is a line by line, so read til EOF
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Turns true at the first character that is neither whitespace nor '#',
                        // which marks this line as naming a plugin.
                        bool GotElement = false;

                        // make the new path for each plugin
                        var dllpath = new StringBuilder(pluginDir);
                        // Each line yields at most one path: the plugin directory, a separator,
                        // then the first token.
                        dllpath.Append(Path.DirectorySeparatorChar);

                        // enumerate chars
                        foreach (var item in line)
                        {
                            // eat white space check for comment char #
                            if (!GotElement)
                            {
                                // A '#' before any token makes the whole line a comment.
                                if (item == '#') { break; } // ignore rest of line if we find comment char
                                if (item == '\t' || item == ' ') { continue; } // eat initial white space

                                GotElement = true; //otherwise stop eating white space
                            }

                            // look out for more comment characters or white space
                            if (GotElement)
                            {
                                // The token ends at the first space, tab or '#' after it. For
                                // example, "  coreA  # main" gives "coreA".
                                if (item == '#' || item == '\t' || item == ' ') { break; }
                                dllpath.Append(item);
                            }

                        }
                        // Blank, whitespace-only and comment-only lines leave GotElement false and
                        // are skipped.
                        if (GotElement)
                        {
                            // A 64-bit process loads a separate build, so coreA becomes
                            // coreA_x64.dll, because a process can only load native code of its
                            // own bitness.
                            if (Environment.Is64BitProcess)
                            {
                                dllpath.Append("_x64");
                            }
                            dllpath.Append(".dll");

                            var newDll = new pGrouper();

                            // A missing, unloadable or incompatible file makes LoadGrouperDLL
                            // throw, which lands in the catch below. A false return means an empty
                            // name or a failed prepare.
                            if (newDll.LoadGrouperDLL(dllpath.ToString(), pluginDataDir))
                            {
                                // Add throws on a duplicate plugin name, which the catch below
                                // turns into a false result. The duplicate is disposed first, so
                                // its library is freed now.
                                if (_list.ContainsKey(newDll.GetName()))
                                    newDll.Dispose();
                                _list.Add(newDll.GetName(), newDll);
                            }
                            else
                            {
                                // Plugins loaded from earlier lines stay in the dictionary after
                                // this early return.
                                LastError = "Logic module \"" + dllpath + "\" failed to initialize, check your installation's data directory.";
                                return false;
                            }
                        }
                    }
                }

                // Reached only when every listed plugin loaded without a duplicate name.
                return true;
            }
            catch (Exception e)
            {
                LastError = "Logic module failed with error \"" + e.Message + "\"\n please check installation";
                return false;
            }
        }

        public List<PluginElement> ListPlugins() {
            // Builds a fresh list on each call, asking each native plugin for its protocol and
            // description.
            return _list.Select(item => new PluginElement()
            {
                Name = item.Key,
                VersionMajor = item.Value.GetVersionMjr(),
                VersionMinor = item.Value.GetVersionMnr(),
                Protocol = item.Value.GetProtocolFormat(),
                Description = item.Value.GetDescription()
            })
                .ToList();
        }   

        public bool GetPluginVersion(string pluginName, out int versionMajor, out int versionMinor)
        {
            if (_list.ContainsKey(pluginName))
            {
                versionMajor = _list[pluginName].GetVersionMjr();
                versionMinor = _list[pluginName].GetVersionMnr();
                return true;
            }

            // Minus one for both numbers signals an unknown plugin name.
            versionMajor = -1;
            versionMinor = -1;
            return false;
        }


        public pGrouper GetPlugin(string pluginName, int versionMajor)
        {
            if (_list.ContainsKey(pluginName))
            {
                // Only the major version must match; the minor version is not compared. An unknown
                // name or a different major version gives null.
                if (_list[pluginName].GetVersionMjr() == versionMajor)
                {
                    return _list[pluginName];
                }                
            }
            return null;
        }

        public string GetPluginDir()
        {
            return _pluginDir;
        }

        public string GetPluginDataDir()
        {
            return _pluginDataDir;
        }

        // =========== Dispose Pattern (needed for dellocating unmanaged memory)
        ~PluginManager()
        {
            // On this path only the disposed flag is set, and each plugin object frees its own
            // library in its own finalizer.
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // Only an explicit Dispose frees the plugins' libraries and clears the list.
            if (disposing)
            {
                // get rid of these grouper items
                foreach (var item in _list)
                {
                    item.Value.Dispose();
                }
                _list.Clear();
            }

            // Later calls return at once, so disposing twice does not free the libraries twice.
            _disposed = true;
        } // === End of Dispose Pattern
    }

}
