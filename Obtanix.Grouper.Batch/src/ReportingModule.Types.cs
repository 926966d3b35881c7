/*
 * Data classes describe report layouts as nested files, fields, limits, sections and text
 * replacements, using public fields and auto-properties, plus typed sort keys for ordering rows. A
 * Sorting entry holds a row's raw text, its split columns, its list of SortItem keys, its row
 * number and its file number. StringSortItem and IntSortItem each compare only against their own
 * type, put null first and throw on any other type, so one key list must not mix the two.
 */
using System;
using System.Collections.Generic;
using N = Obtanix.Grouper.RdfMapping;

namespace Obtanix.Grouper.Batch
{
    partial class ReportingModule
    {
    }

    public class Reports
    {
        public ReportsSchema[] reports;
    }

    public class ReportsSchema
    {
        public string name { get; set; }
        public ReportFile[] reports;
    }

    public class ReportFile
    {
        public string name { get; set; }
        public string reportType { get; set; }
        public ReportField[] fields;
        public ReportLimit[] limit;
        public ReportField[] iterator;
        public Section[] sections;
    }

    public class ReportLimit
    {
        public N.ArrayInfo array;
        public string output { get; set; }
        public string section { get; set; }
    }
    public class ReportCalculation
    {
        public long count;
        public long value;
    }

    public class ReportField
    {
        /// <summary>
        /// Created empty with each field, so keyed count/value totals can be added without a null
        /// check.
        /// </summary>
        public Dictionary<string, ReportCalculation> dvalue = new Dictionary<string, ReportCalculation>();
        public bool hidden { get; set; }
        public string name { get; set; }
        public string header { get; set; }
        public N.Field outputField;
        public bool placeholder { get; set; }
        public string value { get; set; }
        public ReportReplacement replace;
        public string source { get; set; }
        public int maxFields { get; set; }
        public string function { get; set; }
        public bool starExpansion;
        public string splitter { get; set; }
        public int index { get; set; }
        public ReportField[] fields;
        public ReportField validationField;
        public string decimalPlaces { get; set; }
    }

    public class ReportReplacement
    {
        public string source { get; set; }
        public string destination { get; set; }
        public string wrap { get; set; }
    }

    public class FieldExpansion
    {
        public string source { get; set; }
        public string destination { get; set; }
    }

    public class Section
    {
        public string section { get; set; }
        public ReportField target;
        public ReportField[] keys;
        public ReportField[] counts;
        public bool countBlank;
        public bool starExpansion;
        public ReportField[] outputs;
    }

    class Sorting
    {
        public string data;
        public string[] cleanedData;
        /// <summary>
        /// Keys are compared position by position, so the same position in every row needs the same
        /// SortItem subclass.
        /// </summary>
        public List<SortItem> fields;
        public long row;
        public int fileno;
    }

    public class StringSortItem : SortItem
    {
        public string data;

        public StringSortItem(string d)
        {
            data = d;
        }

        public override int CompareTo(object obj)
        {
            // Any item ranks after null, so a sort of [null, "b"] puts null first.
            if (obj == null)
            {
                return 1;
            }

            StringSortItem d = obj as StringSortItem;
            if (d != null)
            {
                // string.CompareTo is culture-sensitive, so the order of text keys can depend on
                // the current culture.
                return data.CompareTo(d.data);
            }

            // Comparing with an IntSortItem or another SortItem type ends here.
            throw new ArgumentException("Object is not a StringSortItem");
        }
    }

    public class IntSortItem : SortItem
    {
        public int data;

        public IntSortItem(int d)
        {
            data = d;
        }

        public override int CompareTo(object obj)
        {
            if (obj == null)
            {
                return 1;
            }

            IntSortItem d = obj as IntSortItem;
            if (d != null)
            {
                // int.CompareTo returns a negative number for 3 against 7, zero for equal values
                // and a positive number otherwise.
                return data.CompareTo(d.data);
            }

            throw new ArgumentException("Object is not a IntSortItem");
        }
    }

    public abstract class SortItem : IComparable
    {
        /// <summary>
        /// Returns 0, so a subclass that does not override this treats every key as equal and
        /// leaves the order to the sort.
        /// </summary>
        public virtual int CompareTo(object obj)
        {
            return 0;
        }
    }
}
