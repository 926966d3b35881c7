using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtanix.Grouper.PluginLoader;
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
    /// The RDF editor's logic and the fields it lists for it, through RdfEditorController over the
    /// stand-in's mappings, as the page starts it (Initialise) and the user picks an RDF or a logic.
    /// </summary>
    [Collection(GrouperJobTests.MainCollection)]
    public class RdfEditorTests
    {
        /// <summary>The controller as the page makes it, started as on the page's load.</summary>
        private static RdfEditorController Started(PluginManager plugins, RdfVM model)
        {
            var controller = new RdfEditorController(model, plugins, new Mapping(plugins.ListPlugins().Select(t => t.Name), plugins.GetPluginDataDir()),
                plugins.ReadSpellEpisodeSchema(), null);
            controller.Initialise();
            return controller;
        }

        private static string Listed(RdfSessionVM session) =>
            string.Join(" ", session.RdfFieldMapping.Select(t => t.FieldName + (t.RequiredField ? "+" : "")));

        [Theory]
        [InlineData("episodes.rdf", "EPISODE", "REC_ID+ AGE+ DAYS DIAG_01+ DIAG_02 DIAG_03 PROC_01 PROC_02")]
        [InlineData(null, "SPELL", "SPELL_ID+ EPI_NO+ AGE+ DAYS DIAG_01+ DIAG_02 DIAG_03 DIAG_04 PROC_01 PROC_02")]
        public void TheLogicsFieldsAreListedWithArraysSizedByTheRdfOrByDefault(string rdf, string logic, string listed)
        {
            using (var plugins = GrouperJobTests.Plugins())
            {
                var model = new RdfVM { Session = new RdfSessionVM() };
                var controller = Started(plugins, model);
                if (rdf == null)
                {
                    model.Session.CurrentDatabase = model.Databases.Single(t => t.Algorithm == logic);
                }
                else
                {
                    controller.SetRdf(Path.Combine(GrouperJobTests.Samples, rdf));
                }

                Assert.Equal(logic, model.Session.CurrentDatabase.Algorithm);
                Assert.Equal(listed, Listed(model.Session));
            }
        }

        [Fact]
        public void ARowDeletedAndBroughtBackByUndoRecordsEachEditOnce()
        {
            using (var plugins = GrouperJobTests.Plugins())
            {
                // As the page does: UIChanged is subscribed once the controller is started.
                var model = new RdfVM { Session = new RdfSessionVM() };
                var controller = Started(plugins, model);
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
