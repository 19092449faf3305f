using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class ShopMenuLeftView : UserControl
    {
        /// <summary>
        /// Starts false whatever the XAML visibility of QuickToolbarPanel is; only
        /// ToggleQuickToolbar changes it.
        /// </summary>
        public bool IsQuickToolbarExpanded { get; private set; }

        public ShopMenuLeftView()
        {
            InitializeComponent();
        }

        public void ToggleQuickToolbar()
        {
            IsQuickToolbarExpanded = !IsQuickToolbarExpanded;
            QuickToolbarPanel.Visibility = IsQuickToolbarExpanded ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
