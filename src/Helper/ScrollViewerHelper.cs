using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Helper
{
    /// <summary>
    /// Finds the ScrollViewer that a control (a ListView, for instance) holds in its template.
    /// </summary>
    public static class ScrollViewerHelper
    {
        /// <summary>
        /// Depth-first search of the visual tree below element, element itself first. Null when
        /// none is found or the template is not applied yet.
        /// </summary>
        public static ScrollViewer FindScrollViewer(DependencyObject element)
        {
            if (element == null) return null;
            if (element is ScrollViewer scrollViewer) return scrollViewer;

            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                var result = FindScrollViewer(VisualTreeHelper.GetChild(element, i));
                if (result != null) return result;
            }
            return null;
        }
    }
}
