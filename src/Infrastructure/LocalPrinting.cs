using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace OutPOSt.Infrastructure
{
    /// <summary>
    /// A document whose pages are built on request by a factory: each page element is measured
    /// and arranged at the page size and handed to the printer or preview as a DocumentPage.
    /// </summary>
    public sealed class LocalPrintPaginator : DocumentPaginator
    {
        private readonly Func<int, UIElement> _pageFactory;
        private readonly int _pageCount;
        private Size _pageSize;

        public LocalPrintPaginator(Size pageSize, int pageCount, Func<int, UIElement> pageFactory)
        {
            if (pageCount < 0) throw new ArgumentOutOfRangeException(nameof(pageCount));
            _pageSize = pageSize;
            _pageCount = pageCount;
            _pageFactory = pageFactory ?? throw new ArgumentNullException(nameof(pageFactory));
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            if (pageNumber < 0 || pageNumber >= _pageCount) return DocumentPage.Missing;
            UIElement page = _pageFactory(pageNumber);
            var bounds = new Rect(new Point(0, 0), _pageSize);
            page.Measure(_pageSize);
            page.Arrange(bounds);
            page.UpdateLayout();
            return new DocumentPage(page, _pageSize, bounds, bounds);
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => _pageCount;

        public override Size PageSize
        {
            get => _pageSize;
            set => _pageSize = value;
        }

        public override IDocumentPaginatorSource Source => null;
    }

    /// <summary>
    /// Sends a document to a printer chosen in the standard Windows print dialog.
    /// </summary>
    public static class LocalDocumentPrinter
    {
        /// <summary>
        /// False when the user cancels the dialog; true once the job is handed to the spooler.
        /// </summary>
        public static bool Print(DocumentPaginator document, string title)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var dialog = new PrintDialog { UserPageRangeEnabled = false };
            if (dialog.ShowDialog() != true) return false;
            dialog.PrintDocument(document, string.IsNullOrWhiteSpace(title) ? "OutPOSt" : title);
            return true;
        }
    }
}
