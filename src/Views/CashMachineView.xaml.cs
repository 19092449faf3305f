/*
 * Code-behind for the cash machine view. It applies the configured font, lets only digits be typed
 * into the text boxes wired to NumberValidationTextBox, and calls the view model's OnCancel when
 * the control unloads.
 */
using MathNet.Numerics.RootFinding;
using Newtonsoft.Json;
using solbeto.Helper;
using solbeto.ViewModels;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for CashMachineView.xaml
    /// </summary>
    public partial class CashMachineView : UserControl
    {

        public CashMachineView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
            
        }

        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            // Handled becomes true when the typed text contains any non-digit, which blocks that
            // input. Text made only of digits passes through.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is CashMachineViewModel)
            {
                var vm = this.DataContext as CashMachineViewModel;

                if (vm == null)
                    return;

                // Unloading runs the view model's cancel path. A DataContext of any other type is
                // ignored.
                vm.OnCancel();
            }
        }
    }
}
