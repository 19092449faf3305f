/*
 * Prepares the sale numpad dialog each time it opens. It reads the EDC settings, copies dialog
 * parameters into bound properties, builds the bank, online-payment, card and delivery lists and
 * picks a default item in each. Only then does it select the starting tab, using the kiosk pay
 * mode or a passed tab index. The order matters: shop flags must be set before the dialog width is
 * computed, and lists must exist before defaults are picked. `rap` handles a result object, either
 * clearing the card fields and opening tab 8 or submitting the payment.
 */
using LibVLCSharp.Shared;
using Newtonsoft.Json;
using solbeto.Constants;
using solbeto.EDCLib;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Ioc;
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
using System.Threading.Tasks;
using System.Windows;
using SystemIO = System.IO;

namespace solbeto.ViewModels
{
    public partial class NumpadForSaleViewModel : BindableBase, IDialogAware
    {
        public async void OnDialogOpened(IDialogParameters parameters)
        {
            // Writes through the static Serilog logger, separately from the instance `_log` used
            // below.
            Serilog.Log.Information($"{MethodInfo.GetCurrentMethod().Name} {GetType().Name}\n");

            // Any exception in the setup below stops the remaining steps at that point and falls
            // through to the catch block, which shows an alert.
            try
            {
                _log.Information($"Numpad Dialog Opened.\n");
                // Takes the settings object from the Utility singleton; the EDC provider, model
                // and enable flags are all derived from it.
                SolveNorettings = Utility.Instance.SolveNorettings;
                edcProvider = (EDCLib.Model.Enum.ProviderType)SolveNorettings.EDCProvider;
                // For KBANK, a blank EDCModel gives model 1, and "3" parses to 3. A non-numeric
                // value makes int.Parse throw into the catch block. Every other provider takes its
                // model from GetKTCEDCModel.
                edcModel = edcProvider switch
                {
                    EDCLib.Model.Enum.ProviderType.KBANK => (EDCLib.Model.Enum.EDCModelType)(string.IsNullOrWhiteSpace(SolveNorettings.EDCModel) ? 1 : int.Parse(SolveNorettings.EDCModel)),
                    _ => (EDCLib.Model.Enum.EDCModelType)GetKTCEDCModel()
                };
                var providerConfig = SolveNorettings.ExtraSettingsObj.ktcEDCSettings;
                var beamConfig = SolveNorettings.ExtraSettingsObj.beamEDCSettings;
                // Since && binds tighter than ||, EDC counts as enabled if the global flag is set
                // or either provider config exists with isEnabled true. With the global flag false
                // and only beamConfig enabled, the result is still true.
                isEnableEDC = SolveNorettings.isEnableEDC || (providerConfig != null && providerConfig.isEnabled || beamConfig != null && beamConfig.isEnabled);
                IsEDCGridLayout = SolveNorettings.ExtraSettingsObj.isEDCGridLayout;

                // ShopSetting 
                if (parameters.ContainsKey("ShopSetting"))
                {
                    // These shop flags must be set before the isKioskMode block, because the
                    // dialog width there counts them.
                    ShopSetting = parameters.GetValue<Shop>("ShopSetting");
                    ShopCurrency = ShopSetting.currency;
                    MerchantId = ShopSetting.merchant_id;
                    isBank = ShopSetting.on_tranfer;
                    isOnline = ShopSetting.on_online_pay;
                    isCard = ShopSetting.on_pay_card;
                    isFoodDelivery = ShopSetting.on_food_delivery;
                }

                // StaffList 
                if (parameters.ContainsKey("StaffList"))
                {
                    StaffList = parameters.GetValue<List<Staff>>("StaffList");
                }


                // isKioskMode 
                if (parameters.ContainsKey("isKioskMode"))
                {
                    isKioskMode = parameters.GetValue<bool>("isKioskMode");
                    // The kiosk flag is passed on to BeamQr as well as being kept on this view
                    // model.
                    BeamQr.IsKiosk = isKioskMode;
                    isPortraitDisplay = Utility.Instance.isPortraitDisplay();
                    MinHeightDialog = 500;

                    if (!isKioskMode)
                    {
                        // Four tabs are always counted, plus one for each enabled optional method.
                        // With bank, card and delivery on but online off, that is 4+1+0+1+1 = 7
                        // tabs, and 7*70 = 490, so the width stays at the 490 minimum. With all
                        // four on, it is 8*70 = 560.
                        var tabCount = ((4 + Convert.ToInt32(isBank)) + Convert.ToInt32(isOnline) + Convert.ToInt32(isCard) + Convert.ToInt32(isFoodDelivery));
                        WidthDialog = Math.Max(490, (tabCount * 70));
                    }
                }

                if (parameters.ContainsKey("isOfflineMode"))
                {
                    isOfflineMode = parameters.GetValue<bool>("isOfflineMode");
                }

                if (!isOfflineMode)
                {
                    // Starts loading the Beam merchant id without awaiting it, so the rest of the
                    // setup goes on at once. Offline mode skips the load.
                    _ = LoadBeamMerchantIdAsync();
                }
                //Permission
                Permission = PermissionHelper.Instance.permission;


                //Title
                if (parameters.ContainsKey("Title"))
                {
                    Title = parameters.GetValue<string>("Title");
                }

                //TableName
                if (parameters.ContainsKey("TableName"))
                {
                    string tableName = parameters.GetValue<string>("TableName");
                    // Appends to whatever Title holds now. With Title "Payment" and table "5", the
                    // result is "Payment - " plus the translated word for Table, then " 5".
                    Title = $"{Title} - {StringExtenstions.Translate("Table")} {tableName}";
                }

                //PackageBalances
                if (parameters.ContainsKey("PackageBalance"))
                {
                    PackageBalance = parameters.GetValue<UserPackageBalancesData>("PackageBalance");
                }


                //isEnableAvoidVat
                isEnableAvoidVat = parameters.GetValue<bool>("isEnableAvoidVat");

                // ValueNumpad 
                if (parameters.ContainsKey("ValueNumpad"))
                {
                    DisplayNumber = parameters.GetValue<string>("ValueNumpad");
                }


                // NetTotal 
                if (parameters.ContainsKey("NetTotal"))
                {
                    NetTotal = parameters.GetValue<double>("NetTotal");
                }

                // RoundingAmount 
                if (parameters.ContainsKey("RoundingAmount"))
                {
                    RoundingAmount = parameters.GetValue<double>("RoundingAmount");
                }

                // SelectedMember 
                if (parameters.ContainsKey("SelectedMember"))
                {
                    SelectedMember = parameters.GetValue<Member>("SelectedMember");
                    // isAddMember is true only when the member parameter was passed as null.
                    isAddMember = SelectedMember == null ? true : false;
                }

                // Reset to zero first so that the count is 0 whenever the key is missing.
                NoteReceiptCount = 0;
                // NoteReceiptCount 
                if (parameters.ContainsKey("NoteReceiptCount"))
                {
                    NoteReceiptCount = parameters.GetValue<int>("NoteReceiptCount");
                }


                //BankAccountList 
                if (parameters.ContainsKey("BankAccountList"))
                {
                    var bankAccountList = parameters.GetValue<List<BankAccount>>("BankAccountList");
                    if (bankAccountList != null && bankAccountList.Count > 0)
                    {
                        // The base list and the observable list are two separate collections
                        // filled from the same items. An empty or null parameter leaves both
                        // untouched here, and the else branch further down then fills them.
                        BaseBankAccountList = new List<BankAccount>(bankAccountList);
                        BankAccountList = new ObservableCollection<BankAccount>(bankAccountList);

                    }

                }

                //OnlinePaymentList 
                if (parameters.ContainsKey("OnlinePaymentList"))
                {
                    var onlinePaymentList = parameters.GetValue<List<OnlinePayment>>("OnlinePaymentList");
                    if (onlinePaymentList != null && onlinePaymentList.Count > 0)
                    {
                        OnlinePaymentList = new ObservableCollection<OnlinePayment>(ObjectCopier.Clone(onlinePaymentList));
                    }
                    else
                    {
                        OnlinePaymentList = new ObservableCollection<OnlinePayment>();
                    }
                    // A placeholder with _id "-1" always sits at index 0. This is why the default
                    // selection below uses index 1, the first real entry, and only when Count > 1.
                    OnlinePaymentList.Insert(0, new OnlinePayment { _id = "-1", th_name = "เลือกประเภทจ่ายออนไลน์", name = "Other" });
                }
                //isEDCConnected 
                if (parameters.ContainsKey("isEDCConnected"))
                {
                    isEDCConnected = parameters.GetValue<bool>("isEDCConnected");
                }

                //EDCPaymentList 
                if (parameters.ContainsKey("EDCPaymentList"))
                {
                    // Store the EDC payment source list
                    _edcPaymentSourceList = parameters.GetValue<List<EDCPayment>>("EDCPaymentList");
                    // Records that the key was present even if the list itself is null.
                    // BuildEDCPaymentOptions then works from this stored source.
                    _isEDCPaymentListProvided = true;

                    // Build EDC payment options
                    BuildEDCPaymentOptions();
                }


                //CreditCardList 
                if (parameters.ContainsKey("CreditCardList"))
                {
                    var creditCardList = parameters.GetValue<List<CreditCard>>("CreditCardList");
                    if (creditCardList != null && creditCardList.Count > 0)
                    {
                        CreditCardList = new ObservableCollection<CreditCard>(creditCardList);
                    }
                    else
                    {
                        CreditCardList = new ObservableCollection<CreditCard>();
                    }
                }

                //BankList 
                if (parameters.ContainsKey("BankList"))
                {
                    var bankList = parameters.GetValue<List<Bank>>("BankList");
                    if (bankList != null && bankList.Count > 0)
                    {
                        BankList = new ObservableCollection<Bank>(ObjectCopier.Clone(bankList));
                    }
                    else
                    {
                        BankList = new ObservableCollection<Bank>();
                    }
                    // As with online payments, a placeholder with _id "-1" takes index 0, so the
                    // default SelectedBank further down is index 1.
                    BankList.Insert(0, new Bank { _id = "-1", name_th = "เลือกธนาคาร", abbreviation = "default" });
                }


                //FoodDeliveryList 
                if (parameters.ContainsKey("FoodDeliveryList"))
                {
                    var foodDelList = parameters.GetValue<List<FoodDelivery>>("FoodDeliveryList");
                    if (foodDelList != null && foodDelList.Count > 0)
                    {
                        FoodDeliveryList = new ObservableCollection<FoodDelivery>(ObjectCopier.Clone(foodDelList));
                    }
                    else
                    {
                        FoodDeliveryList = new ObservableCollection<FoodDelivery>();
                    }


                    // The first item flagged is_default_food_delivery wins. If none is flagged,
                    // the first item is used, and an empty list leaves SelectedFoodDelivery
                    // unchanged.
                    if (FoodDeliveryList.Count > 0)
                    {
                        var findDefault = FoodDeliveryList.Where(item => item.is_default_food_delivery).FirstOrDefault();
                        if (findDefault != null)
                        {
                            SelectedFoodDelivery = findDefault;
                        }
                        else
                        {
                            SelectedFoodDelivery = FoodDeliveryList[0];
                        }

                    }

                }

                //isSellOnCredit 
                if (parameters.ContainsKey("isSellOnCredit"))
                {
                    isSellOnCredit = parameters.GetValue<bool>("isSellOnCredit");
                }


                //OrderProductList 
                if (parameters.ContainsKey("OrderProductList"))
                {
                    var product = parameters.GetValue<List<Product>>("OrderProductList");
                    OrderProductList = ObjectCopier.Clone(product);
                }

                // Offers hours 0 to 23 and minutes 0 to 59 for choosing the payment time.
                HourList = new ObservableCollection<int>(Enumerable.Range(0, 24).ToList());
                MinuteList = new ObservableCollection<int>(Enumerable.Range(0, 60).ToList());

                SelectedDate = Utility.Instance.GetDateTimeCurrent();
                // Hour and minute come from the local clock via DateTime.Now, while the date comes
                // from Utility.GetDateTimeCurrent.
                SelectedHour = int.Parse(DateTime.Now.ToString("HH"));
                SelectedMinute = int.Parse(DateTime.Now.ToString("mm"));
                // Clears the earlier selections before the defaults are chosen again below.
                SelectedBankAccount = null;
                SelectedOnlinePayment = null;
                SelectedBank = null;
                if (BankList.Count > 1)
                {
                    SelectedBank = BankList[1];
                }


                // BankType is set to "Transfer" just before the QR check below, so within this
                // method that check depends only on SelectedPaymentType being 1.
                BankType = "Transfer";
                if (BankAccountList.Count > 0)
                {
                    // The first account flagged is_default is preferred; otherwise the first
                    // account is used.
                    var findDefault = BankAccountList.Where(item => item.is_default).FirstOrDefault();
                    if (findDefault != null)
                    {
                        SelectedBankAccount = findDefault;
                    }
                    else
                    {
                        SelectedBankAccount = BankAccountList[0];
                    }

                    if (SelectedPaymentType == 1)
                    {
                        if (BankType.Equals("QRCodePromtPay") || BankType.Equals("Transfer"))
                        {
                            HandleGenerateQRCodePromtPay();
                        }
                    }
                }
                else
                {
                    // With no accounts, one placeholder account with _id "-1" fills both lists, so
                    // SelectedBankAccount is never left null.
                    var tempAccounts = new List<BankAccount>();
                    tempAccounts.Add(new BankAccount { _id = "-1", bank_id = new Bank { name_en = "คุณยังไม่ได้เพิ่มบัญชีธนาคาร", name_th = "คุณยังไม่ได้เพิ่มบัญชีธนาคาร" } });

                    BaseBankAccountList = new List<BankAccount>(tempAccounts);
                    BankAccountList = new ObservableCollection<BankAccount>(tempAccounts);

                    SelectedBankAccount = BankAccountList[0];
                }
                if (OnlinePaymentList.Count > 1)
                {
                    SelectedOnlinePayment = OnlinePaymentList[1];
                }
                if (CreditCardList.Count > 0)
                {
                    // Selects the card whose _id matches this fixed id. If no card matches,
                    // FindIndex returns -1 and SelectedCreditCard keeps its current value.
                    int defaultIdx = CreditCardList.ToList().FindIndex(credit => credit._id.Equals("5bee990096726e4be0b9a13e"));
                    if (defaultIdx > -1)
                    {
                        SelectedCreditCard = CreditCardList[defaultIdx];
                    }
                }

                // Resets the type choices and entry fields so that a reopened dialog starts clean.
                CardType = "Credit";
                EDCType = "Credit";
                LastFourDigits = "";
                TraceNumber = "";
                MemberType = "1";
                MultiplePayType = "1";
                ValueNumpad = "0";
                tempNumber = 0;
                isAddMoreView = false;
                EDCReferenceCode = "";
                EdcUniqueID = "";

                // Handle Kiosk mode selectedNumpadIndex
                if (isKioskMode)
                {
                    if (parameters.ContainsKey("KioskPayWith"))
                    {
                        var kioskPayWith = parameters.GetValue<string>("KioskPayWith");
                        // kioskPayWith is compared with Equals on the value itself, so a null
                        // parameter value throws into the catch block.
                        if (kioskPayWith.Equals("PayAtKioskManually"))
                        {
                            OnSelectedTabs("0");

                            // Check if open cash counter automatically
                            if (Utility.Instance.IsCashMachinePaymentOnly())
                            {
                                // Waits 200 ms after selecting tab 0, then opens the cash counter,
                                // but only when cash-machine payment is the sole option.
                                await Task.Delay(200);
                                OnOpenCashCounter();
                            }
                        }
                        else if (kioskPayWith.Equals("EDC"))
                        {
                            // The EDC path sets SelectedPaymentType to 6 before switching to tab
                            // 6. The OnlinePayment path sets type 2 after switching to tab 2.
                            SelectedPaymentType = 6;
                            OnSelectedTabs("6");
                        }
                        else if (kioskPayWith.Equals("QRCode"))
                        {
                            OnSelectedTabs("1");
                            BankType = "QRCodeKbank";
                        }
                        else if (kioskPayWith.Equals("QRCodeBeam"))
                        {
                            // Unlike the call near the top, this load is awaited, so it finishes
                            // before tab 1 is selected with the Beam QR type.
                            await LoadBeamMerchantIdAsync();
                            OnSelectedTabs("1");
                            BankType = "QRCodeBeam";
                        }
                        else if (kioskPayWith.Equals("PromptPay"))
                        {
                            OnSelectedTabs("1");
                            BankType = "QRCodePromtPay";
                        }
                        else if (kioskPayWith.Equals("OnlinePayment"))
                        {
                            OnSelectedTabs("2");
                            SelectedPaymentType = 2;
                        }
                        else
                        {
                            // Any unrecognised KioskPayWith value falls back to tab 1 with the
                            // KBank QR type.
                            OnSelectedTabs("1");
                            BankType = "QRCodeKbank";
                        }
                    }
                }
                else if (parameters.ContainsKey("currentNumpadIndex"))
                {
                    // Outside kiosk mode, the dialog reopens on the tab index it was given, and
                    // otherwise starts on tab 0.
                    int currentNumpadIndex = parameters.GetValue<int>("currentNumpadIndex");
                    OnSelectedTabs($"{currentNumpadIndex}");
                }
                else
                {
                    OnSelectedTabs("0");
                }
                // A WPF pack URI pointing to the exchange-rate icon embedded as a resource.
                ExchangeRateImage = $"pack://application:,,,/OBLAREX;component/Images/ic_exchange_rate.png";

                // Analytics are sent only if every step above finished without throwing.
                SendTrackNavigateAnlytics();


            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
                // Waits 300 ms before showing the translated error title along with the raw
                // exception message.
                await Task.Delay(300);
                ShowAlertDialog(Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message);
            }
        }

        /// <summary>
        /// Four lowercase wallet type keys, held in a static read-only array shared by all
        /// instances.
        /// </summary>
        private static readonly string[] EDC_QR_WALLET_TYPES = { "promptpay", "alipay", "wechat_pay", "qr_credit_card" };

        /// <summary>
        /// Handles a result object. Boolean true clears the card entry fields (last four digits,
        /// trace, reference, approval code and note) and moves to tab 8. Any string submits the
        /// payment with a null argument. False, null or any other type does nothing.
        /// </summary>
        private void rap(object result)
        {
            if (result is bool
               && (bool)result)
            {
                LastFourDigits = "";
                TraceNumber = "";
                ReferenceNumber = "";
                ApprovalCode = "";
                Note = "";
                OnSelectedTabs("8");
            }
            else if (result is string)
            {
                OnSubmitPayment(null);
            }
        }

    }
}
