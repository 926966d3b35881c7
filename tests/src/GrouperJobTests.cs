using System;
using System.IO;
using System.Linq;
using System.Threading;
using Obtanix.Grouper.Batch;
using Obtanix.Grouper.PluginLoader;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The command-line grouper's job, through Program.Main, with the stand-ins that the README's
    /// build command lays out beside the test assembly.
    /// </summary>
    [Collection(MainCollection)]
    public class GrouperJobTests
    {
        /// <summary>
        /// Main writes to the process-wide Console.Out, which each call captures, and the page
        /// controllers write their Properties.Settings.Default, which is not thread-safe: the classes
        /// that touch either share this collection and never run at the same time.
        /// </summary>
        internal const string MainCollection = "Process-wide state";

        internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Samples lies three folders above the test assembly, under stubs/sample, and is made a
        /// full path.
        /// </summary>
        internal static readonly string Samples = Path.GetFullPath(Path.Combine(Bin, "..", "..", "..", "stubs", "sample"));

        /// <summary>
        /// A plug-in manager with the stand-in plug-in loaded from beside the test assembly.
        /// </summary>
        internal static PluginManager Plugins()
        {
            var plugins = new PluginManager();
            // A failed Initialise fails the test with the manager's LastError as its message. The
            // caller owns the returned manager and disposes it.
            Assert.True(plugins.Initialise(Path.Combine(Bin, "Plugins"), Path.Combine(Bin, "PluginData")), plugins.LastError);
            return plugins;
        }

        internal static (int code, string output) Main(params string[] args)
        {
            var previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // The captured text is read inside the try, before finally puts the previous writer
            // back. The restore also runs when Main throws, so later tests still print to the real
            // console.
            try { return (HRGGrouperc.Program.Main(args), output.ToString()); }
            finally { Console.SetOut(previous); }
        }

        [Fact]
        public void GroupsRowsOfOneSpellKeyIntoOneSpell()
        {
            using (var dir = new TempDir())
            {
                // S9 has two rows, episodes 2 and 1, in reverse order; S7 has a single row.
                var input = dir.Write("in.csv", "Ref,Spell,Epi,Age,Days,D1,D2,D3,D4,P1,P2\n" +
                    "A,S9,2,60,5,I50.1,E11.9,,,,\nB,S7,1,30,2,J45.0,,,,,\nC,S9,1,60,1,I21.0,,,,K40.1,\n");
                var output = Path.Combine(dir.Path, "res.csv");

                // The logic is given in lower case, and the run must still succeed.
                var (code, text) = Main("-i", input, "-o", output, "-d", Path.Combine(Samples, "sample.rdf"), "-l", "spell", "-h", "-v");

                Assert.True(code == 0, text);
                // The sort's progress counts the records, not the header, and reaches 100%.
                Assert.Contains("Sort - Merge records:3 total:3 errors:0 Percent:100", text);
                var reports = File.ReadAllLines(output).Select(l => l.Substring("Output file: ".Length)).ToList();
                Assert.Contains(Path.Combine(dir.Path, "res_episodes.csv"), reports);
                Assert.All(reports, r => Assert.True(File.Exists(r), r));
                var episodes = File.ReadAllLines(Path.Combine(dir.Path, "res_episodes.csv")).Skip(1).Select(l => l.Split(',')).ToList();
                // Episodes come out ordered by spell key and then episode number: B (S7, 1), then
                // C (S9, 1), then A (S9, 2).
                Assert.Equal(new[] { "B", "C", "A" }, episodes.Select(e => e[0]));
                Assert.Equal(new[] { "RE02", "CA10", "CA10" }, episodes.Select(e => e[12].Substring(0, 4)));
                var spells = File.ReadAllLines(Path.Combine(dir.Path, "res_spells.csv")).Skip(1).Select(l => l.Split(',')).ToList();
                Assert.Equal(new[] { "S7", "S9" }, spells.Select(s => s[1]));
                Assert.Equal(new[] { "1", "2" }, spells.Select(s => s[2]));
            }
        }

        [Fact]
        public void DetectsTheLogicFromTheRdf()
        {
            using (var dir = new TempDir())
            {
                // No -l is given, so the logic must be identified from episodes.rdf. The report is
                // named from the output file name plus the "_episodes" suffix.
                var (code, text) = Main("-i", Path.Combine(Samples, "episodes.csv"), "-o", Path.Combine(dir.Path, "e.csv"), "-d", Path.Combine(Samples, "episodes.rdf"), "-h");

                Assert.True(code == 0, text);
                Assert.Contains("Identified logic EPISODE", text);
                Assert.True(File.Exists(Path.Combine(dir.Path, "e_episodes.csv")));
            }
        }

        [Fact]
        public void UsageListsBothLogics()
        {
            var (code, text) = Main("-?");
            Assert.Equal(0, code);
            Assert.Contains("The available values are: SPELL,EPISODE", text);
            Assert.Contains("HRGGrouperc.exe -i <Input File> -o", text);
        }

        /// <summary>
        /// Each case pairs an expected exit code with its arguments.
        /// </summary>
        [Theory]
        [InlineData(1, "-x")]
        [InlineData(3, "-i", "in.csv", "-o", "out.csv")]
        [InlineData(4, "-d", "sample.rdf", "-o", "out.csv")]
        [InlineData(5, "-i", "in.csv", "-d", "sample.rdf")]
        [InlineData(6, "-i", "in.csv", "-o", "out.csv", "-d", "sample.rdf", "-l", "other")]
        [InlineData(7, "-i", "in.csv", "-o", "out.csv", "-d", "short.rdf", "-l", "spell", "-h")]
        [InlineData(11, "-i", "wide.csv", "-o", "out.csv", "-d", "sample.rdf", "-h")]
        public void ErrorsExitWithTheirCodes(int expected, params string[] args)
        {
            using (var dir = new TempDir())
            {
                dir.Write("in.csv", "Ref,Spell,Epi,Age,Days,D1,D2,D3,D4,P1,P2\nA,S1,1,60,5,I50.1,,,,,\n");
                // The single record of wide.csv holds a non-ASCII character; run against
                // sample.rdf, it must exit with code 11.
                dir.Write("wide.csv", "Ref\nA\u00e9\n");
                File.Copy(Path.Combine(Samples, "sample.rdf"), Path.Combine(dir.Path, "sample.rdf"));
                // short.rdf maps only two fields, and the spell logic must reject it with code 7.
                dir.Write("short.rdf", "COMMA DELIMITED\nLOCAL_REF,Local reference,1\nSPELL_ID,Spell,2\n");
                // Arguments holding a dot are file names and are placed in the temp folder, while
                // flags and logic names are kept as typed.
                var paths = args.Select(a => a.Contains('.') ? Path.Combine(dir.Path, a) : a).ToArray();

                Assert.Equal(expected, Main(paths).code);
            }
        }

        [Fact]
        public void WithoutItsPluginsItExitsWithAnError()
        {
            using (var dir = new TempDir())
            {
                // The grouper alone, beside no Plugins folder, with well-formed arguments.
                foreach (var file in Directory.GetFiles(Bin))
                {
                    // Directory.GetFiles returns only top-level files, so the Plugins and
                    // PluginData subfolders are not copied.
                    File.Copy(file, Path.Combine(dir.Path, Path.GetFileName(file)));
                }
                var start = new System.Diagnostics.ProcessStartInfo("mono", $"\"{Path.Combine(dir.Path, "HRGGrouperc.exe")}\" -i \"{Path.Combine(Samples, "input.csv")}\" " +
                    $"-o \"{Path.Combine(dir.Path, "out.csv")}\" -d \"{Path.Combine(Samples, "sample.rdf")}\" -l SPELL -h") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var grouper = System.Diagnostics.Process.Start(start))
                {
                    // Standard output is read to the end before WaitForExit, so a full pipe cannot
                    // stall the child process.
                    var text = grouper.StandardOutput.ReadToEnd();
                    grouper.WaitForExit();
                    // Exit code 12 is expected, and the grouper's output is shown as the failure
                    // message.
                    Assert.True(grouper.ExitCode == 12, text);
                }
            }
        }
    }

    public class PluginLoadingTests
    {
        [Fact]
        public void PluginListSkipsCommentsAndBlankLines()
        {
            using (var dir = new TempDir())
            {
                // The list mixes a comment line, an empty line, a whitespace-only line, and a
                // tab-indented name followed by a comment. Only the name must survive.
                dir.Write("Plugins/plugins.txt", "# list\n\n   \t  \n\tSampleGrouper   # the stand-in\n");
                File.Copy(Path.Combine(GrouperJobTests.Bin, "Plugins", "SampleGrouper_x64.dll"), Path.Combine(dir.Path, "Plugins", "SampleGrouper_x64.dll"));
                using (var plugins = new PluginManager())
                {
                    // Plugins come from the temp folder, while PluginData stays beside the test
                    // assembly.
                    Assert.True(plugins.Initialise(Path.Combine(dir.Path, "Plugins"), Path.Combine(GrouperJobTests.Bin, "PluginData")), plugins.LastError);
                    Assert.Equal(new[] { "SampleGrouper" }, plugins.ListPlugins().Select(p => p.Name));
                }
            }
        }

        [Fact]
        public void LogicsAreListedAgainOnceLoaded()
        {
            using (var plugins = GrouperJobTests.Plugins())
            {
                var batch = new BatchProcessor();
                batch.setPluginManager(plugins, plugins.GetPluginDataDir());
                // Both logics are listed before and after setLogic, so choosing one does not
                // narrow the list.
                Assert.Equal(new[] { "SPELL", "EPISODE" }, batch.getLogic());
                Assert.True(batch.setLogic("SPELL"));
                Assert.Equal(new[] { "SPELL", "EPISODE" }, batch.getLogic());
            }
        }

        [Fact]
        public void CancelledBatchReturnsFalse()
        {
            using (var dir = new TempDir())
            using (var plugins = GrouperJobTests.Plugins())
            using (var cancel = new CancellationTokenSource())
            {
                // The token is cancelled before Process starts. Process must return false, and no
                // episodes report may appear.
                cancel.Cancel();
                var config = new BatchGrouperConfig
                {
                    InputFile = Path.Combine(GrouperJobTests.Samples, "input.csv"), InputHasHeader = true,
                    RdfFile = Path.Combine(GrouperJobTests.Samples, "sample.rdf"), OutputFile = Path.Combine(dir.Path, "out.csv"), Algorithm = "SPELL"
                };

                Assert.False(new BatchProcessor().Process(plugins, plugins.ListPlugins()[0], config, cancel.Token));
                Assert.False(File.Exists(Path.Combine(dir.Path, "out_episodes.csv")));
            }
        }
    }
}
