/*
 * Shows the refund channel dialog in the configured font, and logs a Serilog warning with the
 * exception and image source whenever an online payment logo fails to load.
 */
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class RefundAddChannelDialogView : UserControl
    {
        public RefundAddChannelDialogView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(
                new System.Uri("pack://application:,,,/OBLAREX;component"),
                "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void OnlineLogo_ImageFailed(in object sender, in HN.Controls.ImageExFailedEventArgs e)
        {
            Log.Warning(e.Exception, "Online payment logo failed to load: {Source}", e.Source);
        }
    }
}
