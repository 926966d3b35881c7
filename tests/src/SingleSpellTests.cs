using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Obtanix.Grouper.AutoComplete;
using Obtanix.Grouper.Descriptions;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using Obtanix.Grouper.SchemaReader.Models;
using SharedGUIResources.Tools;
using SingleSpellGUI.Controllers;
using SingleSpellGUI.Services;
using SingleSpellGUI.Viewmodels;
using Xunit;
using Mapping = Obtanix.Grouper.RdfMapping.RdfMapping;

namespace Tests
{
    /// <summary>
    /// The Single Spell page's jobs through SingleSpellControler, with the stand-in plug-in and its
    /// data. The page's hooks (Initialised) stay off unless a test needs the undo steps they record:
    /// through them a value edit queues the grouping on WPF's dispatcher, so here the tests press
    /// Process (UpdateGroup) themselves.
    /// </summary>
    [Collection(GrouperJobTests.MainCollection)]
    public class SingleSpellTests : IDisposable
    {
        private readonly PluginManager _plugins = GrouperJobTests.Plugins();
        private readonly SingleSessionVM _session = new SingleSessionVM();
        private readonly SingleSpellControler _controller;

        public SingleSpellTests()
        {
            _controller = Controller(_plugins, _session, _plugins.GetPluginDataDir());
        }

        /// <summary>
        /// A controller with the managers as SingleSpellProcessController.Create makes them for the
        /// page, over the given mapping folder. With a grouper, the session gets the one an RDF of
        /// the SPELL mode picks; the form for it is built by DatabaseChanged, which without the
        /// hooks is reached by deleting the only episode (the reset it does).
        /// </summary>
        internal static SingleSpellControler Controller(PluginManager plugins, SingleSessionVM session, string mappingDir, bool withGrouper = true)
        {
            var names = plugins.ListPlugins().Select(t => t.Name).ToList();
            var schemas = plugins.ReadSpellEpisodeSchema();
            var controller = new SingleSpellControler(new SingleSpellVM { Session = session }, plugins, new Mapping(names, mappingDir),
                new DescriptionManager(names, plugins.GetPluginDataDir()), new AutoCompleteManager(names, plugins.GetPluginDataDir()), schemas, null);
            if (withGrouper)
            {
                session.CurrentDatabase = PluginManagerToDatabaseVMConverter.Convert(plugins, schemas).Single(t => t.Algorithm == "SPELL");
                session.CurrentEpisode = new SingleEpisodeVM(session);
                controller.DeleteEpisode();
            }
            return controller;
        }

        public void Dispose() => _plugins.Dispose();

        private static SingleSpellFieldVM Field(IEnumerable<SingleSpellFieldVM> fields, string name, int index = -1) =>
            fields.Single(t => t.FieldName == name && t.Index == index);

        private static string[] Values(IEnumerable<SingleSpellFieldVM> fields, params string[] names) =>
            names.Select(name => fields.Single(t => t.FieldName == name).Value).ToArray();

        [Fact]
        public void GroupsASpellOfTwoEpisodesAndShowsTheSpellAndEpisodeResults()
        {
            var first = _session.CurrentEpisode;
            Field(first.InputFields, "Age").Value = "75";
            Field(first.InputFields, "Diagnosis", 0).Value = "I21";
            Field(first.InputFields, "Diagnosis", 1).Value = "E11";
            Field(first.InputFields, "Procedure", 0).Value = "K40";

            // New Episode copies the form by the schema's rules: the episode number goes up, the age stays.
            Assert.True(_controller.AddEpisode());
            var second = (SingleEpisodeVM)_session.SubProcesses[1];
            Assert.Equal(new[] { "2", "75", "" }, new[] { Field(second.InputFields, "EpisodeNo").Value, Field(second.InputFields, "Age").Value, Field(second.InputFields, "Diagnosis", 0).Value });
            Field(second.InputFields, "Diagnosis", 0).Value = "J45";
            Field(second.InputFields, "Days").Value = "3";

            _controller.UpdateGroup();

            Assert.Equal(new[] { "CA10A", "P", "1", "2", "3", "" },
                Values(_session.OutputSpellFields, "HRG", "GroupingMethodFlag", "DominantEpisode", "EpiCount", "SpellDays", "Errors"));
            Assert.Equal(new[] { "CA10A", "P", "11", "2" }, Values(first.OutputEpisodeFields, "HRG", "GroupingMethodFlag", "Weight", "Complexity"));
            Assert.Equal(new[] { "RE02B", "D", "3", "1" }, Values(second.OutputEpisodeFields, "HRG", "GroupingMethodFlag", "Weight", "Complexity"));
            Assert.DoesNotContain(first.InputFields.Concat(second.InputFields), t => t.HasError || t.HasWarning);

            // The description shown beside a result, looked up as the page does for a changed value.
            var group = Field(second.OutputEpisodeFields, "HRG");
            Assert.Equal("Asthma with moderate complexity", new DescriptionManager(_plugins.ListPlugins().Select(t => t.Name).ToList(), _plugins.GetPluginDataDir()).GetDescription(_session.CurrentDatabase.Plugin, group.FieldName, group.Value));
        }

