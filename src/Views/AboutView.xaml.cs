using System.Windows.Controls;
using System.Windows.Media;
using solbeto.Properties;
using solbeto.ViewModels;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();

            // Loads the font embedded under Fonts in the OBLAREX assembly, by the family name in
            // settings. The setting is read only when the view is built.
            this.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }
    }
}
