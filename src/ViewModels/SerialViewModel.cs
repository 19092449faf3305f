/*
 * Backs a dialog for choosing serial numbers for one product. When opened, it takes the product
 * from the dialog parameters and drops every serial already held by a paused sale. The remaining
 * serials are shown through a filtered collection view. Picking a serial marks it isSelected in
 * SerialNumberList, adds a copy to SelectedSerialNumberList and refilters so the row leaves the
 * view; deleting a pick undoes this. Confirming writes the picks into the product and returns it
 * with OK, while cancelling clears the picks and returns Cancel.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.Helper;
using solbeto.Model;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace solbeto.ViewModels
{
    public class SerialViewModel : BindableBase, IDialogAware
    {
        private string _title = "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        private Product _selectedProduct;
        public Product SelectedProduct
        {
            get { return _selectedProduct; }
            set { SetProperty(ref _selectedProduct, value); }
        }

        private ObservableCollection<SerialNumber> _serialNumberList;

        public ObservableCollection<SerialNumber> SerialNumberList
        {
            get { return _serialNumberList; }
            set { SetProperty(ref _serialNumberList, value); }
        }

        private ListCollectionView serialListCollectionView;

        public ListCollectionView SerialListCollectionView
        {
            get { return serialListCollectionView; }
            set { SetProperty(ref serialListCollectionView, value); }
        }

        private SerialNumber _selectedSerialNumber;

        public SerialNumber SelectedSerialNumber
        {
            get { return _selectedSerialNumber; }
            set { SetProperty(ref _selectedSerialNumber, value); }
        }

        private string _filterSerialNumberList;

        /// <summary>
        /// Search text bound to the view's filter.
        /// </summary>
        public string FilterSerialNumberList
        {
            get { return _filterSerialNumberList; }
            // Writes only land while SelectedSerialNumber is null; while a serial is selected, any
            // new value is dropped and the filter is not rerun.
            set
            {
                if (SelectedSerialNumber == null)
                {
                    SetProperty(ref _filterSerialNumberList, value);
                    OnFilterChanged();
                }
            }
        }

        /// <summary>
        /// Clears the current selection, then reassigns the predicate, which makes the
        /// ListCollectionView re-evaluate every item so isSelected changes show up. The null check
        /// covers calls made before OnDialogOpened has built the view.
        /// </summary>
        private void OnFilterChanged()
        {
            SelectedSerialNumber = null;
            if (SerialListCollectionView != null)
            {
                SerialListCollectionView.Filter = new Predicate<object>(Contains);
            }
        }

        /// <summary>
        /// Holds deep copies of the picked serials; this list, not SerialNumberList, is what ends
        /// up in the product.
        /// </summary>
        private ObservableCollection<SerialNumber> _selectedSerialNumberList;

        public ObservableCollection<SerialNumber> SelectedSerialNumberList
        {
            get { return _selectedSerialNumberList; }
            set { SetProperty(ref _selectedSerialNumberList, value); }
        }


        public DelegateCommand<object> SelectedSerialCommand { get; private set; }
        public DelegateCommand<SerialNumber> DeletedItemSerialCommand { get; private set; }

        public DelegateCommand CancelAddSerialCommand { get; private set; }
        public DelegateCommand AddSerialToOrderCommand { get; private set; }

        public SerialViewModel()
        {
            SerialNumberList = new ObservableCollection<SerialNumber>();
            SelectedSerialNumberList = new ObservableCollection<SerialNumber>();

            // The command parameter arrives untyped, and anything that is not a SerialNumber is
            // ignored.
            SelectedSerialCommand = new DelegateCommand<object>((data) =>
            {
                if (data is SerialNumber)
                {
                    OnSelectedSerial(data as SerialNumber);
                }

            });

            DeletedItemSerialCommand = new DelegateCommand<SerialNumber>(OnDeletedSerial);

            CancelAddSerialCommand = new DelegateCommand(OnCancelAddSerial);

            AddSerialToOrderCommand = new DelegateCommand(OnAddSerialToOrder);
        }

        /// <summary>
        /// Clearing first means the product ends with exactly the picked serials, in the order they
        /// were picked. The product is returned to the caller under the "Product" key.
        /// </summary>
        private void OnAddSerialToOrder()
        {
            SelectedProduct.serial_numbers.Clear();

            foreach (var data in SelectedSerialNumberList)
            {
                SelectedProduct.serial_numbers.Add(data);
            }

            var parameter = new DialogParameters();
            parameter.Add("Product", SelectedProduct);

            RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameter));
        }

        /// <summary>
        /// Acts only while SelectedSerialNumber is non-null. The row is found by serial_number
        /// text, not by reference, and the first match wins.
        /// </summary>
        private void OnSelectedSerial(SerialNumber data)
        {
            if (SelectedSerialNumber != null)
            {
                int index = SerialNumberList.ToList().FindIndex(item => item.serial_number.Equals(data.serial_number));
                if (index >= 0)
                {
                    FilterSerialNumberList = null;

                    SelectedSerialNumber = null;
                    // Marking the source row hides it from the view once OnFilterChanged reassigns
                    // the predicate.
                    SerialNumberList[index].isSelected = true;
                    RaisePropertyChanged("SerialNumberList");

                    // A deep copy is stored, so edits to the picked entry do not reach the row in
                    // SerialNumberList.
                    SelectedSerialNumberList.Add(data.CreateDeepCopy());

                    OnFilterChanged();
                }
            }

        }



        /// <summary>
        /// Reverses OnSelectedSerial: it unmarks the source row found by serial_number, so the row
        /// passes the filter again, and drops the pick.
        /// </summary>
        private void OnDeletedSerial(SerialNumber data)
        {
            int index = SerialNumberList.ToList().FindIndex(item => item.serial_number.Equals(data.serial_number));
            if (index >= 0)
            {
                SerialNumberList[index].isSelected = false;
                RaisePropertyChanged("SerialNumberList");

                SelectedSerialNumberList.Remove(data);

                OnFilterChanged();
            }
        }
        /// <summary>
        /// Sends one "SerialView" event with EventAction "Navigate" on each dialog opening.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            var properties = new Dictionary<string, string>
            {
                { "EventAction", "Navigate" }
            };
            Analytics.TrackEvent("SerialView", properties);

        }


        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        private string _placeholder;

        public string Placeholder
        {
            get { return _placeholder; }
            set { SetProperty(ref _placeholder, value); }
        }

        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }

            if (parameters.ContainsKey("Product"))
            {
                SelectedProduct = parameters.GetValue<Product>("Product");
            }
            // OnDialogOpened is async void, so the lines from here on run after the dialog has
            // already opened.
            var pauseSaleList = await PauseSaleHelper.Instance.GetAll();
            // The raw text check skips deserializing paused sales whose JSON lacks a true
            // status_serial_number. The second Where then keeps only products that really have
            // that flag and at least one serial.
            List<Product> pauseSaleSerialNumbers = pauseSaleList
                .Where(pauseSale => !string.IsNullOrWhiteSpace(pauseSale.product_list) && pauseSale.product_list.Contains("\"status_serial_number\":true"))
                .SelectMany(pauseSale => Utility.Instance.DeserializeObjectList<Product>(pauseSale.product_list))
                .Where(product => product.status_serial_number && product.serial_numbers?.Count > 0)
                .ToList();

            // A serial is kept unless it equals serial_numbers[0] of some paused product; only
            // that first entry is compared. For example, a paused product holding [S1, S2] hides
            // S1 but not S2.
            List<SerialNumber> afterFilter = SelectedProduct.serial_numbers?.Where(serial => !pauseSaleSerialNumbers.Any(pauseSaleSerialNumber => serial.serial_number.Equals(pauseSaleSerialNumber.serial_numbers[0].serial_number))).ToList();

            // Picks one of two fixed placeholder texts, depending on whether any serial survived
            // the paused-sale filter.
            Placeholder = afterFilter.Count > 0 ? "ระบุ Serial Number" : "ไม่พบข้อมูลสินค้าที่ท่านค้นหา";
            SerialNumberList.Clear();
            // Replaces both the collection and its view; SetProperty notifies bindings of the new
            // instances.
            SerialNumberList = new ObservableCollection<SerialNumber>(afterFilter);
            SerialListCollectionView = new ListCollectionView(SerialNumberList);


            // Resets the selection, the search text and the picks, so nothing from an earlier
            // opening carries over.
            SelectedSerialNumber = null;
            FilterSerialNumberList = null;
            SelectedSerialNumberList.Clear();

            // These are the product's own SerialNumber objects, so flags set during an earlier
            // opening are cleared here.
            foreach (var data in SerialNumberList)
            {
                data.isSelected = false;
            }

            SendTrackNavigateAnlytics();
        }

        /// <summary>
        /// Filter predicate for SerialListCollectionView. Picked items are always hidden. With an
        /// empty or whitespace filter, every unpicked item shows. Otherwise an unpicked item shows
        /// if the filter is a case-insensitive substring of serial_number, imei_one or imei_two;
        /// for example, "ab" matches serial "XAB12".
        /// </summary>
        public bool Contains(object e)
        {
            var item = e as SerialNumber;
            if (string.IsNullOrWhiteSpace(FilterSerialNumberList) || FilterSerialNumberList.Length == 0)
            {
                return !item.isSelected;
            }
            else
            {
                var lowerCaseFilter = FilterSerialNumberList.ToLower();
                var lowerCaseSerial = item.serial_number.ToLower();
                if (!item.isSelected)
                {
                    if (lowerCaseSerial.ToLower().Contains(lowerCaseFilter))
                    {
                        return true;
                    }
                    else if (item.imei_one != null && item.imei_one.ToLower().Contains(lowerCaseFilter))
                    {
                        return true;
                    }
                    else
                    {
                        return item.imei_two != null && item.imei_two.ToLower().Contains(lowerCaseFilter);
                    }
                }
                return false;
            }
        }
        private void OnCancelAddSerial()
        {
            // Drops the picks but leaves the product's serial_numbers untouched, since the product
            // is not sent back on cancel.
            SelectedSerialNumberList.Clear();
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
    }
}