        [Fact]
        public void AnEmptiedArrayGrowsBackAndUndoingADeleteRestoresTheEpisodeAsItWas()
        {
            // Two episodes the plug-in accepts: the undo steps need the hooks on, and with them on,
            // grouping must touch no input field, whose change would reach WPF's dispatcher.
            var first = _session.CurrentEpisode;
            Field(first.InputFields, "Age").Value = "75";
            Field(first.InputFields, "Diagnosis", 0).Value = "I21";
            Assert.True(_controller.AddEpisode());
            var second = (SingleEpisodeVM)_session.SubProcesses[1];
            Field(second.InputFields, "Diagnosis", 0).Value = "J45";

            // Procedure's count may go down to 0 and back: its first row returns in its place.
            var names = first.InputFields.Select(t => t.FriendlyName).Where(t => t != "PROC_02").ToList();
            var procedures = _session.RdfFieldCounts.Single(t => t.FieldName == "PROC");
            procedures.Count = 0;
            procedures.Count = 1;
            Assert.Equal(names, first.InputFields.Select(t => t.FriendlyName));
            Assert.Equal(names, second.InputFields.Select(t => t.FriendlyName));

            // On the second episode, delete the first, then undo: the second is still the current
            // one, and the first's fields carry one set of handlers again (counted, as an edit
            // through them would reach WPF's dispatcher).
            _controller.Initialised();
            _session.CurrentEpisodeIndex = 2;
            _controller.DeleteEpisode(first);
            _controller.Undo();
            Assert.Equal((2, second), (_session.CurrentEpisodeIndex, _session.CurrentEpisode));
            var handlers = (Delegate)typeof(SingleSpellFieldVM).GetField("PropertyValueChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Field(first.InputFields, "Age"));
            Assert.Single(handlers.GetInvocationList());
        }

        [Fact]
        public void TheRepliesErrorsAndWarningsMarkTheirFieldsAndAreListed()
        {
            var episode = _session.CurrentEpisode;
            Field(episode.InputFields, "Diagnosis", 0).Value = "I21";
            Field(episode.InputFields, "Diagnosis", 1).Value = "X99";

            _controller.UpdateGroup();

            // The required age was left blank; the unknown secondary code only warns.
            var age = Field(episode.InputFields, "Age");
            Assert.Equal((true, "is blank"), (age.HasError, age.ErrorMessage));
            Assert.Equal((false, true), (Field(episode.InputFields, "Diagnosis", 1).HasError, Field(episode.InputFields, "Diagnosis", 1).HasWarning));
            Assert.False(Field(episode.InputFields, "Diagnosis", 0).HasError || Field(episode.InputFields, "Diagnosis", 0).HasWarning);
            Assert.Equal("UZ01Z", Field(episode.OutputEpisodeFields, "HRG").Value);
            Assert.Equal((true, "Age is blank"), (Field(episode.OutputEpisodeFields, "Errors", 0).HasError, Field(episode.OutputEpisodeFields, "Errors", 0).ErrorMessage));
            var warnings = Field(episode.OutputEpisodeFields, "Warnings", 0);
            Assert.Equal(("X99", "Secondary diagnosis is not a known diagnosis code and was ignored"), (warnings.Value, warnings.ErrorMessage));
        }

        [Fact]
        public void ThePayloadSendsSpellArraysAndOnlyTheEpisodesOwnFields()
        {
            SingleSpellFieldVM F(string name, FieldOwner? section, string value, int index = -1) =>
                new SingleSpellFieldVM { FieldName = name, Section = section, Value = value, Index = index };

            // An RDF column the mapping does not know has no section; the spell Id shown on the
            // episode belongs to the spell. Neither goes into the episode.
            var episode = new SingleEpisodeVM(_session);
            foreach (var field in new[] { F("Age", FieldOwner.Episode, "60"), F("LOCAL_REF", null, "R1"), F("Id", FieldOwner.Spell, "7"),
                F("Diagnosis", FieldOwner.Episode, "I21", 0), F("Diagnosis", FieldOwner.Episode, "", 1), F("Diagnosis", FieldOwner.Episode, "E11", 2), F("Diagnosis", FieldOwner.Episode, "", 3) })
            {
                episode.InputFields.Add(field);
            }

            var payload = SpellToPayload.Create("SPELL",
                new[] { F("SpellId", FieldOwner.Spell, "S1"), F("Codes", FieldOwner.Spell, "A", 0), F("Codes", FieldOwner.Spell, "B", 1) }, new[] { episode });

            var expected = JObject.Parse(@"{""Group"":""SPELL"",""Spell"":{""Episodes"":[{""Age"":""60"",""Id"":""1"",""Diagnosis"":[""I21"","""",""E11""]}],
                ""SpellId"":""S1"",""Codes"":[""A"",""B""]}}");
            Assert.True(JToken.DeepEquals(expected, JObject.Parse(payload)), payload);
        }

        [Fact]
        public void TheValueEditorOffersCodesWithTheirDescriptions()
        {
            var episode = _session.CurrentEpisode;

            Assert.True(_controller.LookupAutocompleteWithDescription(Field(episode.InputFields, "Diagnosis", 0), "I", out var items));
            Assert.Equal(new[] { "I10 Essential hypertension", "I21 Acute myocardial infarction", "I50 Heart failure" },
                items.Select(t => t.Item + " " + t.Description).OrderBy(t => t));

            // A field with no list of codes offers nothing.
            Assert.False(_controller.LookupAutocompleteWithDescription(Field(episode.InputFields, "Age"), "7", out items));
            Assert.Empty(items);
        }
    }
}
