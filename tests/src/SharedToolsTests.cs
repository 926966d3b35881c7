/*
 * Tests of the shared GUI tools: UndoHistory, RdfWriter and RdfReader, InputDataFileSkimmer and
 * InputDataFileViewer. Track wires an RdfFieldDefinition's PropertyValueChanged into
 * AddPropertyHistory, so every property change becomes an undo step, and it logs each action
 * callback as name:args:redo, so a test can see which way an action was replayed. The file tests
 * write into a TempDir and read back through the readers. The viewer tests call SetFile,
 * UseHeaders, FillBuffer and the column filter methods in turn and check line counts and pages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Xunit;
using static SharedGUIResources.Tools.InputDataFileViewer;

namespace Tests
{
    public class UndoHistoryTests
    {
        private static (UndoHistory, RdfFieldDefinition, List<string>) Track()
        {
            var calls = new List<string>();
            // The callback replays recorded actions, with redo false when undoing and true when
            // redoing.
            var history = new UndoHistory((name, args, redo) => calls.Add($"{name}:{args}:{redo}"));
            var field = new RdfFieldDefinition();
            // As the RDF editor does: each change of a field is recorded.
            field.PropertyValueChanged += (s, e) => history.AddPropertyHistory(s, e.PropertyName, e.OldValue, e.NewValue);
            return (history, field, calls);
        }

        [Fact]
        public void PropertyChangesUndoAndRedoInOrder()
        {
            var (history, field, _) = Track();
            field.FieldNumber = 3;
            field.FieldName = "Age";

            history.Undo();
            // The first undo reverts only the newest step: the name goes back to null and the
            // number stays 3.
            Assert.Equal((3, null), (field.FieldNumber, field.FieldName));
            history.Undo();
            // The second undo restores the default 0, which leaves nothing more to undo.
            Assert.Equal(0, field.FieldNumber);
            Assert.False(history.HasUndoHistory());
            // Redo reapplies the oldest undone step, the number, while the name stays null.
            history.Redo();
            Assert.Equal(3, field.FieldNumber);

            // A new change drops the redo steps.
            field.FieldNumber = 7;
            // A new change after an undo clears the redo steps.
            Assert.False(history.HasRedoHistory());
        }

        [Fact]
        public void ATransactionIsOneStepUndoneNewestFirstAndRedoneOldestFirst()
        {
            var (history, field, calls) = Track();
            // The two property changes and the action between them form a single undo step.
            history.StartTransaction();
            field.FieldNumber = 1;
            history.AddActionHistory("AddFields", "x");
            field.FieldNumber = 2;
            history.EndTransaction();

            // One undo reverts all three, so the number returns to 0, the value before 1.
            history.Undo();
            Assert.Equal(0, field.FieldNumber);
            Assert.False(history.HasUndoHistory());
            history.Redo();
            Assert.Equal(2, field.FieldNumber);
            // The action is replayed exactly once in each direction.
            Assert.Equal(new[] { "AddFields:x:False", "AddFields:x:True" }, calls);
        }

        [Fact]
        public void OnlyTheNewestStepsWithinTheDepthAreKept()
        {
            var (history, field, _) = Track();
            for (var i = 1; i <= 6; i++)
            {
                field.FieldNumber = i;
            }
            for (var i = 0; i < 6; i++)
            {
                history.Undo();
            }
            // Six undos stop at 1 (6→5→4→3→2→1), so only five steps were kept and the sixth undo
            // had nothing to revert.
            Assert.Equal(1, field.FieldNumber);
        }

        [Fact]
        public void SettingTheSameValueLeavesNoStep()
        {
            var (history, field, _) = Track();
            // Setting the value the field already holds records no step.
            field.FieldNumber = 0;
            Assert.False(history.HasUndoHistory());
        }
    }

    public class RdfFileTests
    {
        [Fact]
        public void AWrittenRdfReadsBack()
        {
            using (var dir = new TempDir())
            {
                var path = Path.Combine(dir.Path, "out.rdf");
                // AGE has no column number (-1), and DIAG_01 carries a picture and an extract so
                // both round-trip.
                var fields = new[]
                {
                    new RdfFieldDefinition { FieldName = "SPELL_ID", FieldNumber = 1 },
                    new RdfFieldDefinition { FieldName = "DIAG_01", FieldNumber = 3, FieldPicture = "AAxA", FieldExtract = "." },
                    new RdfFieldDefinition { FieldName = "AGE", FieldNumber = -1 },
                };

                Assert.True(RdfWriter.SaveRDFDefinition(path, fields));

                Assert.True(RdfReader.LoadRDFDefinition(path, out var read));
                // A picture or extract that was never set reads back as an empty string.
                Assert.Equal(new[] { ("SPELL_ID", 1, "", ""), ("DIAG_01", 3, "AAxA", "."), ("AGE", -1, "", "") },
                    read.Select(t => (t.FieldName, t.FieldNumber, t.FieldPicture, t.FieldExtract)));
            }
        }

        /// <summary>
        /// Accepted: an optional COMMA DELIMITED header, and an empty column number read as -1 with
        /// the picture taken from the sixth column. Refused: a number that is not numeric, a blank
        /// line between rows, a repeated field name, and a header with no rows.
        /// </summary>
        [Theory]
        [InlineData("COMMA DELIMITED\nAGE,Age,2\nSEX,Sex,,x,y,A\n", true)]
        [InlineData("AGE,Age,two\n", false)]
        [InlineData("AGE,Age,2\n\nSEX,Sex,3\n", false)]
        [InlineData("AGE,Age,2\nAGE,Again,3\n", false)]
        [InlineData("COMMA DELIMITED\n", false)]
        public void TheReaderTakesWellFormedFilesAndRefusesOthers(string text, bool accepted)
        {
            using (var dir = new TempDir())
            {
                Assert.Equal(accepted, RdfReader.LoadRDFDefinition(dir.Write("in.rdf", text), out var read));
                if (accepted)
                {
                    // A line without a picture column gives null, unlike the written file above,
                    // whose empty picture reads back as "".
                    Assert.Equal(new[] { ("AGE", 2, null), ("SEX", -1, "A") }, read.Select(t => (t.FieldName, t.FieldNumber, t.FieldPicture)));
                }
            }
        }
    }

    public class InputDataFileTests
    {
        /// <summary>
        /// A header and five records; record 1 has a quoted comma and record 4 has escaped quotes.
        /// </summary>
        private const string Data = "Id,Name,Code\n1,\"Smith, J\",A1\n2,Jones,B2\n3,Brown,A3\n4,\"Say \"\"hi\"\"\",A4\n5,Green,B5\n";

        [Fact]
        public void TheSkimmerReadsTheFirstLinesSplitAsCsv()
        {
            using (var dir = new TempDir())
            {
                var path = dir.Write("data.csv", Data);
                // With headers off, skipping 1 line passes over the header line as if it were
                // data, which leaves records 1 and 2.
                Assert.True(InputDataFileSkimmer.ReadFile(path, out var read, 2, 1, false));
                Assert.Equal(new[] { new[] { "1", "Smith, J", "A1" }, new[] { "2", "Jones", "B2" } }, read.Select(t => t.Columns));

                // With a header the first line is passed over too; the file may hold fewer lines than asked for.
                Assert.True(InputDataFileSkimmer.ReadFile(path, out read, 9, 3, true));
                Assert.Equal(new[] { "4", "5" }, read.Select(t => t.Columns[0]));
                Assert.Equal("Say \"hi\"", read[0].Columns[1]);

                // A missing file gives false.
                Assert.False(InputDataFileSkimmer.ReadFile(Path.Combine(dir.Path, "none.csv"), out _, 9, 0, false));
            }
        }

        /// <summary>
        /// Fills one page and returns its first column, which is enough to tell the lines apart.
        /// </summary>
        private static string[] Page(InputDataFileViewer viewer, int count, int skip)
        {
            Assert.True(viewer.FillBuffer(out var page, count, skip));
            return page.Select(t => t.Columns[0]).ToArray();
        }

        /// <summary>
        /// With headers on, the header is not counted and the records paged start at 1. With
        /// headers off, the header line counts as data (6 lines) and the columns are named 1 to 3.
        /// </summary>
        [Theory]
        [InlineData(true, 5, new[] { "Id", "Name", "Code" }, new[] { "3", "4" })]
        [InlineData(false, 6, new[] { "1", "2", "3" }, new[] { "2", "3" })]
        public void TheViewerPagesThroughTheDataLines(bool useHeaders, int count, string[] header, string[] secondPage)
        {
            using (var dir = new TempDir())
            {
                var viewer = new InputDataFileViewer();
                viewer.UseHeaders(useHeaders);
                Assert.True(viewer.SetFile(dir.Write("data.csv", Data), false, null));

                Assert.Equal(count, viewer.LineCount());
                Assert.Equal(header, viewer.GetHeader());
                Assert.Equal(secondPage, Page(viewer, 2, 2));
                // Skipping past the end still returns true, with an empty page.
                Assert.Empty(Page(viewer, 2, 6));
            }
        }

        [Fact]
        public void ColumnFiltersLimitTheCountAndThePages()
        {
            using (var dir = new TempDir())
            {
                var path = dir.Write("data.csv", Data);
                var viewer = new InputDataFileViewer();
                viewer.UseHeaders(true);
                // Before any file is set, FillBuffer fails.
                Assert.False(viewer.FillBuffer(out _, 2, 0));
                Assert.False(viewer.SetFile(Path.Combine(dir.Path, "none.csv"), false, null));
                viewer.SetFile(path, false, null);

                viewer.AddOrUpdateColumnFilter(new ColumnFilter { ColumnIndex = 2, ToMatch = "B*", FilterRegex = new Regex("^B.*$") });
                // A second filter on the same column replaces the first, so only codes starting
                // with A remain: records 1, 3 and 4.
                viewer.AddOrUpdateColumnFilter(new ColumnFilter { ColumnIndex = 2, ToMatch = "A*", FilterRegex = new Regex("^A.*$") });
                Assert.Equal(3, viewer.LineCount());
                Assert.Equal(new[] { "3", "4" }, Page(viewer, 2, 1));

                // A column past the end of a line is empty, so it passes only a filter for empty text.
                viewer.AddOrUpdateColumnFilter(new ColumnFilter { ColumnIndex = 5, ToMatch = "", FilterRegex = new Regex("^$") });
                Assert.Equal(3, viewer.LineCount());

                // The filters are copied before one is removed, so restore still holds both.
                var restore = viewer.GetFilter().ToList();
                viewer.RemoveColumnFilter(restore[0]);
                // Once the column-2 filter is gone, only the empty-text filter is left, and every
                // line passes it.
                Assert.Equal(5, viewer.LineCount());
                // Passing the saved filters to SetFile applies them again to the reopened file.
                viewer.SetFile(path, false, restore);
                Assert.Equal(3, viewer.LineCount());
                viewer.ClearFilter();
                Assert.Equal(5, viewer.LineCount());
            }
        }
    }
}
