using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtanix.Grouper.SchemaReader;
using RdfGUI.Controller;
using RdfGUI.Viewmodels;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Xunit;
using Mapping = Obtanix.Grouper.RdfMapping.RdfMapping;

namespace Tests
{
    /// <summary>
    /// The RDF editor's detection of the logic and the fields it lists for it, on the stand-in's
    /// mappings. The editor's controller is WPF-bound, so its 015 calls are made here as it makes them.
    /// </summary>
    [Collection(GrouperJobTests.MainCollection)]
    public class RdfEditorTests
    {
        private const string Plugin = "SampleGrouper";
        private static readonly Mapping Mapping = new Mapping(new[] { Plugin }, Path.Combine(GrouperJobTests.Bin, "PluginData"));

        private static List<string> Names(string rdf)
        {
            Assert.True(RdfReader.LoadRDFDefinition(rdf, out var definitions));
            return definitions.Select(t => t.FieldName).ToList();
        }

        private static string Detected(string rdf)
        {
            Assert.True(Mapping.DetermineBestAlgorithm(Names(rdf), out var plugin, out var algorithm, false));
            Assert.Equal(Plugin, plugin);
            return algorithm;
        }

        [Fact]
        public void TheLogicIsTheOneTheRdfsNamesFitBestByPrefix()
        {
            // sample.rdf fits both logics, SPELL the better.
            Assert.Equal("SPELL", Detected(Path.Combine(GrouperJobTests.Samples, "sample.rdf")));
            // An RDF still lacking a required field, its diagnoses numbered otherwise, is placed all the same.
            using (var dir = new TempDir())
            {
                Assert.Equal("EPISODE", Detected(dir.Write("part.rdf", "AGE,Age,1\nDIAG_1,Diagnosis,2\n")));
            }
        }

        /// <summary>
        /// As RdfEditorController.DatabaseChanged lists them: every field not rdfIgnore, an array as
        /// Count entries named by its format, Count being the highest number among the names the
        /// array's name starts, else its default size, the first minSize of them required ("+").
        /// </summary>
        private static IEnumerable<string> Listed(string logic, List<string> names)
        {
            foreach (var field in Mapping.GetFields(Plugin, logic).Where(t => !t.rdfIgnore))
            {
                if (field.array == null)
                {
                    yield return field.name + (field.required ? "+" : "");
                    continue;
                }
                var count = names.Where(t => t.StartsWith(field.name))
                    .Select(t => FormatConverter.NumberFromStringWithJunk(t, out var n) ? n : -1).DefaultIfEmpty(-1).Max();
                for (var i = 0; i < (count == -1 ? field.array.defaultSize : count); i++)
                {
                    yield return string.Format(field.format, field.name, i + 1) + (i < field.array.minSize ? "+" : "");
                }
            }
        }

        [Theory]
        [InlineData("episodes.rdf", "EPISODE", "REC_ID+ AGE+ DAYS DIAG_01+ DIAG_02 DIAG_03 PROC_01 PROC_02")]
        [InlineData(null, "SPELL", "SPELL_ID+ EPI_NO+ AGE+ DAYS DIAG_01+ DIAG_02 DIAG_03 DIAG_04 PROC_01 PROC_02")]
        public void TheLogicsFieldsAreListedWithArraysSizedByTheRdfOrByDefault(string rdf, string logic, string listed)
        {
            Assert.Equal(listed.Split(' '), Listed(logic, rdf == null ? new List<string>() : Names(Path.Combine(GrouperJobTests.Samples, rdf))));
        }

        [Fact]
        public void ARowDeletedAndBroughtBackByUndoRecordsEachEditOnce()
        {
            using (var plugins = GrouperJobTests.Plugins())
            {
                // As the page does: Initialise on load, then UIChanged is subscribed.
                var model = new RdfVM { Session = new RdfSessionVM() };
                var controller = new RdfEditorController(model, plugins, Mapping, plugins.ReadSpellEpisodeSchema(), null);
                controller.Initialise();
                controller.UIChanged += sender => { };
                controller.AddToField(null);
                var row = model.Session.RdfFieldMapping.Single();

                // Ctrl+Delete, Ctrl+Z, then two edits: two Ctrl+Z take both back.
                controller.RemoveDefinitions(new List<RdfFieldDefinition> { row });
                controller.Undo();
                row.FieldName = "A";
                row.FieldName = "B";
                controller.Undo();
                controller.Undo();
                Assert.Equal("", row.FieldName);
            }
        }
    }
}
