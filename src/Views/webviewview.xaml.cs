/*
 * WebviewView code-behind; CefSharp is ensured initialized before InitializeComponent creates the
 * XAML-defined content.
 */
using solbeto.ViewModels;
using System.Windows.Controls;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for WebviewView.xaml
    /// </summary>
    public partial class WebviewView : UserControl
    {
        public WebviewView()
        {
            App.EnsureCefSharpInitialized();
            InitializeComponent();
        }
    }
}
