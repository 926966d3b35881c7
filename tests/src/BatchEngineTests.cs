using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Obtanix.Common.CsvReader;
using Obtanix.Grouper.Batch;
using Obtanix.Grouper.PluginLoader;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The batch engine's request, report and sort rules, through Program.Main and BatchProcessor
    /// with the stand-ins laid out beside the test assembly.
    /// </summary>
    [Collection(GrouperJobTests.MainCollection)]
    public class BatchEngineTests
    {
        [Fact]
        public void EpisodeRowsKeepTheHeadersColumnsWithTheSpellFieldUnmapped()
        {
            using (var dir = new TempDir())
            {
                // REC_ID, the only spell input, has no column, so the request's Spell holds only Episodes.
                var rdf = dir.Write("in.rdf", File.ReadAllText(Path.Combine(GrouperJobTests.Samples, "episodes.rdf")).Replace("REC_ID,Record identifier,1", "REC_ID,Record identifier,"));
                // Empty lines are not records; E002's quoted cell holds a comma.
                var input = dir.Write("in.csv", "E001,81,12,S72.0,I50.0,N18.4,W46.1,K40.1\n\nE002,29,1,J45.0,\"N18,4\",,,\n\n");

                var (code, text) = GrouperJobTests.Main("-i", input, "-o", Path.Combine(dir.Path, "res.csv"), "-d", rdf, "-l", "EPISODE");

                Assert.True(code == 0, text);
                Assert.Contains("Processed 2 records", text);
                // The "rows" report: RowNo, ClientData after it (no input header), a hidden Weight and
                // PROC_02, the last input column, read through the RDF.
                var rows = File.ReadAllLines(Path.Combine(dir.Path, "res_rows.csv")).Select(l => CsvReader.SplitText(l, ',', '"', true).ToArray()).ToList();
                Assert.Equal(3, rows.Count);
                Assert.All(rows, r => Assert.Equal(10, r.Length));
                Assert.Equal("N18,4", rows[2][5]);
                Assert.Equal(new[] { "LastColumn", "K401", "" }, rows.Select(r => r[9]));
            }
        }

        [Fact]
        public void MergeOfTwoChunksKeepsSpellsTogetherAndQuotedValuesWhole()
        {
            using (var dir = new TempDir())
            using (var plugins = GrouperJobTests.Plugins())
            using (var cancel = new CancellationTokenSource())
            {
                // Over 1,000,000 rows make two sorted chunks; spell "1b" opens the first and is the
                // whole second, its two rows of episode 2 keeping their input order across the two.
                // Its picture drops the first character, so cleaning twice would sort "2a" before
                // it. Row Q, short of the episode column, comes through with it blank.
                var input = new StringBuilder("\"Ward 3, bay 2\",X1b,1,50,J45.0\nS,X1b,2,50,J45.0\nQ,X2a\n");
                for (var i = 0; i < 999997; i++)
                    input.Append("F,X9").Append(i.ToString("D7")).Append(",1,50,J45.0\n");
                input.Append("R,X1b,2,50,J45.0\n");
                var processor = new BatchProcessor();
                // Stops once the merge has begun; the sorted file keeps its first rows.
                processor.ProgressEvent += (s, a) => { if (a.JobName == "Sort - Merge") cancel.Cancel(); };
                var config = new BatchGrouperConfig
                {
                    InputFile = dir.Write("in.csv", input.ToString()), OutputFile = Path.Combine(dir.Path, "out.csv"), Algorithm = "SPELL",
                    RdfFile = dir.Write("in.rdf", "COMMA DELIMITED\nLOCAL_REF,Ref,1\nSPELL_ID,Spell,2,,,xAAAAAAAA\nEPI_NO,Episode,3\nAGE,Age,4\nDIAG_01,Diagnosis,5\n")
                };

                processor.Process(plugins, plugins.ListPlugins()[0], config, cancel.Token);

                Assert.Equal(new[] { "\"Ward 3, bay 2\",1b,1,50,J45.0,1", "S,1b,2,50,J45.0,2", "R,1b,2,50,J45.0,3", "Q,2a,,4" },
                    File.ReadLines(Path.Combine(dir.Path, "out_sort.csv")).Take(4));
                // The cancel closed and deleted the chunk files.
                Assert.Empty(Directory.GetFiles(dir.Path, "out_sort.csv.m*"));
            }
        }

        [Fact]
        public void SortKeysInTheFirstColumnSort()
        {
            using (var dir = new TempDir())
            using (var plugins = GrouperJobTests.Plugins())
            {
                // Both sort keys read column 1, so each resolves to index 0.
                var config = new BatchGrouperConfig
                {
                    InputFile = dir.Write("in.csv", "S2,50,J45.0\nS1,60,I21.0\n"), OutputFile = Path.Combine(dir.Path, "out.csv"), Algorithm = "SPELL",
                    RdfFile = dir.Write("in.rdf", "COMMA DELIMITED\nSPELL_ID,Spell,1\nEPI_NO,Episode,1\nAGE,Age,2\nDIAG_01,Diagnosis,3\n")
                };

                Assert.True(new BatchProcessor().Process(plugins, plugins.ListPlugins()[0], config, CancellationToken.None));
                Assert.Equal(new[] { "S1,60,I21.0,1", "S2,50,J45.0,2" }, File.ReadLines(Path.Combine(dir.Path, "out_sort.csv")));
            }
        }
    }
}
