/*
 * Prepares the pause-sale receipt grid: it sets live sorting and grouping on the control's product
 * list source, shows either the first or the third column by the template's first-position
 * setting, and re-sizes columns to their content. The work runs from the grid's TargetUpdated
 * event when the DataContext is a ReceiptTemplate, or from OrderListGrid_TargetUpdated_OffScreen,
 * which takes the template directly. On Loaded the list source resource is handed to the view
 * model.
 */
using solbeto.Extensions;
using solbeto.Model;
using solbeto.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace solbeto.Views
{
    /// <summary>
    /// Interaction logic for PrintContentPauseSaleView.xaml
    /// </summary>
    public partial class PrintContentPauseSaleView : UserControl
    {
        /// <summary>
        /// When true, the Loaded and TargetUpdated handlers return at once and only the off-screen
        /// method sizes the grid.
        /// </summary>
        public bool IsOffScreen { get; set; } = false;

        /// <summary>
        /// One timer shared by every TargetUpdated, which the Debounce extension uses to delay the
        /// final width step.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();

        public PrintContentPauseSaleView()
        {
            InitializeComponent();
        }

        public void OrderListGrid_TargetUpdated()
        {
            if (IsOffScreen) return;

            if (this.DataContext is ReceiptTemplate)
            {
                ReceiptTemplate? _data = this.DataContext as ReceiptTemplate;

                if (_data == null) return;

                SetupCollectionViewSource();
                ApplyColumnLayout(_data.PrintPauseSaleFirstPosition);

                // Column 1 gets its star width only after a 0.2 second debounce, once the Auto
                // pass below has run.
                dispatcherTimer.Debounce(() =>
                {
                    OrderListGrid.Columns[1].Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
                }, TimeSpan.FromSeconds(0.2), false);
            }
        }


        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (IsOffScreen) return;

            if (this.DataContext is PrintPauseSaleViewModel)
            {
                PrintPauseSaleViewModel? _data = this.DataContext as PrintPauseSaleViewModel;

                if (_data == null) return;

                // FindResource searches this control and its ancestors and throws if the key is
                // not found.
                _data.PauseSaleProductListViewSource = (CollectionViewSource)this.FindResource("PauseSaleProductListViewSource");
            }
            else if (this.DataContext is ShopTabsViewModel)
            {
                ShopTabsViewModel? _data = this.DataContext as ShopTabsViewModel;

                if (_data == null) return;

                _data.PauseSaleProductListViewSource = (CollectionViewSource)this.FindResource("PauseSaleProductListViewSource");
            }
        }

        private void OrderListGrid_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            OrderListGrid_TargetUpdated();
        }

        /// <summary>
        /// Same steps as the event path, without the IsOffScreen and DataContext checks and without
        /// the timer, so column 1 gets star width at once; a null template does nothing.
        /// </summary>
        public void OrderListGrid_TargetUpdated_OffScreen(ReceiptTemplate? template)
        {
            if (template == null) return;

            SetupCollectionViewSource();
            ApplyColumnLayout(template.PrintPauseSaleFirstPosition);
            OrderListGrid.Columns[1].Width = new DataGridLength(1.0, DataGridLengthUnitType.Star);
        }

        /// <summary>
        /// Sorts live by sequence_group then sequence_order and groups by group_name, so edits to
        /// those properties reorder items without a refresh. Clearing first keeps repeated calls
        /// from adding duplicate names; a missing key in this control's own Resources leaves
        /// everything unchanged.
        /// </summary>
        private void SetupCollectionViewSource()
        {
            if (this.Resources.Contains("PauseSaleProductListViewSource"))
            {
                CollectionViewSource cvs = (CollectionViewSource)this.Resources["PauseSaleProductListViewSource"];

                cvs.IsLiveSortingRequested = true;
                cvs.LiveSortingProperties.Clear();
                cvs.LiveSortingProperties.Add("sequence_group");
                cvs.LiveSortingProperties.Add("sequence_order");

                cvs.IsLiveGroupingRequested = true;
                cvs.LiveGroupingProperties.Clear();
                cvs.LiveGroupingProperties.Add("group_name");
            }
        }

        /// <summary>
        /// Needs at least three columns. Blank or null counts as "Name", showing column 2 and
        /// hiding column 0; any other value, compared case-sensitively so "name" lands here too,
        /// shows column 0 and hides column 2.
        /// </summary>
        private void ApplyColumnLayout(string firstPosition)
        {
            if (string.IsNullOrWhiteSpace(firstPosition))
            {
                firstPosition = "Name";
            }

            if (firstPosition.Equals("Name"))
            {
                OrderListGrid.Columns[0].Visibility = Visibility.Collapsed;
                OrderListGrid.Columns[2].Visibility = Visibility.Visible;
            }
            else
            {
                OrderListGrid.Columns[0].Visibility = Visibility.Visible;
                OrderListGrid.Columns[2].Visibility = Visibility.Collapsed;
            }

            // First reset any existing values.
            foreach (var column in OrderListGrid.Columns.Select((value, i) => new { i, value }))
            {
                // Auto-sized DataGrid columns keep a width they have grown to, so setting all to
                // zero and running layout before going back to Auto makes each re-measure its
                // current content.
                column.value.Width = new DataGridLength(0);
            }
            OrderListGrid.UpdateLayout();
            // Set the width of the columns
            foreach (var column in OrderListGrid.Columns.Select((value, i) => new { i, value }))
            {
                column.value.Width = new DataGridLength(1.0, DataGridLengthUnitType.Auto);
            }
            OrderListGrid.UpdateLayout();
        }
    }
}
