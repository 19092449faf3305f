/*
 * Abbreviated receipt template view whose constructor only builds the XAML and sets the
 * settings-chosen embedded font for the whole control.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using solbeto.Properties;

namespace solbeto.Views
{
    public partial class TemplateReceiptAbbreviateView : UserControl
    {
        public TemplateReceiptAbbreviateView()
        {
            InitializeComponent();
            FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Settings.Default.FontFamily);
        }
    }
}
