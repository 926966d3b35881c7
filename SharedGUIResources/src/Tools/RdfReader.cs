using System.Collections.Generic;
using System.Linq;
using Obtanix.Grouper.Batch;
using SharedGUIResources.Viewmodels;

namespace SharedGUIResources.Tools
{
    /// <summary>
    /// Reads a record definition file through the batch engine's own reader (RecordDefinition.LoadFromFile).
    /// </summary>
    public static class RdfReader
    {
        /// <summary>
        /// One definition per field of the file, in file order; a blank column becomes -1
        /// (unmapped). False when the batch engine refuses the file.
        /// </summary>
        public static bool LoadRDFDefinition(string filePath, out List<RdfFieldDefinition> definitions)
        {
            var rdf = new RecordDefinition();
            if (!rdf.LoadFromFile(filePath))
            {
                definitions = new List<RdfFieldDefinition>();
                return false;
            }

            definitions = rdf.entries.Values.Select(e => new RdfFieldDefinition
            {
                FieldName = e.Name,
                FieldNumber = e.Column,
                FieldPicture = e.Picture,
                FieldExtract = e.Extract
            }).ToList();
            return true;
        }
    }
}
