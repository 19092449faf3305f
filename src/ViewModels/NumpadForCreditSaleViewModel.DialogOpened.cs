/*
 * Fills the credit-sale numpad dialog's state from the Prism dialog parameters when it opens, and
 * handles the answer of the EDC add-more dialog. OnDialogOpened first reads the shared settings
 * from Utility.Instance to pick the EDC provider and model. It then copies each optional parameter
 * into bindable properties and adds placeholder entries to the bank, online-payment and
 * bank-account pickers. It also merges the KBANK, KTC and Beam payment choices into one EDC option
 * list with a provider filter. It ends by resetting the entry fields, so those values replace
 * anything set earlier in the method; an exception thrown inside the try is logged and shown as an
 * alert. OnEDCAddMoreDialogResult either moves the amount typed on the EDC tab to the tab that
 * matches the chosen EDC type, or submits the payment.
 */
using Prism.Commands;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Constants;
using solbeto.Views;
using solbeto.Helper;
using solbeto.Model;
using solbeto.EDCLib.Model;
using solbeto.EDCLib.Model.Enum;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Dynamic;
using solbeto.Extensions;
using solbeto.EDCLib.Services;

namespace solbeto.ViewModels
{
    public partial class NumpadForCreditSaleViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Runs when the dialog opens. Most parameters are optional and checked with ContainsKey,
        /// so a missing key leaves that property as it was. The whole body is in one try, so the
        /// first failure stops every later step.
        /// </summary>
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{System.Reflection.MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            try
            {
                _log.Information($"Numpad Credit Dialog Opened.\n");
                LoadBeamMerchantIdAsync();
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }
                SolveNorettings = Utility.Instance.SolveNorettings;
                edcProvider = (EDCLib.Model.Enum.ProviderType)SolveNorettings.EDCProvider;
                // KBANK takes its model from the EDCModel setting, or 1 when that setting is
                // blank; any other provider gets its model from GetKTCEDCModel. A non-numeric
                // EDCModel makes int.Parse throw, which lands in the catch block below.
                edcModel = edcProvider == EDCLib.Model.Enum.ProviderType.KBANK
                    ? (EDCLib.Model.Enum.EDCModelType)(!string.IsNullOrWhiteSpace(SolveNorettings.EDCModel) ? int.Parse(SolveNorettings.EDCModel) : 1)
                    : GetKTCEDCModel();
                var ktcSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
                // EDC counts as enabled when either the general EDC flag is on or a KTC settings
                // object exists and is enabled.
                isEnableEDCFromSetting = SolveNorettings.isEnableEDC || (ktcSettings != null && ktcSettings.isEnabled);
                isEnableQRKbank = true;
                IsEDCGridLayout = SolveNorettings.ExtraSettingsObj.isEDCGridLayout;
                isPortraitDisplay = Utility.Instance.isPortraitDisplay();
                // The shop parameter supplies the currency and merchant id, plus the flags that
                // switch the bank transfer, online, card and food delivery payment options on or
                // off.
                if (parameters.ContainsKey("ShopSetting"))
                {
                    var setting = parameters.GetValue<Shop>("ShopSetting");
                    ShopSetting = setting;
                    ShopCurrency = setting.currency;
                    MerchantId = ShopSetting.merchant_id;
                    isBank = setting.on_tranfer;
                    isOnline = setting.on_online_pay;
                    isCard = setting.on_pay_card;
                    isFoodDelivery = setting.on_food_delivery;
                }
                if (parameters.ContainsKey("PackageBalance"))
                {
                    PackageBalance = parameters.GetValue<UserPackageBalancesData>("PackageBalance");
                }
                if (parameters.ContainsKey("ValueNumpad"))
                {
                    DisplayNumber = parameters.GetValue<string>("ValueNumpad");
                }
                if (parameters.ContainsKey("TotalPaid"))
                {
                    TotalPaid = parameters.GetValue<double>("TotalPaid");
                }
                if (parameters.ContainsKey("OrderProductList"))
                {
                    var products = parameters.GetValue<List<Product>>("OrderProductList");
                    OrderProductList = ObjectCopier.Clone(products);
                }
                // Read without a ContainsKey check, unlike the other parameters around it.
                isMultiplePay = parameters.GetValue<bool>("isMultiplePay");
                if (parameters.ContainsKey("SelectedMember"))
                {
                    SelectedMember = parameters.GetValue<Member>("SelectedMember");
                    // A member may be added only when none is selected and this is not a
                    // multiple-payment sale; this flag is set only when the SelectedMember key is
                    // present.
                    isAddMember = SelectedMember == null && !isMultiplePay;
                }
                NoteReceiptCount = 0;
                if (parameters.ContainsKey("NoteReceiptCount"))
                {
                    NoteReceiptCount = parameters.GetValue<int>("NoteReceiptCount");
                }
                if (parameters.ContainsKey("BankAccountList"))
                {
                    var banks = parameters.GetValue<List<BankAccount>>("BankAccountList");
                    // A null or empty list leaves both bank account lists untouched here; the
                    // branch further down then replaces them with a single placeholder account.
                    if (banks != null && banks.Count > 0)
                    {
                        BaseBankAccountList = new List<BankAccount>(banks);
                        BankAccountList = new ObservableCollection<BankAccount>(banks);
                    }
                }
                if (parameters.ContainsKey("OnlinePaymentList"))
                {
                    var onlinePaymentListExistsParam = ObjectCopier.Clone(parameters.GetValue<List<OnlinePayment>>("OnlinePaymentList"));
                    if (onlinePaymentListExistsParam != null && onlinePaymentListExistsParam.Count > 0)
                    {
                        // A placeholder with _id "-1" goes at index 0, so the first real online
                        // payment, when there is one, sits at index 1.
                        OnlinePayment Other = new OnlinePayment { _id = "-1", th_name = "เลือกประเภทจ่ายออนไลน์", name = "Other" };
                        onlinePaymentListExistsParam.Insert(0, Other);
                        OnlinePaymentList = new ObservableCollection<OnlinePayment>(onlinePaymentListExistsParam);
                    }
                    else
                    {
                        // With no online payments the list still holds the placeholder, so its
                        // count is 1 and the later selection step leaves SelectedOnlinePayment
                        // unset.
                        OnlinePaymentList = new ObservableCollection<OnlinePayment>();
                        OnlinePayment Other = new OnlinePayment { _id = "-1", th_name = "เลือกประเภทจ่ายออนไลน์", name = "Other" };
                        OnlinePaymentList.Insert(0, Other);
                    }
                }
                if (parameters.ContainsKey("isEDCConnected"))
                {
                    isEDCConnected = parameters.GetValue<bool>("isEDCConnected");
                }
                // Builds a single list of EDC choices from up to three providers. Each provider
                // adds only the payment types its own settings mark as supported, and a type that
                // no branch names is dropped.
                if (parameters.ContainsKey("EDCPaymentList"))
                {
                    var edcPaymentListExistsParam = parameters.GetValue<List<EDCPayment>>("EDCPaymentList");
                    var allOptions = new List<ExtraEDCPaymentOption>();

                    // Convert KBANK payment list
                    bool showKbank = SolveNorettings.isEnableEDC && EDCService.Instance.isOpen(EDCLib.Model.Enum.ProviderType.KBANK);
                    // KBANK options are added only when the general EDC flag is on and the EDC
                    // service reports the KBANK connection as open.
                    if (showKbank && edcPaymentListExistsParam != null && edcPaymentListExistsParam.Count > 0)
                    {
                        foreach (var option in edcPaymentListExistsParam)
                        {
                            bool isSupported = false;
                            if (option.type.Equals("credit_debit")) isSupported = SolveNorettings.isEDCSupportCreditDebit;
                            else if (option.type.Equals("promptpay")) isSupported = SolveNorettings.isEDCSupportThaiQRPromptPay;
                            else if (option.type.Equals("alipay")) isSupported = SolveNorettings.isEDCSupportAlipay;
                            else if (option.type.Equals("wechat_pay")) isSupported = SolveNorettings.isEDCSupportWeChatPay;
                            else if (option.type.Equals("qr_credit_card")) isSupported = SolveNorettings.isEDCSupportQRCredit;
                            if (isSupported)
                            {
                                // The label follows the current language code: English names when
                                // it is "en" (in any case), Thai names otherwise.
                                allOptions.Add(new ExtraEDCPaymentOption
                                {
                                    _id = option._id,
                                    name_th = option.name_th,
                                    name_en = option.name_en,
                                    image = option.image,
                                    type = option.type,
                                    provider = EDCLib.Model.Enum.ProviderType.KBANK,
                                    display_name = Utility.Instance.CurrentLanguageCode.ToLower() == "en" ? option.name_en : option.name_th
                                });
                            }
                        }
                    }

                    // Convert KTC payment list
                    ktcSettings = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
                    bool showKtc = ktcSettings != null && ktcSettings.isEnabled && EDCService.Instance.isOpen(EDCLib.Model.Enum.ProviderType.KTC);
                    // KTC uses the same parameter list as KBANK but checks support flags from its
                    // own settings. It has no flag for wechat_pay, so that type is never added for
                    // KTC.
                    if (showKtc && edcPaymentListExistsParam != null && edcPaymentListExistsParam.Count > 0)
                    {
                        foreach (var option in edcPaymentListExistsParam)
                        {
                            bool isSupported = false;
                            if (option.type.Equals("credit_debit")) isSupported = ktcSettings.supportCreditDebit;
                            else if (option.type.Equals("promptpay")) isSupported = ktcSettings.supportThaiQRPromptPay;
                            else if (option.type.Equals("alipay")) isSupported = ktcSettings.supportAlipay;
                            else if (option.type.Equals("qr_credit_card")) isSupported = ktcSettings.supportQRCredit;
                            if (isSupported)
                            {
                                allOptions.Add(new ExtraEDCPaymentOption
                                {
                                    _id = option._id + "_ktc",
                                    name_th = option.name_th,
                                    name_en = option.name_en,
                                    image = option.image,
                                    type = option.type,
                                    provider = EDCLib.Model.Enum.ProviderType.KTC,
                                    display_name = Utility.Instance.CurrentLanguageCode.ToLower() == "en" ? option.name_en : option.name_th
                                });
                            }
                        }
                    }

                    // Convert Beam Bolt payment list
                    var beamSettings = SolveNorettings.ExtraSettingsObj.beamEDCSettings;
                    // Beam options come from the fixed BeamChannels.All table rather than from the
                    // parameter, so they can appear even when the passed list is empty. That
                    // happens only while the EDCPaymentList key is present, the Beam settings are
                    // enabled and BeamBoltService reports ready.
                    bool showBeam = beamSettings != null && beamSettings.isEnabled && EDCLib.Services.BeamBoltService.Instance.IsReady;
                    if (showBeam)
                    {
                        foreach (var ch in EDCLib.Model.BeamChannels.All)
                        {
                            bool isSupported = false;
                            if (ch.Type.Equals("credit_debit")) isSupported = beamSettings.supportCreditDebit;
                            else if (ch.Type.Equals("promptpay")) isSupported = beamSettings.supportThaiQRPromptPay;
                            else if (ch.Type.Equals("wechat_pay")) isSupported = beamSettings.supportWeChatPay;
                            else if (ch.Type.Equals("truemoney")) isSupported = beamSettings.supportTrueMoney;
                            else if (ch.Type.Equals("linepay")) isSupported = beamSettings.supportLinePay;
                            else if (ch.Type.Equals("shopeepay")) isSupported = beamSettings.supportShopeePay;
                            else if (ch.Type.Equals("alipay")) isSupported = beamSettings.supportAlipay;
                            if (isSupported)
                            {
                                allOptions.Add(new ExtraEDCPaymentOption
                                {
                                    _id = ch.Type + "_beam",
                                    name_th = ch.NameTh,
                                    name_en = ch.NameEn,
                                    image = ch.Type,
                                    type = ch.Type,
                                    provider = EDCLib.Model.Enum.ProviderType.BEAM,
                                    display_name = Utility.Instance.CurrentLanguageCode.ToLower() == "en" ? ch.NameEn : ch.NameTh
                                });
                            }
                        }
                    }

                    // Append provider suffix for duplicate types
                    var duplicateTypes = allOptions
                        .GroupBy(x => x.type)
                        .Where(g => g.Count() > 1)
                        .Select(g => g.Key)
                        .ToList();
                    foreach (var opt in allOptions)
                    {
                        if (duplicateTypes.Contains(opt.type))
                        {
                            var providerLabel = opt.provider.ToString();
                            opt.display_name = Utility.Instance.CurrentLanguageCode.ToLower() == "en"
                                ? opt.name_en + " (" + providerLabel + ")"
                                : opt.name_th + " (" + providerLabel + ")";
                        }
                    }

                    // Keeps the full, unfiltered option set in its own list, separate from the
                    // collection bound to the view.
                    _allEDCPaymentOptions = new List<ExtraEDCPaymentOption>(allOptions);

                    // Build filter dropdown
                    var filterItems = new List<EDCProviderFilterItem>();
                    // The first filter entry has a null provider and the label "All"; the provider
                    // entries follow in the numeric order of the enum values.
                    filterItems.Add(new EDCProviderFilterItem(null, "All"));
                    var uniqueProviders = allOptions.Select(x => x.provider).Distinct().OrderBy(x => (int)x).ToList();
                    foreach (var provider in uniqueProviders)
                    {
                        filterItems.Add(new EDCProviderFilterItem(provider, provider.ToString()));
                    }
                    EDCProviderFilterList = new ObservableCollection<EDCProviderFilterItem>(filterItems);
                    SelectedEDCProviderFilter = filterItems[0];
                    // The filter is shown only when options come from at least two providers. With
                    // options from KBANK alone the list is just "All" and KBANK, and it stays
                    // hidden.
                    IsEDCProviderFilterVisible = uniqueProviders.Count > 1;

                    EDCPaymentList = new ObservableCollection<ExtraEDCPaymentOption>(allOptions);
                    // The first option is preselected; an empty list leaves SelectedEDCPayment
                    // null.
                    SelectedEDCPayment = allOptions.Count > 0 ? EDCPaymentList[0] : null;
                }
                if (parameters.ContainsKey("CreditCardList"))
                {
                    var cards = parameters.GetValue<List<CreditCard>>("CreditCardList");
                    if (cards != null && cards.Count > 0)
                    {
                        CreditCardList = new ObservableCollection<CreditCard>(cards);
                    }
                    else
                    {
                        CreditCardList = new ObservableCollection<CreditCard>();
                    }
                }
                if (parameters.ContainsKey("BankList"))
                {
                    var bankListExistsParam = ObjectCopier.Clone(parameters.GetValue<List<Bank>>("BankList"));
                    if (bankListExistsParam != null && bankListExistsParam.Count > 0)
                    {
                        // As with online payments, a placeholder bank with _id "-1" is always at
                        // index 0, even when the list is otherwise empty.
                        Bank AllBank = new Bank { _id = "-1", name_th = "เลือกธนาคาร", abbreviation = "default" };
                        bankListExistsParam.Insert(0, AllBank);
                        BankList = new ObservableCollection<Bank>(bankListExistsParam);
                    }
                    else
                    {
                        BankList = new ObservableCollection<Bank>();
                        Bank AllBank = new Bank { _id = "-1", name_th = "เลือกธนาคาร", abbreviation = "default" };
                        BankList.Insert(0, AllBank);
                    }
                }
                if (parameters.ContainsKey("FoodDeliveryList"))
                {
                    var foodDeliveries = parameters.GetValue<List<FoodDelivery>>("FoodDeliveryList");
                    if (foodDeliveries != null && foodDeliveries.Count > 0)
                    {
                        FoodDeliveryList = new ObservableCollection<FoodDelivery>(ObjectCopier.Clone(foodDeliveries));
                    }
                    else
                    {
                        FoodDeliveryList = new ObservableCollection<FoodDelivery>();
                    }
                    // The first food delivery entry is preselected whenever the list has any.
                    if (FoodDeliveryList.Count > 0)
                    {
                        SelectedFoodDelivery = FoodDeliveryList[0];
                    }
                }
                if (parameters.ContainsKey("isSellOnCredit"))
                {
                    isSellOnCredit = parameters.GetValue<bool>("isSellOnCredit");
                }
                if (parameters.ContainsKey("INV"))
                {
                    INV = parameters.GetValue<string>("INV");
                }
                // Hours run 0 to 23. The date comes from Utility's current time, while the hour
                // and minute are taken from the local clock and parsed from their two-digit text.
                HourList = new ObservableCollection<int>(Enumerable.Range(0, 24).ToList());
                MinuteList = new ObservableCollection<int>(Enumerable.Range(0, 61).ToList());
                SelectedDate = Utility.Instance.GetDateTimeCurrent();
                SelectedHour = int.Parse(DateTime.Now.ToString("HH"));
                SelectedMinute = int.Parse(DateTime.Now.ToString("mm"));
                SelectedBankAccount = null;
                BankType = "Transfer";
                // Prefers the account flagged is_default; when none is flagged, the first account
                // in the list is used.
                if (BankAccountList.Count > 0)
                {
                    var firstBankAccount = BankAccountList.Where(item => item.is_default).FirstOrDefault();
                    if (firstBankAccount != null)
                    {
                        SelectedBankAccount = firstBankAccount;
                    }
                    else
                    {
                        SelectedBankAccount = BankAccountList[0];
                    }
                    // SelectedPaymentType is reset to 0 only near the end of this method, so this
                    // check sees whatever value it held before the dialog opened. Because BankType
                    // was just set to "Transfer", the QR code is generated whenever that value is
                    // 1.
                    if (SelectedPaymentType == 1 && (BankType.Equals("QRCodePromtPay") || BankType.Equals("Transfer")))
                    {
                        HandleGenerateQRCodePromtPay();
                    }
                }
                else
                {
                    // With no bank accounts, a single account with _id "-1" is placed in both
                    // lists and selected. Its bank names carry a message in place of a real bank.
                    var bankAccounts = new List<BankAccount>();
                    bankAccounts.Add(new BankAccount
                    {
                        _id = "-1",
                        bank_id = new Bank
                        {
                            name_en = "คุณยังไม่ได้เพิ่มบัญชีธนาคาร",
                            name_th = "คุณยังไม่ได้เพิ่มบัญชีธนาคาร"
                        }
                    });
                    BaseBankAccountList = new List<BankAccount>(bankAccounts);
                    BankAccountList = new ObservableCollection<BankAccount>(bankAccounts);

                    SelectedBankAccount = BankAccountList[0];
                }
                if (CreditCardList.Count > 0)
                {
                    // Selects the card whose _id matches a fixed id; if none matches,
                    // SelectedCreditCard is left as it was.
                    var indexOf = CreditCardList.ToList().FindIndex(credit => credit._id.Equals("5bee990096726e4be0b9a13e"));
                    if (indexOf > -1)
                    {
                        SelectedCreditCard = CreditCardList[indexOf];
                    }
                }
                // A count above 1 means at least one real entry exists after the placeholder, and
                // index 1 is the first of them. The same holds for BankList below.
                if (OnlinePaymentList.Count > 1)
                {
                    SelectedOnlinePayment = OnlinePaymentList[1];
                }
                if (BankList.Count > 1)
                {
                    SelectedBank = BankList[1];
                }
                // These resets restore the entry fields to their starting values every time the
                // dialog opens, whatever the parameters carried.
                CardType = "Credit";
                EDCType = "Credit";
                LastFourDigits = "";
                TraceNumber = "";
                MemberType = "1";
                ValueNumpad = "0";
                tempNumber = 0;
                SelectedPaymentType = 0;
                isAddMoreView = false;
                EDCReferenceCode = "";
                EDCUniqueID = "";
                SendTrackNavigateAnlytics();
            }
            catch (Exception ex)
            {
                // The error is logged, then the alert is shown after a 300 ms wait, using the
                // exception's message as its text.
                _logError.Error(ex, ex.Message);
                await Task.Delay(300);
                ShowAlertDialog("DialogConfirmErrorCommonTitle".Translate(), ex.Message);
            }
        }


        /// <summary>
        /// Handles the result of the EDC add-more dialog. A boxed true switches to add-more mode;
        /// any string result submits the payment; any other value does nothing.
        /// </summary>
        private void OnEDCAddMoreDialogResult(object result)
        {
            // True only when the result is a boolean holding true.
            if ((result is bool && (bool)result) == true)
            {
                isAddMoreView = true;
                // For each known type, the amount typed on the EDC tab moves to the matching tab's
                // display and value fields, and both EDC fields go back to "0" before that tab
                // opens. For example, credit_debit with "500" on the EDC tab puts "500" on the
                // credit tab ("3") and leaves "0" on the EDC tab.
                if (SelectedEDCPayment.type.Equals("credit_debit"))
                {
                    DisplayCreditNumber = DisplayEDCNumber;
                    ValueCreditNumpad = ValueEDCNumpad;
                    DisplayEDCNumber = "0";
                    ValueEDCNumpad = "0";
                    OnSelectedTabs("3");
                }
                else if (SelectedEDCPayment.type.Equals("promptpay"))
                {
                    // PromptPay goes to the bank tab ("1") with BankType set to QR PromptPay, so
                    // the bank tab opens in QR mode rather than transfer.
                    DisplayBankNumber = DisplayEDCNumber;
                    ValueBankNumpad = ValueEDCNumpad;
                    DisplayEDCNumber = "0";
                    ValueEDCNumpad = "0";
                    BankType = "QRCodePromtPay";
                    OnSelectedTabs("1");
                }
                else if (SelectedEDCPayment.type.Equals("alipay"))
                {
                    // Alipay, WeChat Pay and QR credit card all move the amount to the online tab
                    // ("2"). Other types, such as Beam's truemoney, set isAddMoreView but move no
                    // amount and switch no tab.
                    DisplayOnlineNumber = DisplayEDCNumber;
                    ValueOnlineNumpad = ValueEDCNumpad;
                    DisplayEDCNumber = "0";
                    ValueEDCNumpad = "0";
                    OnSelectedTabs("2");
                }
                else if (SelectedEDCPayment.type.Equals("wechat_pay"))
                {
                    DisplayOnlineNumber = DisplayEDCNumber;
                    ValueOnlineNumpad = ValueEDCNumpad;
                    DisplayEDCNumber = "0";
                    ValueEDCNumpad = "0";
                    OnSelectedTabs("2");
                }
                else if (SelectedEDCPayment.type.Equals("qr_credit_card"))
                {
                    DisplayOnlineNumber = DisplayEDCNumber;
                    ValueOnlineNumpad = ValueEDCNumpad;
                    DisplayEDCNumber = "0";
                    ValueEDCNumpad = "0";
                    OnSelectedTabs("2");
                }
            }
            else if (result is string)
            {
                // A string result skips the add-more flow and submits the payment as it stands.
                OnSubmitPayment();
            }
        }
    }
}
