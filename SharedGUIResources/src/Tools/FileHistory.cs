using System;
using System.Collections.Specialized;

namespace SharedGUIResources.Tools
{
    public static class FileHistory
    {
        /// <summary>
        /// Moves the path to the top of the history, newest first: any earlier entry for the same
        /// path (ignoring case) is removed and the path is inserted at index 0.
        /// </summary>
        public static void AddOrUpdateHistory(StringCollection history, string path)
        {
            for (int i = history.Count - 1; i >= 0; i--)
            {
                if (string.Equals(history[i], path, StringComparison.OrdinalIgnoreCase))
                {
                    history.RemoveAt(i);
                }
            }
            history.Insert(0, path);
        }
    }
}
