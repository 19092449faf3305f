/*
 * Sets up a date picker each time it loads, using the view model's CurrentDate, EndDate and Type.
 * For "start" it allows only dates after the day six months before EndDate, up to EndDate. For
 * "limit" it sets no range, and for any other type it blocks days after today. The wanted date is
 * clamped into the allowed range before it is selected, and IsInitializing stays true for the
 * whole rebuild.
 */
using solbeto.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace solbeto.Views
{
    public partial class CalendarView : UserControl
    {
        public CalendarView()
        {
            InitializeComponent();
            FontFamily = new System.Windows.Media.FontFamily(new System.Uri("pack://application:,,,/OBLAREX;component"), "./Fonts/#" + Properties.Settings.Default.FontFamily);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is CalendarViewModel viewModel)
            {
                var currentDate = viewModel.CurrentDate;
                var endDate = viewModel.EndDate;
                var type = viewModel.Type;

                viewModel.IsInitializing = true;

                // Clear selection and blackout dates
                Calendar.SelectedDate = null;
                // WPF's Calendar throws if a blackout range covers the selected date, so the
                // selection is cleared before the ranges are rebuilt.
                Calendar.BlackoutDates.Clear();

                if (type == "start")
                {
                    // The start date may fall after sixMonthsAgo and up to endDate; both blackout
                    // ranges include their ends.
                    var sixMonthsAgo = endDate.AddMonths(-6);
                    Calendar.BlackoutDates.Add(new CalendarDateRange(endDate.AddDays(1), DateTime.MaxValue));
                    Calendar.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, sixMonthsAgo));

                    // sixMonthsAgo itself is blacked out, so a date that is too early moves to the
                    // day after it.
                    if (currentDate.Date <= sixMonthsAgo.Date)
                    {
                        // Example: with EndDate on the fifteenth, sixMonthsAgo is the fifteenth
                        // six months earlier, and any CurrentDate on or before it becomes the
                        // sixteenth of that month.
                        currentDate = sixMonthsAgo.AddDays(1);
                    }
                    else if (currentDate > endDate)
                    {
                        currentDate = endDate;
                    }
                }
                else if (type != "limit")
                {
                    var today = DateTime.Today;
                    Calendar.BlackoutDates.Add(new CalendarDateRange(today.AddDays(1), DateTime.MaxValue));

                    if (currentDate > today)
                    {
                        currentDate = today;
                    }
                }

                // Setting a blacked-out date as the selection would also throw, which is why the
                // clamping above comes first.
                Calendar.SelectedDate = currentDate;
                viewModel.IsInitializing = false;
            }
        }
    }
}
