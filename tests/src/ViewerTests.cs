using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SharedGUIResources.Tools;
using SharedGUIResources.Viewmodels;
using Xunit;
using static SharedGUIResources.Tools.InputDataFileViewer;
using static SharedGUIResources.Viewmodels.Pagination;

namespace Tests
{
    /// <summary>
    /// The Viewer page's paging: 010's ViewerFunctionControler cannot run here (its Navigate goes
    /// through the WPF dispatcher), so its calls on 008's Pagination and InputDataFileViewer are
    /// made here in its order.
    /// </summary>
    public class ViewerTests
    {
        private sealed class ViewerPage
        {
            public readonly InputDataFileViewer Reader = new InputDataFileViewer();
            public readonly Pagination Pagination = new Pagination();
            public List<InputFileLineVM> Lines = new List<InputFileLineVM>();

            /// <summary>DataFileChanged with no RDF chosen, the session's header choice applied first.</summary>
            public ViewerPage(string path, List<ColumnFilter> restoreFilters = null)
            {
                Reader.UseHeaders(true);
                Assert.True(Reader.SetFile(path, false, restoreFilters));
                Pagination.Navigate(PageNavigationOperation.First);
                Pagination.TotalRecords = Reader.LineCount();
                Pagination.PageSize = 100;
                Reader.UseHeaders(true);
                Pagination.TotalRecords = Reader.LineCount();
                LoadPageData();
            }

            /// <summary>Navigate: the buttons |&lt; &lt; &gt; &gt;|.</summary>
            public void Navigate(PageNavigationOperation operation)
            {
                Pagination.Navigate(operation);
                LoadPageData();
            }

            /// <summary>The page TextBox, bound to CurrentPage, then Enter or LostFocus.</summary>
            public void Seek(int typed)
            {
                Pagination.CurrentPage = typed;
                Navigate(PageNavigationOperation.Seek);
            }

            /// <summary>EndEditFilter adding a filter; the regex is WildcardToRegex of toMatch.</summary>
            public List<ColumnFilter> Filter(int column, string toMatch, string regex)
            {
                Reader.AddOrUpdateColumnFilter(new ColumnFilter { ColumnIndex = column, ToMatch = toMatch, FilterRegex = new Regex(regex) });
                Pagination.CurrentPage = 1;
                Pagination.TotalRecords = Reader.LineCount();
                var restoreFilters = Reader.GetFilter().Select(t => t).ToList();
                LoadPageData();
                return restoreFilters;
            }

            public void ClearFilters()
            {
                Reader.ClearFilter();
                Pagination.CurrentPage = 1;
                Pagination.TotalRecords = Reader.LineCount();
                LoadPageData();
            }

            private void LoadPageData()
            {
                if (Reader.FillBuffer(out var page, Pagination.PageSize, Pagination.GetLogicalRecordsToSkip()))
                {
                    Lines = page;
                }
            }

            public void Shows(int page, int firstId, int rows)
            {
                Assert.Equal((page, firstId, rows), (Pagination.CurrentPage, int.Parse(Lines[0].Columns[0]), Lines.Count));
            }
        }

        /// <summary>A header line, then ids 1..lines; Code is A for odd ids and B for even ones.</summary>
        private static string Data(int lines)
        {
            var text = new StringBuilder("Id,Name,Code\n");
            for (var i = 1; i <= lines; i++)
            {
                text.Append($"{i},N{i},{(i % 2 == 1 ? "A" : "B")}{i}\n");
            }
            return text.ToString();
        }

        [Fact]
        public void TheButtonsAndTheTypedPageStepThroughAFileOfSeveralPages()
        {
            using (var dir = new TempDir())
            {
                var page = new ViewerPage(dir.Write("data.csv", Data(250)));
                Assert.Equal(3, page.Pagination.TotalPages);
                page.Shows(1, 1, 100);

                page.Navigate(PageNavigationOperation.Next);
                page.Shows(2, 101, 100);
                page.Navigate(PageNavigationOperation.Next);
                page.Navigate(PageNavigationOperation.Next);
                page.Shows(3, 201, 50);
                page.Navigate(PageNavigationOperation.Previous);
                page.Shows(2, 101, 100);
                page.Navigate(PageNavigationOperation.First);
                page.Navigate(PageNavigationOperation.Previous);
                page.Shows(1, 1, 100);
                page.Navigate(PageNavigationOperation.Last);
                page.Shows(3, 201, 50);

                page.Seek(2);
                page.Shows(2, 101, 100);
                page.Seek(9);
                page.Shows(3, 201, 50);
            }
        }

        [Fact]
        public void AFileThatFitsOnePageStaysOnPageOne()
        {
            using (var dir = new TempDir())
            {
                var page = new ViewerPage(dir.Write("data.csv", Data(50)));
                page.Shows(1, 1, 50);
                foreach (var operation in new[] { PageNavigationOperation.Next, PageNavigationOperation.Last, PageNavigationOperation.Previous })
                {
                    page.Navigate(operation);
                    page.Shows(1, 1, 50);
                }
                page.Seek(3);
                page.Shows(1, 1, 50);
            }
        }

        [Fact]
        public void AFilterPagesOnlyTheMatchingLinesFromPageOne()
        {
            using (var dir = new TempDir())
            {
                var path = dir.Write("data.csv", Data(250));
                var page = new ViewerPage(path);
                page.Navigate(PageNavigationOperation.Last);

                var restoreFilters = page.Filter(2, "A*", "^A.*$");
                Assert.Equal(2, page.Pagination.TotalPages);
                page.Shows(1, 1, 100);
                page.Navigate(PageNavigationOperation.Next);
                page.Shows(2, 201, 25);
                Assert.All(page.Lines, t => Assert.StartsWith("A", t.Columns[2]));

                // A session reopened with its filters pages the same lines.
                var restored = new ViewerPage(path, restoreFilters);
                restored.Seek(2);
                restored.Shows(2, 201, 25);

                page.ClearFilters();
                Assert.Equal(3, page.Pagination.TotalPages);
                page.Shows(1, 1, 100);
            }
        }
    }
}
