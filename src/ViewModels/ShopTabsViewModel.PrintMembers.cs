using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using solbeto.Model;
using solbeto.Views;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel
    {
        /// <summary>
        /// The receipt contents built off screen for one print job: the elements and whether one
        /// of them has been set up.
        /// </summary>
        private sealed class OffScreenContentSet
        {
            public List<FrameworkElement> Elements;
            public bool IsSetUp;
        }

        /// <summary>
        /// The content set last built for each snapshot content list, on the thread that reads it
        /// (the off-screen render thread).
        /// </summary>
        private readonly ConditionalWeakTable<List<ReceiptTemplate>, OffScreenContentSet> _offScreenPrintContents =
            new ConditionalWeakTable<List<ReceiptTemplate>, OffScreenContentSet>();

        /// <summary>
        /// Off-screen form of ExtractPrintContentsFromListView: instead of reading the shop view's
        /// list (which belongs to the UI thread), it builds on the calling thread the elements that
        /// list shows for contentList. The only list read this way is ReceiptContentListView, whose
        /// item is a ReceiptTemplateView named templateElementName with Tag = the template's printer
        /// name and the template as DataContext (ShopTabsView.xaml). The read right after a setup
        /// returns the set-up elements (so the printed views carry the snapshot); any other read
        /// builds new ones, so two printers' jobs on one snapshot never share elements.
        /// </summary>
        private List<T> ExtractPrintContentsFromListView<T>(string listViewName, string templateElementName, List<ReceiptTemplate> contentList) where T : FrameworkElement
        {
            if (contentList == null)
            {
                _logError.Warning("No content list for {ListView}", listViewName);
                return new List<T>();
            }

            if (_offScreenPrintContents.TryGetValue(contentList, out var setUpContents) && setUpContents.IsSetUp)
            {
                _offScreenPrintContents.Remove(contentList);
                return setUpContents.Elements.OfType<T>().ToList();
            }

            var contents = new OffScreenContentSet
            {
                Elements = contentList
                    .Select(template => (FrameworkElement)new ReceiptTemplateView { Name = templateElementName, Tag = template.PrinterName, DataContext = template })
                    .ToList()
            };
            _offScreenPrintContents.AddOrUpdate(contentList, contents);
            return contents.Elements.OfType<T>().ToList();
        }

        /// <summary>
        /// Readies one receipt content to print this snapshot off screen, as OffScreenReceiptRenderer
        /// does for the thermal path: the view sits in a Canvas whose DataContext is the snapshot
        /// (the values the receipt binds to), takes its template's width and is laid out. Contents
        /// never set up keep no size and give no page.
        /// </summary>
        private void SetupReceiptContentsForPrint(ReceiptTemplateView view, ReceiptSnapshot snapshot)
        {
            view.IsOffScreen = true;
            if (view.DataContext is ReceiptTemplate template && template.ReceiptWidth > 0)
                view.Width = template.ReceiptWidth;

            var container = view.Parent as Canvas;
            if (container == null)
            {
                container = new Canvas();
                container.Children.Add(view);
            }
            container.DataContext = snapshot;

            container.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            container.Arrange(new Rect(container.DesiredSize));
            container.UpdateLayout();

            if (snapshot.ReceiptContentList != null && _offScreenPrintContents.TryGetValue(snapshot.ReceiptContentList, out var contents) && contents.Elements.Contains(view))
                contents.IsSetUp = true;
        }
    }
}
