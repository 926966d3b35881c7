using System;
using System.Collections.Generic;
using System.IO;

namespace SharedGUIResources.Tools
{
    public static class Log
    {
        /// <summary>
        /// Prefixes the message with the current date and time, e.g.
        /// "2024-03-01 14:05:09: Session Started".
        /// </summary>
        public static string GenerateLogString(string message)
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss}: {1}", DateTime.Now, message);
        }

        /// <summary>
        /// Writes the lines to a new temporary file and returns its path, or null when it could
        /// not be written.
        /// </summary>
        public static string OutputLogToTempFile(IEnumerable<string> lines)
        {
            try
            {
                string path = Path.GetTempFileName();
                File.WriteAllLines(path, lines);
                return path;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
