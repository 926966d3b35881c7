/*
 * Wraps the kernel32 calls that load a native library, look up an export by name and free the
 * library, and turns an export's address into a callable managed delegate.
 */
using System;
using System.Runtime.InteropServices;

namespace Obtanix.Grouper.PluginLoader
{
    internal static class DllHost
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string lpProcName);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a load failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary([MarshalAs(UnmanagedType.LPStr)] string lpLibFileName);


        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// T must be a delegate type whose signature and calling convention match the named export.
        /// </summary>
        public static T LoadFunction<T>(IntPtr dll, string name) where T : class
        {
            var address = GetProcAddress(dll, name);
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }
    }
}
