using System;
using System.Collections.Generic;
using System.IO;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Reads a record definition file in the format the batch engine reads (RecordDefinition.LoadFromFile).
    /// </summary>
    public static class RdfReader
    {
        /// <summary>
        /// Each line is name, description, 1-based column, two unused fields, picture and extract;
        /// a blank column becomes -1 (unmapped). A line of two fields or fewer is allowed only as
        /// the "COMMA DELIMITED" marker. The file is refused (false) as the engine refuses it: a
        /// column that is not a number, any other short line (a blank line too), a repeated name,
        /// no fields at all, or a file that cannot be read.
        /// </summary>
        public static bool LoadRDFDefinition(string filePath, out List<RdfFieldDefinition> definitions)
        {
            definitions = new List<RdfFieldDefinition>();
            var names = new HashSet<string>();

            try
            {
                foreach (string line in File.ReadLines(filePath))
                {
                    string[] config = line.Split(',');

                    if (config.Length > 2)
                    {
                        int column = -1;
                        if (!string.IsNullOrEmpty(config[2]) && !int.TryParse(config[2], out column))
                        {
                            return false;
                        }

                        if (!names.Add(config[0]))
                        {
                            return false;
                        }

                        definitions.Add(new RdfFieldDefinition
                        {
                            FieldName = config[0],
                            FieldNumber = column,
                            FieldPicture = config.Length > 5 ? config[5] : null,
                            FieldExtract = config.Length > 6 ? config[6] : null
                        });
                    }
                    else if (config[0] != "COMMA DELIMITED")
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return definitions.Count > 0;
        }
    }
}
