/*
 * Code-behind that builds the XAML content and then sets the control's font from an embedded font
 * resource named by the FontFamily user setting; it keeps no state or handlers.
 */
using solbeto.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using solbeto.Services;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using System.Net.Http;
using System;
using System.Net.WebSockets;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for MerchantFeeView.xaml
    /// </summary>
    public partial class MerchantFeeView : UserControl
    {
        public MerchantFeeView()
        {
            InitializeComponent();

            this.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), ("./Fonts/#" + Properties.Settings.Default.FontFamily));
        }
    }
}
