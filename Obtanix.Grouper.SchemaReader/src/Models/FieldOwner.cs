namespace Obtanix.Grouper.SchemaReader.Models
{
    /// <summary>
    /// Record a field is persisted to; the numeric values are fixed, so keep them stable when
    /// adding owners.
    /// </summary>
    public enum FieldOwner
    {
        /// <summary>
        /// Loks like a group episode.
        /// ATTENTION: this field could be a list, so, it's MANDATORY at least 1 ocurrence.
        /// </summary>
        Episode = 0,

        /// <summary>
        /// Loocks like a Spell
        /// ATTENTION: this field could be a list, so, it's MANDATORY at least 1 ocurrence.
        /// </summary>
        Spell = 1,

        /// <summary>
        /// Loks like a Tariff
        /// ATTENTION: this field could be a list, so, it's MANDATORY at least 1 ocurrence.
        /// </summary>
        Tariff = 2
    }
}
