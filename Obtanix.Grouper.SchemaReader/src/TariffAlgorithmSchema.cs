/*
 * Fills a tariff algorithm schema from a late-bound algorithm description, copying its settings
 * and building each field list through the inherited GetFields helper.
 */
using System.Collections.Generic;
using Obtanix.Grouper.SchemaReader.Models;

namespace Obtanix.Grouper.SchemaReader
{
    public class TariffAlgorithmSchema : AlgorithmSchema
    {
        public List<GrouperFieldDefinition> OutputTariffFields { get; set; }

        public bool HideTariffOutput { get; set; }

        /// <summary>
        /// Members are resolved at runtime, so each read depends on the supplied object's shape;
        /// every assigned property is replaced on each call.
        /// </summary>
        public override void Parse(dynamic algorithm)
        {
            Name = algorithm.Name;
            Description = algorithm.Description;
            MaxEpisodes = algorithm.MaxEpisodes;
            // The source member is named EpisodeOutputFieldsTitle.
            OutputEpisodeFieldsTitle = algorithm.EpisodeOutputFieldsTitle;
            HideSpellOutput = algorithm.HideSpellOutput;
            HideTariffOutput = algorithm.HideTariffOutput;

            InputSpellFields = GetFields(algorithm.InputSpellFields, FieldDirection.Input, FieldOwner.Spell);
            InputEpisodeFields = GetFields(algorithm.InputEpisodeFields, FieldDirection.Input, FieldOwner.Episode);

            OutputSpellFields = GetFields(algorithm.OutputSpellFields, FieldDirection.Output, FieldOwner.Spell);
            OutputEpisodeFields = GetFields(algorithm.OutputEpisodeFields, FieldDirection.Output, FieldOwner.Episode);
            // Tariff output fields are the only list declared by this subclass.
            OutputTariffFields = GetFields(algorithm.OutputTariffFields, FieldDirection.Output, FieldOwner.Tariff);
        }
    }
}
