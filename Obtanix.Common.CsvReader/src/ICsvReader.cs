using System.Collections.Generic;

namespace Obtanix.Common.CsvReader
{
    /// <summary>
    /// The common type of the plain and the encrypted CSV readers.
    /// </summary>
    public interface ICsvReader
    {
        IEnumerable<IList<string>> GetFileFields(string filePath, int skip = 0);
    }
}
