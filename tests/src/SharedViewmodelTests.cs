/*
 * Tests Pagination's page arithmetic: TotalPages follows from TotalRecords and PageSize, Navigate
 * keeps CurrentPage within 1 and TotalPages, and the records to skip are Offset plus the full
 * pages before the current one.
 */
using SharedGUIResources.Viewmodels;
using Xunit;
using static SharedGUIResources.Viewmodels.Pagination;

namespace Tests
{
    public class PaginationTests
    {
        [Fact]
        public void PagesStepWithinBoundsAndSkipByPageAndOffset()
        {
            var pages = new Pagination { PageSize = 18, Offset = 4, TotalRecords = 41 };
            // 41 records at 18 per page fill 18, 18 and then 5, so there are 3 pages.
            Assert.Equal(3, pages.TotalPages);

            pages.Navigate(PageNavigationOperation.First);
            Assert.Equal(4, pages.GetLogicalRecordsToSkip());
            pages.Navigate(PageNavigationOperation.Next);
            // Page 2 skips the offset plus one page: 4 + 18 = 22.
            Assert.Equal(22, pages.GetLogicalRecordsToSkip());
            pages.Navigate(PageNavigationOperation.Last);
            pages.Navigate(PageNavigationOperation.Next);
            // Next on the last page stays on page 3, which skips 4 + 2 × 18 = 40 records.
            Assert.Equal((3, 40), (pages.CurrentPage, pages.GetLogicalRecordsToSkip()));

            // Fewer records pull a page past the end back to the last page.
            pages.TotalRecords = 30;
            pages.Navigate(PageNavigationOperation.Next);
            // 30 records make 2 pages, so page 3 is pulled back to page 2.
            Assert.Equal(2, pages.CurrentPage);
        }

        [Fact]
        public void RecordsThatFitOnePageStayOnPageOne()
        {
            var pages = new Pagination { PageSize = 100, TotalRecords = 50 };
            pages.Navigate(PageNavigationOperation.First);
            pages.Navigate(PageNavigationOperation.Previous);
            // Previous on page 1 stays on page 1, and with no offset nothing is skipped.
            Assert.Equal((1, 0), (pages.CurrentPage, pages.GetLogicalRecordsToSkip()));
        }
    }
}
