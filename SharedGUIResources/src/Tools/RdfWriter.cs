using System;
using System.Collections.Generic;
using System.IO;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Writes a record definition file that the batch engine and RdfReader read back.
    /// </summary>
    public static class RdfWriter
    {
        /// <summary>
        /// One line per field: name, an empty description, the 1-based column (blank when the
        /// field is unmapped, i.e. 0 or below), two empty unused fields, picture and extract, e.g.
        /// "DIAG_01,,3,,,,." for a field in column 3 whose dots are extracted. False when the file
        /// could not be written.
        /// </summary>
        public static bool SaveRDFDefinition(string filePath, IEnumerable<RdfFieldDefinition> definitions)
        {
            try
            {
                using (var file = new StreamWriter(filePath))
                {
                    foreach (RdfFieldDefinition definition in definitions)
                    {
                        file.WriteLine("{0},,{1},,,{2},{3}", definition.FieldName,
                            definition.FieldNumber > 0 ? definition.FieldNumber.ToString() : string.Empty,
                            definition.FieldPicture, definition.FieldExtract);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
