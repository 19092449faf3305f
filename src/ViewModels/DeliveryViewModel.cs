/*
 * Backs a Prism dialog where the user picks a courier for a transaction, enters a tracking number
 * and, optionally, a receiver address, then saves the shipping details. OnDialogOpened reads the
 * transaction from the dialog parameters, prefills ReceiverInformation from the buyer, resets the
 * courier state and starts LoadData. The address pickers cascade: setting a country, province or
 * district writes it into ReceiverInformation and, unless isInitializeData is set, clears the
 * lower levels and loads the next list. OnSaveCourier validates the address when one is requested,
 * posts an anonymous payload, reloads the transaction and closes the dialog with it. isLoading
 * brackets each repository call.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;

namespace solbeto.ViewModels
{
    public class DeliveryViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed with every alert shown from this view model.
        /// </summary>
        private const string DELIVERY_DIALOG_HOST = "DeliveryDialogHost";

        private bool _isLoading;
        private List<Courier> _couriers;
        private ObservableCollection<Courier> _courierTypes;
        private ObservableCollection<Courier> _messengerTypes;
        private ObservableCollection<Courier> _otherTypes;
        private Courier _selectedCourier;
        private double _totalWeight;
        private string _trackingNumber;
        private TransactionData _transaction;

        private bool _isAddReceiveInformation;
        /// <summary>
        /// True while LoadReceiveInfomation restores saved selections. While it is set, the
        /// Selected* setters only copy the value into ReceiverInformation; they neither clear child
        /// fields nor fetch child lists.
        /// </summary>
        private bool _isInitializeData;
        private bool _isShowProviceOther;
        private ReceiverInformation _receiverInformation;
        private List<Country> _countryList;
        private Country _selectedCountry;
        /// <summary>
        /// Country id compared with country._id. A match uses the province, district and
        /// sub-district pickers; any other id uses the free-text province_other field.
        /// </summary>
        private const string countryThai = "5a8e9be55e843e9239e91b76";
        private List<Province> _provinceList;
        private Province _selectedProvince;
        private List<District> _districtList;
        private District _selectedDistrict;
        private List<SubDistrict> _subDistrictList;
        private SubDistrict _selectedSubDistrict;
        private DelegateCommand<Courier> _selectedCourierCommand;
        private DelegateCommand _saveCourierCommand;

        /// <summary>
        /// Source of couriers, address lists and transaction updates; every load and save in this
        /// class goes through it.
        /// </summary>
        private readonly IShopsRepository _repository;
        private string _title = string.Empty;
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        public bool isLoading
        {
            get { return _isLoading; }
            set { SetProperty(ref _isLoading, value); }
        }

        public List<Courier> Couriers
        {
            get { return _couriers; }
            set { SetProperty(ref _couriers, value); }
        }

        public ObservableCollection<Courier> CourierTypes
        {
            get { return _courierTypes; }
            set { SetProperty(ref _courierTypes, value); }
        }

        public ObservableCollection<Courier> MessengerTypes
        {
            get { return _messengerTypes; }
            set { SetProperty(ref _messengerTypes, value); }
        }

        public ObservableCollection<Courier> OtherTypes
        {
            get { return _otherTypes; }
            set { SetProperty(ref _otherTypes, value); }
        }


        public Courier SelectedCourier
        {
            get { return _selectedCourier; }
            set { SetProperty(ref _selectedCourier, value); }
        }

        public double TotalWeight
        {
            get { return _totalWeight; }
            set { SetProperty(ref _totalWeight, value); }
        }


        public string TrackingNumber
        {
            get { return _trackingNumber; }
            set { SetProperty(ref _trackingNumber, value); }
        }


        public TransactionData Transaction
        {
            get { return _transaction; }
            set { SetProperty(ref _transaction, value); }
        }

        /// <summary>
        /// Each time this is set to true, the country and address lists are (re)loaded. Setting it
        /// to false keeps the entered address, but OnSaveCourier then leaves it out of the payload.
        /// </summary>
        public bool isAddReceiveInformation
        {
            get { return _isAddReceiveInformation; }
            set 
            { 
                SetProperty(ref _isAddReceiveInformation, value);
                if(value)
                    LoadReceiveInfomation();
            }
        }

        public bool isInitializeData
        {
            get { return _isInitializeData; }
            set { SetProperty(ref _isInitializeData, value); }
        }

        public bool isShowProviceOther
        {
            get { return _isShowProviceOther; }
            set { SetProperty(ref _isShowProviceOther, value); }
        }

        public ReceiverInformation ReceiverInformation
        {
            get { return _receiverInformation; }
            set { SetProperty(ref _receiverInformation, value); }
        }

        public List<Country> CountryList
        {
            get { return _countryList; }
            set { SetProperty(ref _countryList, value); }
        }

        public Country SelectedCountry
        {
            get { return _selectedCountry; }
            set
            {
                // The SetProperty result is ignored, so the cascade below runs even when the same
                // country is assigned again.
                SetProperty(ref _selectedCountry, value);
                if (value != null)
                {
                    ReceiverInformation.country = value;
                    // Only user changes reset province_other and reload provinces; during
                    // initialization the stored province_other is kept.
                    if (!isInitializeData)
                    {
                        ReceiverInformation.province_other = "";
                        LoadProvince(value);
                    }
                }

            }
        }

        public List<Province> ProvinceList
        {
            get { return _provinceList; }
            set { SetProperty(ref _provinceList, value); }
        }

        public Province SelectedProvince
        {
            get { return _selectedProvince; }
            set 
            {
                SetProperty(ref _selectedProvince, value);
                if (value != null)
                {
                    ReceiverInformation.province = value;
                    if (!isInitializeData)
                    {
                        // Clearing the lower levels stops a new province from pairing with an old
                        // district. VerifyAddressComboBox then fails for countryThai until both
                        // are picked again.
                        ReceiverInformation.district = null;
                        ReceiverInformation.sub_district = null;
                        LoadDistrict(value);
                    }
                }
            }
        }

        public List<District> DistrictList
        {
            get { return _districtList; }
            set { SetProperty(ref _districtList, value); }
        }

        public District SelectedDistrict
        {
            get { return _selectedDistrict; }
            set
            {
                SetProperty(ref _selectedDistrict, value);
                if (value != null)
                {
                    ReceiverInformation.district = value;
                    if (!isInitializeData)
                    {
                        ReceiverInformation.sub_district = null;
                        LoadSubDistrict(value);
                    }
                }
            }
        }

        public List<SubDistrict> SubDistrictList
        {
            get { return _subDistrictList; }
            set { SetProperty(ref _subDistrictList, value); }
        }

        public SubDistrict SelectedSubDistrict
        {
            get { return _selectedSubDistrict; }
            set
            {
                SetProperty(ref _selectedSubDistrict, value);
                if (value != null)
                    ReceiverInformation.sub_district = value;
            }
        }


        /// <summary>
        /// Lazily created; the view passes the tapped courier, and OnSelectedCourier toggles the
        /// selection.
        /// </summary>
        public DelegateCommand<Courier> SelectedCourierCommand =>
            _selectedCourierCommand ?? (_selectedCourierCommand = new DelegateCommand<Courier>(OnSelectedCourier));


        /// <summary>
        /// CanExecute is OnCanExcute, so Save stays disabled until a courier is selected. Anything
        /// that changes SelectedCourier must call RaiseCanExecuteChanged for the button to update.
        /// </summary>
        public DelegateCommand SaveCourierCommand =>
            _saveCourierCommand ?? (_saveCourierCommand = new DelegateCommand(OnSaveCourier, OnCanExcute));

        public DeliveryViewModel(IShopsRepository repository)
        {
            _repository = repository;
            Couriers = new List<Courier>();
            CourierTypes = new ObservableCollection<Courier>();
            MessengerTypes = new ObservableCollection<Courier>();
            OtherTypes = new ObservableCollection<Courier>();
            ReceiverInformation = new ReceiverInformation();
        }

        /// <summary>
        /// Fetches provinces for the chosen country and decides whether the free-text province
        /// field is shown. The list is assigned in both branches, so the picker always gets the
        /// fetched entries.
        /// </summary>
        private async void LoadProvince(Country country)
        {
            try
            {
                ShowLoading();
                var province = await this._repository.LoadProvinceByIdAsync(country._id);

                if (!country._id.Equals(countryThai))
                {
                    isShowProviceOther = true;
                    // Preselects the entry whose English name is "Other", or null if the list has
                    // none. It is written straight to ReceiverInformation rather than through
                    // SelectedProvince, so no district list is loaded.
                    ReceiverInformation.province = province.Where(provice => provice.PROVINCE_NAME_EN.Equals("Other")).FirstOrDefault();
                }
                else
                {
                    isShowProviceOther = false;
                }

                // A new list instance makes SetProperty raise change notification even when the
                // contents match the previous list.
                ProvinceList = new List<Province>(province);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                // The alert is not awaited; the exception message is shown as its body.
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DELIVERY_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Called from SelectedProvince on user changes only; it replaces DistrictList with the
        /// province's districts.
        /// </summary>
        private async void LoadDistrict(Province province)
        {
            try
            {
                ShowLoading();
                var data = await this._repository.LoadDistrictListAsync(province._id);
                DistrictList = new List<District>(data);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DELIVERY_DIALOG_HOST);
            }
        }


        /// <summary>
        /// Called from SelectedDistrict on user changes only; it replaces SubDistrictList with the
        /// district's sub-districts.
        /// </summary>
        private async void LoadSubDistrict(District district)
        {
            try
            {
                ShowLoading();
                var data = await this._repository.LoadSubDistrictByDistrictIdAsync(district._id);
                SubDistrictList = new List<SubDistrict>(data);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DELIVERY_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Save is allowed only with a courier selected; the address is checked later, inside
        /// OnSaveCourier.
        /// </summary>
        private bool OnCanExcute()
        {
            return SelectedCourier != null;
        }

        /// <summary>
        /// Fetches all couriers. Couriers keeps the raw list, and CourierTypes exposes the same
        /// items to the view.
        /// </summary>
        private async void LoadData()
        {
            try
            {
                ShowLoading();
                this.Couriers = await this._repository.LoadCourierListAsync();
                this.CourierTypes = new ObservableCollection<Courier>(this.Couriers);
                HideLoading();
            }
            catch (Exception ex)
            {
                HideLoading();
                // Unlike the other error paths, this one waits 300 ms after clearing isLoading
                // before the alert is shown.
                await Task.Delay(300);
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DELIVERY_DIALOG_HOST);
            }
        }

        /// <summary>
        /// Toggles the selection by _id. For example, with A selected: tapping B selects B, and
        /// tapping A again clears the selection, which disables Save.
        /// </summary>
        private void OnSelectedCourier(Courier courier)
        {
            if (SelectedCourier == null)
            {
                SelectedCourier = courier;
            }
            else if (!SelectedCourier._id.Equals(courier._id))
            {
                SelectedCourier = courier;
            }
            else
            {
                SelectedCourier = null;
            }

            SaveCourierCommand?.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// The address check runs only when isAddReceiveInformation is set. On failure the loading
        /// state is cleared, an alert is shown and nothing is sent.
        /// </summary>
        private async void OnSaveCourier()
        {
            try
            {
                ShowLoading();

                if (isAddReceiveInformation)
                {
                    if (!VerifyAddress())
                    {
                        HideLoading();
                        Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "กรุณากรอกที่อยู่ผู้รับให้ครบ", "", DELIVERY_DIALOG_HOST);
                        return;
                    }
                }

                // The two payload shapes differ only in receiver_information. total_weight is read
                // from Transaction, not from the TotalWeight property.
                object info = null;
                if (isAddReceiveInformation)
                {
                    info = new
                    {
                        courier = SelectedCourier,
                        delivery_no = TrackingNumber,
                        transaction = Transaction,
                        is_receiver_information = isAddReceiveInformation,
                        receiver_information = ReceiverInformation,
                        total_weight = Transaction.total_weight
                    };

                    SendTrackAnlytics("AutoFillReceiverAddress");
                }
                else
                {
                    info = new
                    {
                        courier = SelectedCourier,
                        delivery_no = TrackingNumber,
                        transaction = Transaction,
                        is_receiver_information = isAddReceiveInformation,
                        total_weight = Transaction.total_weight
                    };
                }

                // The update must finish before the reload below, so that the reload returns the
                // saved shipping info.
                await this._repository.UpdateShippingInfoOfTransactionAsync(info);

                // The reloaded copy goes into the dialog result under "Transaction", the same key
                // OnDialogOpened reads.
                var updateTransaction = await this._repository.LoadTransactionByIDAsync(Transaction._id);
                HideLoading();

                var parameter = new DialogParameters();
                parameter.Add("Transaction", updateTransaction);
                RequestClose?.Invoke(new DialogResult(ButtonResult.OK, parameter));

                // Sent after RequestClose; an exception thrown here still reaches the catch block
                // and shows an alert.
                SendTrackAnlytics("CourierType " + SelectedCourier.name);
            }
            catch (Exception ex)
            {
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DELIVERY_DIALOG_HOST);
            }
        }

        /// <summary>
        /// With no country the check fails. For countryThai, province, district and sub_district
        /// must all be set; for any other country, only a non-blank province_other is needed.
        /// </summary>
        private bool VerifyAddressComboBox()
        {
            if (ReceiverInformation.country != null)
            {
                if (ReceiverInformation.country._id.Equals(countryThai))
                {
                    return ReceiverInformation.province != null &&
                           ReceiverInformation.district != null &&
                           ReceiverInformation.sub_district != null;
                }
                else
                    return !string.IsNullOrWhiteSpace(ReceiverInformation.province_other);
            }

            return false;
        }

        /// <summary>
        /// Requires ReceiverInformation plus a non-blank name, address and zipcode, and the
        /// location check; phonenumber is not checked. Example: a countryThai address with province
        /// and district but no sub_district fails.
        /// </summary>
        private bool VerifyAddress()
        {
            return ReceiverInformation != null &&
                   !string.IsNullOrWhiteSpace(ReceiverInformation.name) &&
                   !string.IsNullOrWhiteSpace(ReceiverInformation.address) &&
                   VerifyAddressComboBox() &&
                   !string.IsNullOrWhiteSpace(ReceiverInformation.zipcode);
        }

        /// <summary>
        /// isLoading is bound by the view; every success and catch path that calls ShowLoading also
        /// calls HideLoading.
        /// </summary>
        private void ShowLoading()
        {
            isLoading = true;
        }

        private void HideLoading()
        {
            isLoading = false;
        }

        /// <summary>
        /// Every event is logged under "DeliveryView", with the action stored in the EventAction
        /// property.
        /// </summary>
        private static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("DeliveryView", new Dictionary<string, string> {
                { "EventAction", eventAction }
            });
        }

        /// <summary>
        /// Same event name as SendTrackAnlytics, with the fixed action "Navigate"; called on each
        /// dialog open.
        /// </summary>
        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("DeliveryView", new Dictionary<string, string> {
                { "EventAction", "Navigate" }
            });
        }

        /// <summary>
        /// Restores the saved address into the pickers. isInitializeData is set first so the
        /// Selected* setters do not clear fields or reload lists. Each child list is fetched before
        /// its parent selection is applied, so the following lookups can find their matches. The
        /// flag is reset on both the success and the error path.
        /// </summary>
        private async void LoadReceiveInfomation()
        {
            try
            {
                ShowLoading();
                isInitializeData = true;
                this.CountryList = await this._repository.LoadCountryAllAsync();
                // Provinces for countryThai are loaded up front, whatever country was saved.
                this.ProvinceList = await this._repository.LoadProvinceByIdAsync(countryThai);

                if (ReceiverInformation != null)
                {
                    if(ReceiverInformation.country != null)
                    {
                        // Shows the free-text province for any country id other than countryThai;
                        // the saved province below can override this.
                        isShowProviceOther = !ReceiverInformation.country._id.Equals(countryThai);
                        this.SelectedCountry = CountryList.Where(country => country._id.Equals(ReceiverInformation.country._id)).FirstOrDefault();
                    }
                    else
                    {
                        isShowProviceOther = false;
                        // With no saved country, countryThai is selected, which also writes it
                        // into ReceiverInformation.country.
                        this.SelectedCountry = CountryList.Where(country => country._id.Equals(countryThai)).FirstOrDefault();
                    }

                    if (ReceiverInformation.province != null)
                    {
                        this.DistrictList = await this._repository.LoadDistrictListAsync(ReceiverInformation.province._id);
                        // Matched by _id rather than by reference. If nothing matches, the
                        // selection becomes null and the setter leaves
                        // ReceiverInformation.province as it was.
                        this.SelectedProvince = ProvinceList.Where(province => province._id.Equals(ReceiverInformation.province._id)).FirstOrDefault();
                        // The final visibility follows the saved province: the text field is shown
                        // only when its English name is "Other".
                        isShowProviceOther = ReceiverInformation.province.PROVINCE_NAME_EN.Equals("Other");
                    }

                    if (ReceiverInformation.district != null)
                    {
                        this.SubDistrictList = await this._repository.LoadSubDistrictByDistrictIdAsync(ReceiverInformation.district._id);
                        this.SelectedDistrict = DistrictList.Where(district => district._id.Equals(ReceiverInformation.district._id)).FirstOrDefault();
                    }

                    if (ReceiverInformation.sub_district != null)
                    {
                        // SubDistrictList was filled above only if a district was saved; the
                        // sub-district is looked up in that list.
                        this.SelectedSubDistrict = SubDistrictList.Where(subDistrict => subDistrict._id.Equals(ReceiverInformation.sub_district._id)).FirstOrDefault();
                    }
                }

                isInitializeData = false;
                HideLoading();
            }
            catch (Exception ex)
            {
                isInitializeData = false;
                HideLoading();
                Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", DELIVERY_DIALOG_HOST);
            }
        }

        #region Implement IDialogAware
        /// <summary>
        /// Raised only by OnSaveCourier, with OK and the reloaded transaction.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        /// <summary>
        /// Closing is always allowed.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// When a Transaction parameter is present, ReceiverInformation is rebuilt from
        /// buyer_detail; without a buyer_detail, the earlier ReceiverInformation stays. The courier
        /// state is then reset on every open. LoadData is not awaited, so the collections fill
        /// after this method returns.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
            if (parameters.ContainsKey("Transaction"))
            {
                Transaction = parameters.GetValue<TransactionData>("Transaction");
                TotalWeight = Transaction.total_weight;
                if (Transaction.buyer_detail != null)
                {
                    // The receiver fields are read from the cloned member rather than from the
                    // transaction's buyer_detail directly.
                    Member member = ObjectCopier.Clone(Transaction.buyer_detail);
                    ReceiverInformation = new ReceiverInformation
                    {
                        name = ShopHelper.Instance.GetFullNameMember(member),
                        address = member.address,
                        country = member.country,
                        province = member.province,
                        province_other = member.province_other,
                        district = member.district,
                        sub_district = member.sub_district,
                        zipcode = member.zipcode,
                        phonenumber = member.phonenumber
                    };
                }
            }

            Couriers = new List<Courier>();
            CourierTypes = new ObservableCollection<Courier>();
            MessengerTypes = new ObservableCollection<Courier>();
            OtherTypes = new ObservableCollection<Courier>();
            SelectedCourier = null;
            TrackingNumber = null;
            LoadData();
            // Updates the Save button after SelectedCourier was cleared above.
            SaveCourierCommand?.RaiseCanExecuteChanged();
            SendTrackNavigateAnlytics();
        }


        #endregion
    }
}
