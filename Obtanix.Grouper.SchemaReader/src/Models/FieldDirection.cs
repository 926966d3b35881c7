/*
 * Classifies a grouper field definition's Direction as input, value 0, or output, value 1.
 */
namespace Obtanix.Grouper.SchemaReader.Models
{
    public enum FieldDirection
    {
        Input = 0,
        Output = 1
    }
}
