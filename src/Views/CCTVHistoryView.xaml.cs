/*
 * Code-behind for the CCTV history list. Changing the search type, or editing the date picker's
 * text, resets the view model to page 1 and reloads it. The date text box belongs to the
 * DatePicker's template, so it is found by walking the visual tree once the control has loaded,
 * and is then hooked to the same refresh handler.
 */
using solbeto.Extensions;
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace solbeto.Views
{
    public partial class CCTVHistoryView : UserControl
    {
        public CCTVHistoryView()
        {
            InitializeComponent();
            this.FontFamily = new FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void Type_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is CCTVHistoryViewModel)
            {
                var viewModel = DataContext as CCTVHistoryViewModel;
                if (viewModel == null) return;

                // Returning to page 1 before GetPage makes the reload start at the first page of
                // the new search rather than on the page the user was viewing.
                viewModel.CurrentPage = 1;
                viewModel.GetPage();
                // The hint is rebuilt from the "SearchBy" text passed through Translate, followed
                // by the newly selected search type.
                viewModel.HintText = $"{"SearchBy".Translate()} {viewModel.SearchType}";
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var datePickerTextBox = FindDatePickerTextBox(DatePick);
            if (datePickerTextBox != null)
            {
                datePickerTextBox.TextChanged += Search_Changed;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Runs on every text change of the date box, so each typed or deleted character triggers a
        /// fresh reload.
        /// </summary>
        private void Search_Changed(object sender, TextChangedEventArgs e)
        {
            if (DataContext is CCTVHistoryViewModel)
            {
                var viewModel = DataContext as CCTVHistoryViewModel;
                if (viewModel == null) return;

                viewModel.CurrentPage = 1;
                viewModel.GetPage();
            }
        }
        /// <summary>
        /// Depth-first search that checks each child before descending into it and returns the
        /// first DatePickerTextBox found under parent, or null if there is none.
        /// </summary>
        private System.Windows.Controls.Primitives.DatePickerTextBox FindDatePickerTextBox(DependencyObject parent)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);

                if (child is System.Windows.Controls.Primitives.DatePickerTextBox)
                {
                    return (System.Windows.Controls.Primitives.DatePickerTextBox)child;
                }

                // 遍历子元素时，将子元素作为新的父元素递归调用
                var result = FindDatePickerTextBox(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null; // 如果没有找到 DatePickerTextBox
        }
    }
}
