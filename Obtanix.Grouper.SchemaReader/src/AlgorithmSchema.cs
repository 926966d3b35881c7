/*
 * Turns a dynamic algorithm description into a schema object. Parse copies the scalar settings,
 * then builds four field lists, one for each pairing of input or output with spell or episode.
 * GetFields walks each dynamic field collection and turns every entry into a
 * GrouperFieldDefinition tagged with the direction and owner it was given. Optional per-field
 * settings keep their defaults when absent. Parse never sets OutputEpisodeFieldsTitle.
 */
using System;
using System.Collections.Generic;
using Obtanix.Grouper.SchemaReader.Models;

namespace Obtanix.Grouper.SchemaReader
{
    public class AlgorithmSchema
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public int MaxEpisodes { get; set; }
        public bool HideSpellOutput { get; set; }
        public string OutputEpisodeFieldsTitle { get; set; }

        public List<GrouperFieldDefinition> InputEpisodeFields { get; set; }
        public List<GrouperFieldDefinition> InputSpellFields { get; set; }
        public List<GrouperFieldDefinition> OutputEpisodeFields { get; set; }
        public List<GrouperFieldDefinition> OutputSpellFields { get; set; }

        /// <summary>
        /// Each assignment converts its dynamic value at run time, so a value that can't convert to
        /// the property's type throws and leaves the properties set before it in place.
        /// </summary>
        public virtual void Parse(dynamic algorithm)
        {
            Name = algorithm.Name;
            Description = algorithm.Description;

            MaxEpisodes = algorithm.MaxEpisodes;
            HideSpellOutput = algorithm.HideSpellOutput;

            // The four lists are built independently; only the direction and owner passed to
            // GetFields distinguish them.
            InputSpellFields =    GetFields(algorithm.InputSpellFields  , FieldDirection.Input, FieldOwner.Spell);
            InputEpisodeFields =  GetFields(algorithm.InputEpisodeFields, FieldDirection.Input, FieldOwner.Episode);
            OutputSpellFields =   GetFields(algorithm.OutputSpellFields , FieldDirection.Output, FieldOwner.Spell);
            OutputEpisodeFields = GetFields(algorithm.OutputEpisodeFields, FieldDirection.Output, FieldOwner.Episode);
        }

        protected static List<GrouperFieldDefinition> GetFields(dynamic fieldList, FieldDirection direction, FieldOwner owner)
        {
            var fields = new List<GrouperFieldDefinition>();

            foreach (dynamic f in fieldList)
            {
                // These defaults stand for any key that is missing, so a field with only Name and
                // Type gets an unrequired, non-persisting definition with unlimited limits.
                string defaultValue = "";
                bool required = false;
                int requiredLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                bool persistOnCopy = false;
                int persistOnCopyLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                bool persistForced = false;
                bool incrementOnCopy = false;

                bool isDate = false , isCurrency = false;
                // An exception on any optional key keeps the values read before it and the
                // defaults for the rest. For example, a failing persistOnCopy still keeps default
                // and required but leaves date and currency false.
                try
                {
                    if (f["default"] != null)
                    {
                        defaultValue = f.@default;
                    }
                    if (f["required"] != null)
                    {
                        required = f.required;
                        // The limit is read only when "required" exists. A failed TryParse writes
                        // 0 to its out variable, so it is reset here: "abc" becomes
                        // LIMIT_UNLIMITED, while "3" gives 3.
                        if (f["requiredLimit"] != null && !int.TryParse(f.requiredLimit.ToString(), out requiredLimit))
                        {
                            requiredLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                        }
                    }
                    if (f["persistOnCopy"] != null)
                    {
                        persistOnCopy = f.persistOnCopy;
                        if (f["persistOnCopyLimit"] != null && !int.TryParse(f.persistOnCopyLimit.ToString(), out persistOnCopyLimit))
                        {
                            persistOnCopyLimit = GrouperFieldDefinition.LIMIT_UNLIMITED;
                        }
                    }
                    if (f["persistForced"] != null)
                    {
                        // Only a value equal to the string "true" sets this, and incrementOnCopy
                        // below needs exactly "1".
                        persistForced = f.persistForced == "true";
                    }
                    if (f["incrementOnCopy"] != null)
                    {
                        incrementOnCopy = f.incrementOnCopy == "1";
                    }
                    if (f["date"] != null)
                        isDate = f.date;
                    if (f["currency"] != null)
                        isCurrency = f.currency;
                }
                catch (Exception)
                {
                }
                // Name and Type are read outside the try, so a failure here escapes GetFields.
                fields.Add(new GrouperFieldDefinition()
                {
                    Name = f.Name,
                    Type = f.Type,
                    Owner = owner,
                    Direction = direction,
                    DefaultValue = defaultValue,
                    PersistOnCopy = persistOnCopy,
                    PersistOnCopyLimit = persistOnCopyLimit,
                    PersistForce = persistForced,
                    IncrementOnCopy = incrementOnCopy,
                    IsDate = isDate,
                    IsCurrency = isCurrency,
                    Required = required,
                    RequiredLimit = requiredLimit
                });
            }

            return fields;
        }
    }
}
