/*
 * Receipt layout view that recomputes its order grid's column widths whenever bound data in the
 * grid updates. The widths are first fitted to the current content, and then the second column is
 * stretched to fill the remaining width. Instances marked off-screen skip this work.
 */
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Properties;
using solbeto.ViewModels;
using QRCoder;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using solbeto.Services;
using System.Xml.Serialization;

namespace solbeto.Views
{
    public partial class ReceiptTemplateView
    {
        public bool IsOffScreen { get; set; }

        /// <summary>
        /// Shared timer used by the Debounce extension for the deferred star-width step.
        /// </summary>
        readonly DispatcherTimer dispatcherTimer = new DispatcherTimer();
        public ReceiptTemplateView()
        {
            InitializeComponent();
        }

        private void OrderListGrid_TargetUpdated()
        {
            foreach (var (value, i) in OrderListGrid.Columns.Select((value, i) => (value, i)))
            {
                // Zeroing the widths and forcing a layout pass drops sizes left over from earlier,
                // wider content, so the Auto sizing below measures only the current rows.
                value.Width = 0;
            }
            OrderListGrid.UpdateLayout();
            foreach (var (value, i) in OrderListGrid.Columns.Select((value, i) => (value, i)))
            {
                value.Width = new DataGridLength(1, DataGridLengthUnitType.Auto);
            }

            dispatcherTimer.Debounce(() =>
            {
                //This adjust name column to fit the width of datagrid
                OrderListGrid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }, TimeSpan.FromSeconds(0.2));
        }

        private void OrderListGrid_TargetUpdated(object sender, DataTransferEventArgs e)
        {
            if (IsOffScreen)
            {
                return;
            }
            OrderListGrid_TargetUpdated();
        }
    }
}
