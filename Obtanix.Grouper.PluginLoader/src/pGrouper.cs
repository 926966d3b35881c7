using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace Obtanix.Grouper.PluginLoader

{
    /// <summary>
    /// Wraps one native plugin library by holding its handle and the delegates bound to its
    /// exports. It is usable only after LoadGrouperDLL returns true.
    /// </summary>
    public class pGrouper : IDisposable
    {
        /// <summary>
        /// A library is accepted only when its GetVersion export returns exactly this value.
        /// </summary>
        public const int GROUPER_INTERFACE_VERSION = 11;
        string _GrouperName = "";
        int _VersionMjr = -1;
        int _VersionMnr = -1;

        private IntPtr _loadedDll = IntPtr.Zero;

        private GroupFunction _funcGroup;
        private PrepareFunction _funcPrep;
        private ProtocolFunction _funcProtocol;
        private SchemaFunction _funcGetSchema;
        private DescriptionFunction _funcDescription;

        private bool _Initialised;

        /// <summary>
        /// Before initialisation this returns a placeholder string instead of calling into the
        /// library.
        /// </summary>
        internal string GetDescription()
        {
            if (!_Initialised)
                return "NotInitalised";
            return Marshal.PtrToStringAnsi(_funcDescription());
        }

        ~pGrouper()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Frees the library once. Clearing _Initialised means the guarded calls stop reaching
        /// delegates that point into the unloaded library.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (_loadedDll != IntPtr.Zero)
            {
                DllHost.FreeLibrary(_loadedDll);
                _loadedDll = IntPtr.Zero;
                _Initialised = false;
            }

            disposed = true;
        }

        public string GetName()
        {
            return _GrouperName;
        }
        public int GetVersionMjr()
        {
            return _VersionMjr;
        }
        public int GetVersionMnr()
        {
            return _VersionMnr;
        }

        // create the delegates for the functionss
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PluginVersionFunction();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr PluginNameFunction();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool PrepareFunction([MarshalAs(UnmanagedType.LPStr)] string directory);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GroupFunction(int versionNo, [MarshalAs(UnmanagedType.LPStr)] string payload, [MarshalAs(UnmanagedType.LPStr)] StringBuilder outBuffer, int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr ProtocolFunction();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SchemaFunction([MarshalAs(UnmanagedType.LPStr)] StringBuilder outBuffer, int bufferSize);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate IntPtr DescriptionFunction();

        /// <summary>
        /// Only an existing file whose extension is exactly ".dll" is loaded; any other path
        /// throws. Returns false, after freeing the library, when the reported name is empty or
        /// CS_Prepare reports failure.
        /// </summary>
        public bool LoadGrouperDLL(string DllPath, string DataDirRoot)
        {
            if (File.Exists(DllPath) && Path.GetExtension(DllPath) == ".dll")
            {

                _loadedDll = DllHost.LoadLibrary(DllPath);
                if (_loadedDll != IntPtr.Zero)
                {
                    var funcGrouperVersion = DllHost.LoadFunction<PluginVersionFunction>(_loadedDll, "GetVersion");
                    // The interface version is checked before any other export is resolved, so an
                    // incompatible library's other exports are never looked up.
                    if (funcGrouperVersion() == GROUPER_INTERFACE_VERSION)
                    {
                        // load functions
                        var funcPluginname = DllHost.LoadFunction<PluginNameFunction>(_loadedDll, @"CS_PluginName");
                        var funcPluginVerMjr = DllHost.LoadFunction<PluginVersionFunction>(_loadedDll, @"CS_VersionMjr");
                        var funcPluginVerMnr = DllHost.LoadFunction<PluginVersionFunction>(_loadedDll, @"CS_VersionMnr");

                        var npGrouperName = funcPluginname();
                        _GrouperName = Marshal.PtrToStringAnsi(npGrouperName);
                        _VersionMjr = funcPluginVerMjr();
                        _VersionMnr = funcPluginVerMnr();

                        // load the main functions
                        _funcPrep = DllHost.LoadFunction<PrepareFunction>(_loadedDll, @"CS_Prepare");
                        _funcGroup = DllHost.LoadFunction<GroupFunction>(_loadedDll, @"CS_Process");
                        _funcProtocol = DllHost.LoadFunction<ProtocolFunction>(_loadedDll, @"CS_ProtocolFormat");
                        _funcGetSchema = DllHost.LoadFunction<SchemaFunction>(_loadedDll, @"CS_GetSchema");
                        _funcDescription= DllHost.LoadFunction<DescriptionFunction>(_loadedDll, @"CS_Description");

                        // Prep
                        // This folder (DataDirectory) + Grouper name is where we will find mission data
                        // add a trailing slash 
                        string dataDirectory = Path.Combine(DataDirRoot, _GrouperName) + Path.DirectorySeparatorChar + "\0";
                        // The directory passed on is DataDirRoot, then the name, then a separator
                        // and an extra null. For example, root C:\data and name Alpha give
                        // C:\data\Alpha\ followed by the null. An empty name fails before
                        // CS_Prepare is called.
                        if (!string.IsNullOrEmpty(_GrouperName) && _funcPrep(dataDirectory))
                        {
                            _Initialised = true;
                            return true;
                        }

                        // Frees the library so that a failed prepare leaves no handle open.
                        Dispose();
                        return false;
                    }
                    // An incompatible library is freed before the throw, as after a failed prepare.
                    Dispose();
                    throw new Exception("Plugin is not compatible with this version");
                }
                // GetLastWin32Error is meaningful here because LoadLibrary is declared with
                // SetLastError = true.
                throw new Exception("DLL is unloadable (Error Code: " + Marshal.GetLastWin32Error().ToString() + ")");
            } else
            {
                throw new Exception("Could not find DLL");
            }
        }
        public string GetProtocolFormat()
        {
            if (!_Initialised)
            {
                return "NotInitalised";
            } else
            {
                return Marshal.PtrToStringAnsi(_funcProtocol());
            }
              
        }

        // This try's to get the schema of the grouper DLL's output
        // desired SQL schema, e.g.
        // CREATE TABLE elements(direction TEXT, address TEXT, mode TEXT, length INTEGER, recmc TEXT, context TEXT NULL)
        // return true if this fits in the buffer... 
        public bool GetSchema(StringBuilder outputCache)
        {
            if (!_Initialised)
            {
                return false;
            }
            // The native side is told the full capacity as the buffer size, so capacities under
            // 1024 are rejected before the call.
            if (outputCache.Capacity < 1024) { throw new Exception("Buffer too small"); }
            // A returned length equal to or above the capacity means the schema did not fit.
            return _funcGetSchema(outputCache, outputCache.Capacity) < outputCache.Capacity;
        }

        // Run the grouper using a steaming buffer, with outputCache... 
        // That way we can minimise the number of unmanaged <-> managed transistions
        // return 0 for success, or the size needed if cache is too small; throws on -998 (an exception inside the grouper)
        public int Group(int versionMnr, string payload, StringBuilder outputCache)
        {
            if (!_Initialised) { throw new Exception("Group DLL is not initialised"); }
            // This is the same minimum buffer rule as GetSchema.
            if (outputCache.Capacity < 1024) { throw new Exception("Buffer too small"); }

            // Apart from -998, any result below the capacity, including other negative values,
            // comes back as 0.
            int result = _funcGroup(versionMnr, payload, outputCache, outputCache.Capacity);

            // error codes...
            if (result == -998)
            {
                throw new Exception("Access Violation in grouper DLL: " + _GrouperName);
            } 
            else if (result >= outputCache.Capacity)
            {
                // For example, a native result of 1500 with capacity 1024 returns 1502. The caller
                // should raise the capacity to at least that and call again.
                return result + 2; // return the size needed in bytes as a +ve number, We add two bytes just to make sure (Or it gets really confusing)   
            }
            else
            {
                return 0;
            }
        }
    }
}
