/*
 * Tests of the single-spell controller and its episode view models, each built through
 * SingleSpellTests.Controller over the shared plug-in set. xUnit makes a new instance for each
 * test, so each test gets its own PluginManager and TempDir, and both are disposed when it ends. A
 * test that needs changed mapping files writes them into the TempDir and points the controller's
 * mapping folder there. The Collection attribute puts these tests in the same xUnit collection as
 * GrouperJobTests, so tests in that collection never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtanix.Grouper.AutoComplete;
using Obtanix.Grouper.Descriptions;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using SharedGUIResources.Tools;
using SingleSpellGUI.Controllers;
using SingleSpellGUI.Viewmodels;
using Xunit;
using Mapping = Obtanix.Grouper.RdfMapping.RdfMapping;

namespace Tests
{
    /// <summary>
    /// Plain slips in the GUI code that gave a wrong result, through the code that holds them.
    /// </summary>
    [Collection(GrouperJobTests.MainCollection)]
    public class GuiSlipTests : IDisposable
    {
        private readonly PluginManager _plugins = GrouperJobTests.Plugins();
        private readonly TempDir _dir = new TempDir();

        public void Dispose()
        {
            // The plug-ins are disposed before the folder, so any file they still hold is released
            // before the folder is deleted.
            _plugins.Dispose();
            _dir.Dispose();
        }

        /// <summary>
        /// With withGrouper false the session gets no database and no current episode, which is the
        /// state the first test checks.
        /// </summary>
        private SingleSpellControler Controller(SingleSessionVM session, string mappingDir, bool withGrouper = true) =>
            SingleSpellTests.Controller(_plugins, session, mappingDir, withGrouper);

        /// <summary>
        /// Single throws when no field or more than one field matches, so a missing or duplicated
        /// array element fails the test at once; index -1 selects a field that is not an array
        /// element.
        /// </summary>
        private static SingleSpellFieldVM Field(SingleEpisodeVM episode, string name, int index = -1) =>
            episode.InputFields.Single(t => t.FieldName == name && t.Index == index);

        [Fact]
        public void ClearOnASessionWithNoGrouperDoesNothing()
        {
            var session = new SingleSessionVM();
            // With no grouper chosen, clearing must leave the session as it was, still with no
            // current episode.
            Controller(session, _plugins.GetPluginDataDir(), withGrouper: false).ClearEpisode();
            Assert.Null(session.CurrentEpisode);
        }

        [Fact]
        public void EpisodesKeepTheirLabelsFormatsOrderAndArrays()
        {
            var session = new SingleSessionVM();
            var controller = Controller(session, _plugins.GetPluginDataDir());
            var first = session.CurrentEpisode;
            Field(first, "Age").SingleSpellNameOverride = "Patient age";
            Field(first, "Age").ValueFormat = SingleSpellFieldVM.Format.Date;

            // A new episode copies the label and format of each field.
            Assert.True(controller.AddEpisode() && controller.AddEpisode());
            // After two AddEpisode calls SubProcesses holds three episodes: the first one and two
            // copies of it.
            var episodes = session.SubProcesses.Cast<SingleEpisodeVM>().ToList();
            Assert.All(episodes, e => Assert.Equal(("Patient age", SingleSpellFieldVM.Format.Date), (Field(e, "Age").FriendlyName, Field(e, "Age").ValueFormat)));

            // An added array element reaches every episode, also when the current one holds fewer
            // fields than the others.
            var last = episodes[2].InputFields.Last();
            // This leaves the third episode one array element short of the others, so an index
            // taken from the current episode no longer fits the other episodes.
            episodes[2].InputFields.Remove(last);
            session.CurrentEpisode = episodes[2];
            // If the removed element had index 3, each of the first two episodes, which still hold
            // index 3, must gain index 4.
            controller.AddToField(episodes[2].InputFields.Last(t => t.FieldName == last.FieldName));
            Assert.All(episodes.Take(2), e => Assert.Equal(last.Index + 1, e.InputFields.Where(t => t.FieldName == last.FieldName).Max(t => t.Index)));

            // Deleting an earlier episode keeps the current one in view, and the rest are renamed.
            session.CurrentEpisodeIndex = 2;
            var renamed = new List<string>();
            // Records every property raised on the second episode, so the test can check that it
            // was renamed when it moved up.
            episodes[1].PropertyChanged += (s, e) => renamed.Add(e.PropertyName);
            // Index 2 selects episodes[1], since the index counts from 1; after the first episode
            // is deleted, that same episode must show as index 1 with EpisodeOrder 1.
            Assert.True(controller.DeleteEpisode(episodes[0]));
            Assert.Equal((1, 1), (session.CurrentEpisodeIndex, episodes[1].EpisodeOrder));
            Assert.Contains("Name", renamed);
        }

        [Fact]
        public void AnEpisodeSortKeyWithSpacesIsConsistentWithItself()
        {
            // The stand-in mapping with the age as a spell key, which each episode must repeat.
            var text = File.ReadAllText(Path.Combine(_plugins.GetPluginDataDir(), "SampleGrouper", "rdfmappings.json"));
            // If the exact text is not found, Replace returns the file unchanged and the test runs
            // on the original mapping.
            _dir.Write(Path.Combine("SampleGrouper", "rdfmappings.json"), text.Replace(@"""name"": ""EPI_NO"", ""type"": ""numeric"", ""order"": ""ascending"", ""payload"": false",
                @"""name"": ""AGE"", ""type"": ""numeric"", ""order"": ""ascending"", ""payload"": true"));
            var session = new SingleSessionVM();
            // Only the mapping is read from the temp folder; descriptions and autocomplete still
            // come from the plug-in data folder.
            var controller = Controller(session, _dir.Path);
            // The trailing space means the age in the copied episode must compare equal to the
            // original, space included.
            Field(session.CurrentEpisode, "Age").Value = "75 ";
            Field(session.CurrentEpisode, "Diagnosis", 0).Value = "I21";

            Assert.True(controller.AddEpisode());

            // The error message is passed as the assertion's message, so a failure shows why the
            // field was refused.
            Assert.All(session.SubProcesses.Cast<SingleEpisodeVM>(), e => Assert.False(Field(e, "Age").HasError, Field(e, "Age").ErrorMessage));
            // UZ01Z is the code SingleSpellTests shows when an input is rejected, so here it means
            // the spell failed.
            Assert.NotEqual("UZ01Z", session.OutputSpellFields.Single(t => t.FieldName == "HRG").Value);
        }
    }
}
