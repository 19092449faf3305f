/*
 * Time-stamping summary view whose only logic is loading the font family named in user settings
 * from the OBLAREX assembly's embedded Fonts folder.
 */
using solbeto.Helper;
using solbeto.ViewModels;
using System.Windows.Controls;
using System.Windows.Media;
using System;
using solbeto.Properties;

namespace solbeto.Views
{
    public partial class SummaryTimeStampingView : UserControl
    {
        public SummaryTimeStampingView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }
    }
}
