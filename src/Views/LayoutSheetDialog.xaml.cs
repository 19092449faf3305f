/*
 * Code-behind for the layout sheet dialog view, whose constructor only builds the XAML-defined
 * controls; it holds no logic of its own.
 */
using solbeto.ViewModels;
using Prism.Services.Dialogs;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for LayoutSheetDialog.xaml
    /// </summary>
    public partial class LayoutSheetDialog
    {
        public LayoutSheetDialog()
        {
            InitializeComponent();
        }
    }
}
