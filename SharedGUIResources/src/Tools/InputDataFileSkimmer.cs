using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtanix.Common.CsvReader;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Reads the first lines of an input data file for a preview.
    /// </summary>
    public static class InputDataFileSkimmer
    {
        /// <summary>
        /// Reads up to maxLines lines after the first skip lines, each split into its columns as
        /// CsvReader splits them (quoted separators kept, quotes stripped). With hasHeader the
        /// file's first line is a header and is passed over as well; the callers pass false to get
        /// the header line back with the data. False when the file does not exist; a file that
        /// exists but cannot be read throws.
        /// </summary>
        public static bool ReadFile(string filePath, out List<InputFileLineVM> lines, int maxLines, int skip, bool hasHeader)
        {
            lines = new List<InputFileLineVM>();
            if (!File.Exists(filePath))
            {
                return false;
            }

            foreach (IList<string> fields in new CsvReader().GetFileFields(filePath, hasHeader ? skip + 1 : skip).Take(maxLines))
            {
                lines.Add(new InputFileLineVM { Columns = fields.ToArray() });
            }
            return true;
        }
    }
}
