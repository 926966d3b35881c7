using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Obtanix.Common.CsvReader;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Pages through an input data file, showing only the lines that pass every column filter.
    /// The file is read afresh for each count and page, so no more than one page is held in
    /// memory.
    /// </summary>
    public class InputDataFileViewer
    {
        /// <summary>
        /// A line passes when the text of its column ColumnIndex (0-based; empty when the line is
        /// shorter) matches FilterRegex. ToMatch is the text the user typed.
        /// </summary>
        public class ColumnFilter
        {
            public int ColumnIndex { get; set; }
            public string ToMatch { get; set; }
            public Regex FilterRegex { get; set; }
        }

        private string _filePath;
        private IList<string> _firstLine;
        private bool _useHeaders;
        private List<ColumnFilter> _filters = new List<ColumnFilter>();

        /// <summary>
        /// With headers, the file's first line holds the column names and is not a data line.
        /// </summary>
        public void UseHeaders(bool useHeaders)
        {
            _useHeaders = useHeaders;
        }

        /// <summary>
        /// Opens the file for viewing. Unless keepFilters is set, the filters become those given
        /// (none when null). False when the file does not exist. The previous file is let go
        /// first, so a file that fails to open leaves no file to page through.
        /// </summary>
        public bool SetFile(string filePath, bool keepFilters, List<ColumnFilter> filters)
        {
            _filePath = null;
            _firstLine = null;
            if (!File.Exists(filePath))
            {
                return false;
            }

            _firstLine = new CsvReader().GetFileFields(filePath).FirstOrDefault() ?? new List<string>();
            _filePath = filePath;
            if (!keepFilters)
            {
                _filters = filters == null ? new List<ColumnFilter>() : new List<ColumnFilter>(filters);
            }
            return true;
        }

        /// <summary>
        /// The number of data lines that pass every filter; 0 with no file.
        /// </summary>
        public int LineCount()
        {
            return _filePath == null ? 0 : DataLines().Count();
        }

        /// <summary>
        /// One page: up to count of the data lines that pass every filter, after the first skip
        /// of them. False with no file.
        /// </summary>
        public bool FillBuffer(out List<InputFileLineVM> lines, int count, int skip)
        {
            lines = new List<InputFileLineVM>();
            if (_filePath == null)
            {
                return false;
            }

            lines = DataLines().Skip(skip).Take(count).Select(t => new InputFileLineVM { Columns = t.ToArray() }).ToList();
            return true;
        }

        public IEnumerable<ColumnFilter> GetFilter()
        {
            return _filters;
        }

        /// <summary>
        /// A column has at most one filter: the new one replaces any on the same column.
        /// </summary>
        public void AddOrUpdateColumnFilter(ColumnFilter filter)
        {
            _filters.RemoveAll(t => t.ColumnIndex == filter.ColumnIndex);
            _filters.Add(filter);
        }

        public void RemoveColumnFilter(ColumnFilter filter)
        {
            _filters.Remove(filter);
        }

        public void ClearFilter()
        {
            _filters.Clear();
        }

        /// <summary>
        /// With headers, the names in the file's first line; otherwise the numbers "1", "2", ...
        /// for as many columns as the first line has. Null with no file.
        /// </summary>
        public IList<string> GetHeader()
        {
            if (_firstLine == null)
            {
                return null;
            }
            if (_useHeaders)
            {
                return _firstLine;
            }
            return Enumerable.Range(1, _firstLine.Count).Select(t => t.ToString(CultureInfo.InvariantCulture)).ToList();
        }

        private IEnumerable<IList<string>> DataLines()
        {
            return new CsvReader().GetFileFields(_filePath, _useHeaders ? 1 : 0).Where(PassesFilters);
        }

        private bool PassesFilters(IList<string> columns)
        {
            return _filters.All(t => t.FilterRegex.IsMatch(t.ColumnIndex < columns.Count ? columns[t.ColumnIndex] : string.Empty));
        }
    }
}
