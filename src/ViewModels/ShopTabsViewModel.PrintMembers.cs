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
        /// The receipt contents laid out off screen, built once per snapshot content list on the
        /// thread that first reads them (the off-screen render thread).
        /// </summary>
        private static readonly ConditionalWeakTable<List<ReceiptTemplate>, List<FrameworkElement>> _offScreenPrintContents =
            new ConditionalWeakTable<List<ReceiptTemplate>, List<FrameworkElement>>();

        /// <summary>
        /// Off-screen form of ExtractPrintContentsFromListView: instead of reading the shop view's
        /// list (which belongs to the UI thread), it builds on the calling thread the elements that
        /// list shows for contentList. The only list read this way is ReceiptContentListView, whose
        /// item is a ReceiptTemplateView named templateElementName with Tag = the template's printer
        /// name and the template as DataContext (ShopTabsView.xaml). The elements are built once per
        /// content list, so a second read returns the same elements, with what a setup did to them.
        /// </summary>
        private List<T> ExtractPrintContentsFromListView<T>(string listViewName, string templateElementName, List<ReceiptTemplate> contentList) where T : FrameworkElement
        {
            if (contentList == null)
            {
                _logError.Warning("No content list for {ListView}", listViewName);
                return new List<T>();
            }

            var elements = _offScreenPrintContents.GetValue(contentList, templates => templates
                .Select(template => (FrameworkElement)new ReceiptTemplateView { Name = templateElementName, Tag = template.PrinterName, DataContext = template })
                .ToList());
            return elements.OfType<T>().ToList();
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
        }
    }
}
