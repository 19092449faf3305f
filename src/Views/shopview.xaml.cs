/*
 * Shop view code-behind: a mouse press anywhere in the control moves keyboard focus to the shop
 * grid and hides the tools menu on the view model.
 */
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for ShopView.xaml
    /// </summary>
    public partial class ShopView : UserControl
    {
        public ShopView()
        {
            InitializeComponent();
        }

        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Focus moves to the grid even when the DataContext is not a ShopTabsViewModel; only
            // the menu reset depends on that type.
            ShopGridView.Focus();
            if (DataContext is ShopTabsViewModel)
            {
                if (this.DataContext is not ShopTabsViewModel viewModel)
                    return;
                viewModel.isShowToolsMenu = false;
            }
        }
    }
}
