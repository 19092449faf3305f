/*
 * Lets the user pick one of several merchant fees, each priced against a total passed in by the
 * caller, and returns the choice through a Prism dialog result. When opened, it reads the total
 * first and then builds the list from the active fees, with a zero "no fee" entry always placed
 * first. Picking any entry sets SelectedItem, which after a short pause closes the dialog with OK
 * and returns that entry's fee record and computed amount.
 */
using solbeto.Extensions;
using solbeto.Model;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace solbeto.ViewModels
{
    public class MerchantFeeViewModel : BindableBase, IDialogAware
    {
        private decimal _totalPaid;
        private ObservableCollection<MerchantFeeDisplayItem> _merchantFeeItems;
        private MerchantFeeDisplayItem _selectedItem;

        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public decimal TotalPaid { get => _totalPaid; set => SetProperty(ref _totalPaid, value); }
        public ObservableCollection<MerchantFeeDisplayItem> MerchantFeeItems
        {
            get => _merchantFeeItems;
            set => SetProperty(ref _merchantFeeItems, value);
        }

        /// <summary>
        /// Any non-null assignment starts the close sequence; assigning null does not.
        /// </summary>
        public MerchantFeeDisplayItem SelectedItem
        {
            get => _selectedItem;
            set
            {
                SetProperty(ref _selectedItem, value);
                if (_selectedItem != null)
                {
                    OnItemSelected();
                }
            }
        }

        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Only the default is used, because OnDialogOpened never sets Title.
        /// </summary>
        private string _title = "Merchant Fee";

        public MerchantFeeViewModel()
        {
            MerchantFeeItems = new ObservableCollection<MerchantFeeDisplayItem>();
        }

        /// <summary>
        /// Type 1 is a fixed amount and type 2 a percentage of TotalPaid, e.g. TotalPaid 200 with
        /// value 2.5 gives 5; any other type prices at 0.
        /// </summary>
        private decimal CalculateFee(MerchantFeeData fee)
        {
            if (fee.type == 1)
            {
                return (decimal)fee.value;
            }
            else if (fee.type == 2)
            {
                return TotalPaid * (decimal)fee.value / 100;
            }
            return 0;
        }

        /// <summary>
        /// The item is captured before the 300 ms wait, so a selection change during the wait does
        /// not alter what is returned.
        /// </summary>
        private async void OnItemSelected()
        {
            var selectedItem = SelectedItem;
            await Task.Delay(300);

            DialogParameters parameters = new DialogParameters
            {
                { "SelectedItem", selectedItem.Fee },
                { "CalculatedFee", selectedItem.CalculatedFee }
            };

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameters));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // TotalPaid must be set before the list is built, because CalculateFee reads it; the
            // lazy Select below runs only at AddRange, after this point.
            if (parameters.ContainsKey("TotalPaid"))
            {
                TotalPaid = parameters.GetValue<decimal>("TotalPaid");
            }

            // A missing or null list leaves the empty collection created by the constructor, and
            // inactive fees are left out.
            if (parameters.ContainsKey("MerchantFeeList"))
            {
                var merchantFees = parameters.GetValue<List<MerchantFeeData>>("MerchantFeeList");
                if (merchantFees != null)
                {
                    // Create items with calculated fees
                    var items = merchantFees
                        .Where(f => f.is_active)
                        .Select(f => new MerchantFeeDisplayItem
                        {
                            Fee = f,
                            CalculatedFee = CalculateFee(f)
                        });

                    // Add "No Fee" option at the beginning
                    var noFeeItem = new MerchantFeeDisplayItem
                    {
                        Fee = new MerchantFeeData
                        {
                            name = "NoMerchantFee".Translate(),
                            type = 1,
                            value = 0
                        },
                        CalculatedFee = 0
                    };

                    // The no-fee entry is a fixed fee of 0, so choosing it returns a CalculatedFee
                    // of 0.
                    var allItems = new List<MerchantFeeDisplayItem> { noFeeItem };
                    allItems.AddRange(items);

                    // Replacing the whole collection raises a single property change instead of
                    // one notification for each item.
                    MerchantFeeItems = new ObservableCollection<MerchantFeeDisplayItem>(allItems);
                }
            }
        }

        public bool CanCloseDialog() => true;

        public void OnDialogClosed()
        {
        }
    }

    // Helper class to hold fee with its calculated amount
    public class MerchantFeeDisplayItem : BindableBase
    {
        /// <summary>
        /// Both values are set once when an item is built and raise no change notification, so
        /// later edits would not reach the view.
        /// </summary>
        public MerchantFeeData Fee { get; set; }
        public decimal CalculatedFee { get; set; }
    }
}
