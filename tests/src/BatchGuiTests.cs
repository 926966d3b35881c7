using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.Grouper.Batch;
using Obtanix.Grouper.SchemaReader;
using SharedGUIResources.Tools;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The batch that the Batch page's BatchController starts, with the stand-in plug-in.
    /// </summary>
    public class BatchGuiTests
    {
        /// <summary>
        /// Runs once with OutputHeader on and once with it off; only the header line of the
        /// episodes report should differ.
        /// </summary>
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
                var database = PluginManagerToDatabaseVMConverter.Convert(plugins, plugins.ReadSpellEpisodeSchema()).Single(t => t.Algorithm == "SPELL");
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
                // The handler overwrites progress on each event, so after Process returns it holds
                // only the last event raised.
                batch.ProgressEvent += (sender, e) => progress = e;

                Assert.True(batch.Process(plugins, plugins.ListPlugins().FirstOrDefault(t => t.Name == database.Plugin), config, cancel.Token));

                var reports = File.ReadAllLines(config.OutputFile).Select(l => l.Substring("Output file: ".Length)).ToList();
                Assert.Contains(Path.Combine(dir.Path, "run_episodes.csv"), reports);
                Assert.All(reports, r => Assert.True(File.Exists(r), r));
                // InputHasHeader is set, so the record count is the line count less one; a header
                // plus 5 records gives 5.
                var rows = File.ReadLines(input).Count() - 1;
                var episodes = File.ReadAllLines(Path.Combine(dir.Path, "run_episodes.csv"));
                Assert.Equal(rows + (outputHeader ? 1 : 0), episodes.Length);
                Assert.Equal(outputHeader, episodes[0].StartsWith("LocalRef,"));
                // The run must end on the Grouping job with every input record counted.
                Assert.Equal(("Grouping", rows), (progress.JobName, (int)progress.Processed));
            }
        }
    }
}
