using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedGUIResources.Viewmodels
{
    /// <summary>
    /// Stores a zero-based page index but exposes a one-based CurrentPage.
    /// </summary>
    public class Pagination : INotifyPropertyChanged
    {
        /// <summary>
        /// System Enumerator used to identify the navigating between pages.
        /// </summary>
        public enum PageNavigationOperation
        {
            First,
            Next,
            Previous,
            Last,
            Seek
        };

        /// <summary>
        /// This is the zero-based index, so CurrentPage starts at 1.
        /// </summary>
        private int _pageIndex = 0;
        private int _pageSize = 18;
        private int _totalRecords = 0;
        private int _totalPages = 0;
        private int _offset = 0;

        /// <summary>
        /// This is the current page property
        /// </summary>
        public int CurrentPage
        {
            // Index 0 reads as page 1; setting page 3 stores index 2.
            get { return _pageIndex + 1; }
            set
            {
                this._pageIndex = value - 1;
                NotifyChanged();
            }
        }

        /// <summary>
        /// This is the total page count property
        /// </summary>
        public int TotalPages
        {
            get { return this._totalPages; }
            set
            {
                this._totalPages = value;
                NotifyChanged();
            }
        }

        /// <summary>
        /// This is the total numbers of records available property that gets updated when new records are pulled.
        /// </summary>
        public int TotalRecords
        {
            get { return this._totalRecords; }
            set
            {
                this._totalRecords = value;
                NotifyChanged();
                // TotalPages is recalculated after TotalRecords is notified, so its own change
                // notice follows.
                this.RecalculatePages();
            }
        }

        /// <summary>
        /// This property allows you to change the size of the page.
        /// </summary>
        public int PageSize
        {
            get { return this._pageSize; }
            set
            {
                this._pageSize = value;
                NotifyChanged();
                this.RecalculatePages();
            }
        }

        /// <summary>
        /// This property holds the number of records skipped before the first page.
        /// </summary>
        public int Offset
        {
            get { return this._offset; }
            set
            {
                this._offset = value;
                NotifyChanged();
                RecalculatePages();
            }
        }

        private void RecalculatePages()
        {
            // Only records after the offset are paged, rounded up: 40 records, offset 4 and size
            // 18 give ceiling(36 / 18) = 2 pages, and 41 records give 3.
            TotalPages = (int)Math.Ceiling((double)(this._totalRecords - this._offset) / (double)this._pageSize);
        }

        /// <summary>
        /// Gets the begin record from the calculation of the current pages size and offset property.
        /// </summary>
        /// <returns></returns>
        public int GetLogicalRecordsToSkip()
        {
            // Page 2 (index 1) with size 18 and offset 4 skips 1 * 18 + 4 = 22 records.
            return ((this._pageIndex * this._pageSize) + this._offset);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property event handler to notifiy bindings of changes to the pagination viewmodel.
        /// </summary>
        /// <param name="propertyName"></param>
        protected void NotifyChanged([CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// System method to handle the changing of the pagination index
        /// </summary>
        /// <param name="operation"></param>
        public void Navigate(PageNavigationOperation operation)
        {
            if (this._totalRecords + this._offset <= this._pageSize)
            {
                CurrentPage = 1;
            }

            // Pulls a current page that lies beyond the last page back to the last page, for
            // example after TotalRecords shrinks.
            if (CurrentPage > this._totalPages)
            {
                CurrentPage = TotalPages;
            }

            switch (operation)
            {
                case PageNavigationOperation.First:
                    CurrentPage = 1;
                    return;
                case PageNavigationOperation.Next:

                    // Next and Previous stop at the bounds and stay on the last or first page
                    // instead of moving past them.
                    if (CurrentPage < TotalPages)
                    {
                        CurrentPage += 1;
                    }
                    return;
                case PageNavigationOperation.Previous:
                    if (CurrentPage > 1)
                    {
                        CurrentPage -= 1;
                    }
                    return;
                case PageNavigationOperation.Last:
                    CurrentPage = TotalPages;
                    return;
            }

        }
    }
}
