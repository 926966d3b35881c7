/*
 * Tests of the library layers under the GUIs, each against files written into a temporary TempDir:
 * CSV splitting and the encrypted CSV reader, schema parsing, choosing an RDF mapping, code
 * descriptions, autocomplete lists, database version files and the batch processor's checks on its
 * input files. The managers take a list of plug-in names and a data root, and each reads a
 * plug-in's files from a folder of that name under the root. Names with no folder, such as
 * "absent" and "none", are expected to give no data rather than throw. Each test pins one
 * behaviour through public calls and their return values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GrouperDatabaseVersionAPI;
using Obtanix.Common.CsvReader;
using Obtanix.Grouper.AutoComplete;
using Obtanix.Grouper.Batch;
using Obtanix.Grouper.Descriptions;
using Obtanix.Grouper.PluginLoader;
using Obtanix.Grouper.SchemaReader;
using Obtanix.Grouper.SchemaReader.Models;
using Xunit;
using Mapping = Obtanix.Grouper.RdfMapping.RdfMapping;

namespace Tests
{
    public class CsvReaderTests
    {
        /// <summary>
        /// The three cases cover a quoted comma kept in its field with an empty field after a
        /// trailing separator, doubled quotes turned into one quote when stripping, and quotes left
        /// as written when strip is false.
        /// </summary>
        [Theory]
        [InlineData("a,\"b,c\",", true, new[] { "a", "b,c", "" })]
        [InlineData("\"say \"\"hi\"\"\",x", true, new[] { "say \"hi\"", "x" })]
        [InlineData("\"q\",x", false, new[] { "\"q\"", "x" })]
        public void SplitTextKeepsQuotedSeparatorsAndEscapedQuotes(string line, bool strip, string[] expected)
        {
            Assert.Equal(expected, CsvReader.SplitText(line, ',', '"', strip));
        }

        [Fact]
        public void EncryptedReaderDecryptsAcrossBuffers()
        {
            using (var dir = new TempDir())
            {
                // Each row holds a quoted comma, so the test can check that rows are still split
                // correctly after decryption; row 599 checks that the end of the data is not lost.
                var lines = Enumerable.Range(0, 600).Select(i => $"row{i},\"v,{i}\"").ToList();
                var file = dir.WriteEncrypted("data.csv.enc", string.Join("\n", lines), "secretkey");
                var reader = new EncryptedCsvReader("secretkey");

                var fields = reader.GetFileFields(file).ToList();
                Assert.Equal(600, fields.Count);
                Assert.Equal(new[] { "row599", "v,599" }, fields[599]);
                // Unlike GetFileFields, this returns raw lines with their quotes, picked by
                // zero-based line index.
                Assert.Equal(new[] { "row1,\"v,1\"", "row450,\"v,450\"" }, reader.GetFileLinesAtIndex(file, new[] { 1, 450 }).ToArray());
                // Skipping 598 of the 600 lines leaves the last 2.
                Assert.Equal(2, reader.GetFileFields(file, 598).Count());
            }
        }
    }

    public class SchemaReaderTests
    {
        /// <summary>
        /// requiredLimit is not a number, persistForced is the string "true", and incrementOnCopy
        /// is "2", so the parser's handling of loose values is exercised.
        /// </summary>
        private const string SchemaJson = @"{ ""SchemaHeader"": { ""Format"": ""SpellEpisode"" },
          ""SpellEpisode"": { ""Modes"": [ { ""Name"": ""M1"", ""Description"": ""Mode one"", ""MaxEpisodes"": 3, ""HideSpellOutput"": true,
            ""InputSpellFields"": [ { ""Name"": ""Age"", ""Type"": ""int"", ""required"": true, ""requiredLimit"": ""x"" } ],
            ""InputEpisodeFields"": [ { ""Name"": ""Diag"", ""Type"": ""string"", ""default"": ""R69"", ""persistForced"": ""true"", ""incrementOnCopy"": ""2"" } ],
            ""OutputSpellFields"": [ { ""Name"": ""SpellHRG"", ""Type"": ""string"" } ],
            ""OutputEpisodeFields"": [] } ] } }";

        [Fact]
        public void ParsesModesAndFieldRules()
        {
            var mode = Schema.Parse(SchemaJson).Algorithms["M1"];

            Assert.Equal(3, mode.MaxEpisodes);
            Assert.True(mode.HideSpellOutput);
            var age = mode.InputSpellFields.Single();
            Assert.True(age.Required);
            // A requiredLimit that does not parse as a number is expected to give the unlimited
            // value.
            Assert.Equal(GrouperFieldDefinition.LIMIT_UNLIMITED, age.RequiredLimit);
            Assert.Equal(FieldOwner.Spell, age.Owner);
            var diag = mode.InputEpisodeFields.Single();
            // The string "true" counts as true, but "2" does not turn IncrementOnCopy on; owner
            // and direction follow from the list the field is declared in.
            Assert.Equal(("R69", true, false, FieldOwner.Episode, FieldDirection.Input), (diag.DefaultValue, diag.PersistForce, diag.IncrementOnCopy, diag.Owner, diag.Direction));
            Assert.Equal(FieldDirection.Output, mode.OutputSpellFields.Single().Direction);
        }

        [Fact]
        public void UnknownFormatGivesNoSchema()
        {
            // An unknown format gives null rather than an exception.
            Assert.Null(Schema.Parse(@"{ ""SchemaHeader"": { ""Format"": ""Other"" } }"));
        }
    }

    public class RdfMappingTests
    {
        /// <summary>
        /// Full requires Note but marks it rdfIgnore, and Diag is an array with at least one
        /// element; Small needs only Age and Sex.
        /// </summary>
        private const string Mappings = @"{ ""schemas"": [
          { ""name"": ""Full"", ""fields"": [ { ""name"": ""Age"", ""required"": true }, { ""name"": ""Diag"", ""required"": true, ""array"": { ""minSize"": 1, ""defaultSize"": 2 } }, { ""name"": ""Note"", ""required"": true, ""rdfIgnore"": true } ] },
          { ""name"": ""Small"", ""fields"": [ { ""name"": ""Age"", ""required"": true }, { ""name"": ""Sex"", ""required"": true } ] } ] }";

        private static Mapping Load(TempDir dir)
        {
            dir.Write("data/plug/rdfmappings.json", Mappings);
            // The "absent" plug-in has no folder, so it has no mapping file.
            return new Mapping(new[] { "plug", "absent" }, Path.Combine(dir.Path, "data"));
        }

        [Fact]
        public void ExactMatchNeedsEveryRequiredFieldWithArraysNumbered()
        {
            using (var dir = new TempDir())
            {
                var mapping = Load(dir);
                // Diag is matched through its numbered column Diag_01, and the missing Note does
                // not block the exact match because it is marked rdfIgnore.
                Assert.True(mapping.DetermineBestAlgorithm(new[] { "Age", "Diag_01" }, out var plugin, out var mode, exactMatch: true));
                Assert.Equal(("plug", "Full"), (plugin, mode));
                // A bare Diag column does not satisfy the array field.
                Assert.False(mapping.IsRdfValidForAlgorithm(new[] { "Age", "Diag" }, "plug", "Full"));
                // A plug-in with no mapping file accepts any RDF.
                Assert.True(mapping.IsRdfValidForAlgorithm(new[] { "x" }, "absent", "Full"));
            }
        }

        [Fact]
        public void FitnessScoresByPrefixAndNeedsAPositiveScore()
        {
            using (var dir = new TempDir())
            {
                var mapping = Load(dir);
                // A lone column whose name starts with Age scores 0 against Small, which needs
                // both Age and Sex.
                Assert.Equal(0, mapping.GetRdfFitnessForAlgorithm(new[] { "AgeYears" }, "plug", "Small"));
                // Age and SexCode choose Small over Full, even without exact column names.
                Assert.True(mapping.DetermineBestAlgorithm(new[] { "Age", "SexCode" }, out _, out var mode));
                Assert.Equal("Small", mode);
                // A column that matches nothing gives false, with the mode set to null.
                Assert.False(mapping.DetermineBestAlgorithm(new[] { "Other" }, out _, out var none));
                Assert.Null(none);
            }
        }
    }

    public class DescriptionTests
    {
        [Fact]
        public void CodeFileTablesAreReachedThroughTheirAliases()
        {
            using (var dir = new TempDir())
            {
                // Each row is table, blank, code, description; the last row has no code and must
                // not give a description for an empty code.
                dir.Write("data/plug/Code.csv", "ICD,,A01,Typhoid\nOPCS,,H01,Appendicectomy\nICD,,,skipped\n");
                var manager = new DescriptionManager(new[] { "plug", "absent" }, Path.Combine(dir.Path, "data"));

                Assert.Equal("Typhoid", manager.GetDescription("plug", "PDiag", "A01"));
                Assert.Equal("Appendicectomy", manager.GetDescription("plug", "Procedure", "H01"));
                // An empty code gives null rather than the description of the codeless row.
                Assert.Null(manager.GetDescription("plug", "ICD", ""));
                Assert.False(manager.HasDescriptionFor("absent", "ICD"));
                // Adding the alias Cause for ICD succeeds, but adding the same alias for OPCS is
                // refused, so an alias points to only one table.
                Assert.True(manager.AddAlias("plug", "ICD", "Cause"));
                Assert.False(manager.AddAlias("plug", "OPCS", "Cause"));
                Assert.Equal("Typhoid", manager.GetDescription("plug", "Cause", "A01"));
            }
        }
    }

    public class AutoCompleteTests
    {
        [Fact]
        public void ValidationListsCompleteCaseInsensitivelyUnderAliases()
        {
            using (var dir = new TempDir())
            {
                // The file holds rows of table and code, plus a one-column line that must not stop
                // the list from loading.
                dir.Write("data/plug/ValidationLists.csv", "OPCS,H011\nOPCS,H012\nOPCS,H02\nOPCS,K40\nSex,1\nshort\n");
                var manager = new AutoCompleteManager(new[] { "plug" }, Path.Combine(dir.Path, "data"));

                // The lower-case h01 matches H011 and H012 but not H02.
                Assert.True(manager.AutoComplete("plug", "Procedure", "h01", out var matches, alphabetical: true));
                Assert.Equal(new[] { "H011", "H012" }, matches);
                // An empty prefix gives two of the four OPCS codes, the first and the last, rather
                // than the whole list.
                Assert.True(manager.AutoComplete("plug", "OPCS", "", out var spread));
                Assert.Equal(new[] { "H011", "K40" }, spread);
                // A field with no list gives false, with the matches set to null.
                Assert.False(manager.AutoComplete("plug", "Diagnosis", "A", out var none));
                Assert.Null(none);
            }
        }
    }

    public class DatabaseVersionTests
    {
        [Fact]
        public void VersionsComeFromPlainFilesFirstThenEncryptedOnes()
        {
            using (var dir = new TempDir())
            {
                // Only the first column of the version line is kept.
                dir.Write("data/plain/DBVersion.csv", "DB 1.2,extra\n");
                // The plain folder also holds an encrypted version file; the plain file is
                // expected to win.
                dir.WriteEncrypted("data/plain/DBVersion.csv.enc", "ignored\n", "plain<encryption-key-suffix>");
                dir.WriteEncrypted("data/enc/DBVersion.csv.enc", "DB 9.9\n", "enc<encryption-key-suffix>");
                dir.WriteEncrypted("data/enc/Pricing_Version.csv.enc", "Tariff 3\n", "enc<encryption-key-suffix>");
                var manager = new DatabaseVersionManager(new[] { "plain", "enc", "none" }, Path.Combine(dir.Path, "data"));

                Assert.Equal("DB 1.2", manager.GetVersion("plain"));
                // The plain folder has no pricing file, so its pricing version is null.
                Assert.Null(manager.GetPricingVersion("plain"));
                Assert.Equal("DB 9.9", manager.GetVersion("enc"));
                Assert.Equal("Tariff 3", manager.GetPricingVersion("enc"));
                // A plug-in with no folder gives a null version.
                Assert.Null(manager.GetVersion("none"));
            }
        }
    }

    public class BatchInputCheckTests
    {
        /// <summary>
        /// Runs one batch with a plugins.txt that holds only a comment, so no plug-in is loaded,
        /// and collects each error's message and severity.
        /// </summary>
        private static (bool, List<BatchGrouperErrorArgs>) Run(TempDir dir, string input, string rdf)
        {
            var plugins = new PluginManager();
            plugins.Initialise(dir.Write("Plugins/plugins.txt", "# none\n"), dir.Path);
            var batch = new BatchProcessor();
            var errors = new List<BatchGrouperErrorArgs>();
            batch.ErrorEvent += (s, e) => errors.Add(new BatchGrouperErrorArgs { Message = e.Message, Severity = e.Severity });
            var config = new BatchGrouperConfig { InputFile = input, RdfFile = rdf, OutputFile = Path.Combine(dir.Path, "out.csv") };
            return (batch.Process(plugins, null, config, CancellationToken.None), errors);
        }

        [Fact]
        public void MissingOrNonAsciiFilesStopTheBatch()
        {
            using (var dir = new TempDir())
            {
                var rdf = dir.Write("a.rdf", "Age,Age,1\n");
                // A missing input file fails the run, and its error is the last one raised.
                var (ok, errors) = Run(dir, Path.Combine(dir.Path, "missing.csv"), rdf);
                Assert.False(ok);
                Assert.StartsWith("Failed to set input file", errors.Last().Message);

                // These bytes fail the ASCII check, which is expected to raise a Non-ASCII warning
                // and stop the run.
                File.WriteAllBytes(Path.Combine(dir.Path, "bad.csv"), new byte[] { 65, 44, 0xE9, 10 });
                (ok, errors) = Run(dir, Path.Combine(dir.Path, "bad.csv"), rdf);
                Assert.False(ok);
                Assert.Contains(errors, e => e.Severity == ErrorSeverity.Warning && e.Message.StartsWith("Non-ASCII"));

                var good = dir.Write("good.csv", "1\n");
                (ok, errors) = Run(dir, good, Path.Combine(dir.Path, "missing.rdf"));
                Assert.False(ok);
                Assert.StartsWith("Failed to set rdf file", errors.Last().Message);
            }
        }

        [Fact]
        public void AsciiTestReadsUnicodeMarkedFiles()
        {
            using (var dir = new TempDir())
            {
                var batch = new BatchProcessor();
                var le = Path.Combine(dir.Path, "le.csv");
                // The file is UTF-16 little-endian with its byte order mark, and every character
                // is ASCII, so it passes.
                File.WriteAllBytes(le, new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("a,b\r\n")).ToArray());
                var wide = Path.Combine(dir.Path, "wide.csv");
                // The same encoding, but é is not ASCII, so the check fails.
                File.WriteAllBytes(wide, new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("a,\u00e9")).ToArray());

                Assert.True(batch.testFileAscii(le));
                Assert.False(batch.testFileAscii(wide));
                // A missing file gives false rather than an exception.
                Assert.False(batch.testFileAscii(Path.Combine(dir.Path, "none.csv")));
            }
        }
    }
}
