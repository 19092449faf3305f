/*
 * Code-behind for a user control that loads its XAML and applies the packaged font family named in
 * application settings.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class ImageRecognitionTrainConfirmView : UserControl
    {
        public ImageRecognitionTrainConfirmView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), @"./Fonts/#" + Properties.Settings.Default.FontFamily);
        }
    }
}
