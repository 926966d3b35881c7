/*
 * Subclasses AlgorithmSchema, adding only a parameterless constructor that calls the base
 * constructor.
 */
namespace Obtanix.Grouper.SchemaReader
{
    public class ValidationAlgorithmSchema : AlgorithmSchema
    {
        public ValidationAlgorithmSchema()
            : base()
        {
        }
    }
}
