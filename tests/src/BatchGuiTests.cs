using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.Grouper.Batch;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Xunit;
using Mapping = Obtanix.Grouper.RdfMapping.RdfMapping;

namespace Tests
{
    /// <summary>
    /// The Batch page's jobs as BatchController joins them: the logic detected from the chosen
    /// RDF, then the batch it starts, with the stand-in plug-in.
    /// </summary>
    public class BatchGuiTests
    {
        /// <summary>
        /// BatchController.RdfChanged: the RDF's field names, the exact-match detection, and the
        /// offered database of that plug-in and mode (null when none fits).
        /// </summary>
        private static DatabaseVM Detect(PluginManager plugins, string rdf)
        {
            Assert.True(RdfReader.LoadRDFDefinition(rdf, out var fields));
            var mapping = new Mapping(plugins.ListPlugins().Select(t => t.Name), Path.Combine(GrouperJobTests.Bin, "PluginData"));
            var databases = PluginManagerToDatabaseVMConverter.Convert(plugins, plugins.ReadSpellEpisodeSchema());
            if (!mapping.DetermineBestAlgorithm(fields.Select(t => t.FieldName).ToList(), out string plugin, out string algorithm, true))
            {
                return null;
            }
            return databases.FirstOrDefault(t => t.Plugin == plugin && t.Algorithm == algorithm);
        }

        [Fact]
        public void TheLogicIsDetectedOnlyFromAnRdfWithEveryRequiredFieldOfAMode()
        {
            using (var dir = new TempDir())
            using (var plugins = GrouperJobTests.Plugins())
            {
                var database = Detect(plugins, Path.Combine(GrouperJobTests.Samples, "sample.rdf"));
                Assert.Equal(("SampleGrouper", "SPELL"), (database?.Plugin, database?.Algorithm));

                // Every SPELL field by prefix, but the diagnosis array not as DIAG_01.
                var near = dir.Write("near.rdf", "COMMA DELIMITED\nSPELL_ID,Spell,1\nEPI_NO,Episode,2\nAGE,Age,3\nDIAG_1,Diagnosis,4\n");
                Assert.Null(Detect(plugins, near));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheStartedBatchWritesEveryReportBesideTheOutputFile(bool outputHeader)
        {
            using (var dir = new TempDir())
            using (var plugins = GrouperJobTests.Plugins())
            using (var cancel = new CancellationTokenSource())
            {
                var rdf = Path.Combine(GrouperJobTests.Samples, "sample.rdf");
                var input = Path.Combine(GrouperJobTests.Samples, "input.csv");
                var database = Detect(plugins, rdf);
                // BatchController.StartBatchJob's config; the page's input header is on by default.
                var config = new BatchGrouperConfig
                {
                    Algorithm = database.Algorithm,
                    InputFile = input,
                    InputHasHeader = true,
                    OutputFile = Path.Combine(dir.Path, "run.csv"),
                    OutputHeader = outputHeader,
                    PackageVersion = "1.0",
                    RdfFile = rdf
                };
                var batch = new BatchProcessor();
                BatchGrouperProgressArgs progress = null;
                batch.ProgressEvent += (sender, e) => progress = e;

                Assert.True(batch.Process(plugins, plugins.ListPlugins().FirstOrDefault(t => t.Name == database.Plugin), config, cancel.Token));

                var reports = File.ReadAllLines(config.OutputFile).Select(l => l.Substring("Output file: ".Length)).ToList();
                Assert.Contains(Path.Combine(dir.Path, "run_episodes.csv"), reports);
                Assert.All(reports, r => Assert.True(File.Exists(r), r));
                var rows = File.ReadLines(input).Count() - 1;
                var episodes = File.ReadAllLines(Path.Combine(dir.Path, "run_episodes.csv"));
                Assert.Equal(rows + (outputHeader ? 1 : 0), episodes.Length);
                Assert.Equal(outputHeader, episodes[0].StartsWith("LocalRef,"));
                Assert.Equal(("Grouping", rows), (progress.JobName, (int)progress.Processed));
            }
        }
    }
}
