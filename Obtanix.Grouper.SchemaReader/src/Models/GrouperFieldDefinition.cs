using System;

namespace Obtanix.Grouper.SchemaReader.Models
{
    /// <summary>
    /// Represents an input or output field used in a schema.
    /// </summary>
    public class GrouperFieldDefinition
    {
        /// <summary>
        /// Sentinel for RequiredLimit and PersistOnCopyLimit meaning no upper bound; any other
        /// value is a count.
        /// </summary>
        public static int LIMIT_UNLIMITED = -1;

        /// <summary>
        /// Name of the field.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the field, e.g. int, float, etc.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// The model where this field must be persisted.
        /// </summary>
        public FieldOwner Owner { get; set; }

        /// <summary>
        /// This field is input or output grouper's field?
        /// </summary>
        public FieldDirection Direction { get; set; }

        /// <summary>
        /// Default value of the field, in string format.
        /// </summary>
        public string DefaultValue { get; set; }

        /// <summary>
        /// Is this field is required?
        /// </summary>
        public bool Required { get; set; }

        /// <summary>
        /// Maximum number of stuff that must be filled, .RequiredLimit == -1 for unlimited.
        /// </summary>
        public int RequiredLimit { get; set; }

        /// <summary>
        /// True if this field must be persisted, even if it's not filled.
        /// </summary>
        public bool PersistForce { get; set; }

        /// <summary>
        /// There is another case of field persist: on copy. If Grouper is copying some entity or performing something
        /// similiar, this field MUST be copied even if it's not filled.
        /// </summary>
        public bool PersistOnCopy { get; set; }

        /// <summary>
        /// Maximum number of stuff that must be filled for the PersistOnCopy case, -1 for unlimited.
        /// </summary>
        public int PersistOnCopyLimit { get; set; }

        /// <summary>
        /// If True, the field is always incremented when copying, e.g. Episode.Run.
        /// </summary>
        public bool IncrementOnCopy { get; set; }

        /// <summary>
        /// Indicates a field that must carryout a date.
        /// </summary>
        public bool IsDate { get; set; }

        /// <summary>
        /// Indicates a field that must carryout a currency.
        /// </summary>
        public bool IsCurrency { get; set; }

        /// <summary>
        /// Every property starts at its type default, so both limits start at 0, not
        /// LIMIT_UNLIMITED; callers must set them.
        /// </summary>
        public GrouperFieldDefinition()
        {
        }
    }
}
