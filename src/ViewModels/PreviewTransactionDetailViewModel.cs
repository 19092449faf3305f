/*
 * Backs a Prism dialog that shows a read-only preview of one past transaction. When the dialog
 * opens, OnDialogOpened reads the optional "Title" and "TransactionHistory" parameters. It has
 * ShopHelper prepare the order list for receipt display, then copies the buyer, staff, register,
 * shipping and order data into bindable properties. It also works out the VAT and rounding
 * figures, using a method chosen by the transaction's version code. Closing raises RequestClose
 * with a Cancel result, and every open sends one analytics navigation event.
 */
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.Helper;
using solbeto.Model;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Implementing IDialogAware lets Prism's dialog service pass parameters through OnDialogOpened
    /// and close the dialog when RequestClose is raised.
    /// </summary>
    public class PreviewTransactionDetailViewModel : BindableBase, IDialogAware
    {
        #region Properties

        private string _title = "";

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private TransactionHistory _transactionHistory;

        public TransactionHistory TransactionHistory
        {
            get => _transactionHistory;
            set => SetProperty(ref _transactionHistory, value);
        }

        /// <summary>
        /// Taken from the transaction's version_code. It picks the VAT and rounding path in
        /// OnDialogOpened: 2 or higher uses stored totals, and lower values recompute VAT.
        /// </summary>
        private int _calculateVersionCode;

        public int CalculateVersionCode
        {
            get => _calculateVersionCode;
            set => SetProperty(ref _calculateVersionCode, value);
        }

        private Member _member;

        public Member Member
        {
            get => _member;
            set => SetProperty(ref _member, value);
        }

        private Staff _staff;

        public Staff Staff
        {
            get => _staff;
            set => SetProperty(ref _staff, value);
        }

        private CashRegister _cashRegister;

        public CashRegister CashRegister
        {
            get => _cashRegister;
            set => SetProperty(ref _cashRegister, value);
        }

        private ReceiverInformation _receiverInfomation;

        public ReceiverInformation ReceiverInfomation
        {
            get => _receiverInfomation;
            set => SetProperty(ref _receiverInfomation, value);
        }

        private ShippingInfomationData _shippingInfomation;

        public ShippingInfomationData ShippingInfomation
        {
            get => _shippingInfomation;
            set => SetProperty(ref _shippingInfomation, value);
        }

        private List<Order> _orders;

        public List<Order> Orders
        {
            get => _orders;
            set => SetProperty(ref _orders, value);
        }

        /// <summary>
        /// Holds a percentage rather than a fraction, because OnDialogOpened multiplies tax_percent
        /// by 100, so 0.07 becomes 7.
        /// </summary>
        private double _vatPercent;

        public double VatPercent
        {
            get => _vatPercent;
            set => SetProperty(ref _vatPercent, value);
        }

        private double _vatValue;

        public double VatValue
        {
            get => _vatValue;
            set => SetProperty(ref _vatValue, value);
        }

        private double _roundingAmount;

        public double RoundingAmount
        {
            get => _roundingAmount;
            set => SetProperty(ref _roundingAmount, value);
        }

        public event Action<IDialogResult> RequestClose;

        private DelegateCommand _closeDialogCommand;

        /// <summary>
        /// The command is created on first access and the same instance is returned afterwards.
        /// </summary>
        public DelegateCommand CloseDialogCommand =>
            _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        private void ExecuteCloseDialogCommand()
        {
            // Cancel is the only result this dialog reports, and it passes no parameters back to
            // the caller.
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }

        private DelegateCommand _openLinkTrackingCommand;

        public DelegateCommand OpenLinkTrackingCommand =>
            _openLinkTrackingCommand ?? (_openLinkTrackingCommand = new DelegateCommand(ExecuteOpenLinkTrackingCommand));

        private void ExecuteOpenLinkTrackingCommand()
        {
            // The link is tracking_url with tracking_number appended directly and no separator, so
            // "…/track?no=" plus "AB123" opens "…/track?no=AB123". Nothing opens without shipping
            // data or with a blank tracking URL.
            if (ShippingInfomation != null && !string.IsNullOrWhiteSpace(ShippingInfomation.courier_selected.tracking_url))
            {
                solbeto.Helper.Utility.OpenUrl(ShippingInfomation.courier_selected.tracking_url +
                                                     ShippingInfomation.tracking_number);
            }
        }

        #endregion Attribute

        public PreviewTransactionDetailViewModel()
        {
        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("PreviewTransactionDetailView",
              new Dictionary<string, string> { { "EventAction", "Navigate" } }
            );
        }

        /// <summary>
        /// The dialog never blocks closing.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Logs the method name and the view model's type name each time the dialog opens.
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");

            // A missing key leaves the matching property at its current value, which is empty for
            // Title on a new instance.
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            if (parameters.ContainsKey("TransactionHistory"))
            {
                var transactionHistory = parameters.GetValue<TransactionHistory>("TransactionHistory");
                CalculateVersionCode = transactionHistory.version_code;
                var taxInclusive = transactionHistory.setting_shop_tax_inclusive;
                var order_price_rounding_rule = transactionHistory.order_price_rounding_rule;
                var order_price_rounding_rule_value = transactionHistory.order_price_rounding_rule_value;
                // Runs on the transaction's own order list before that list is assigned to Orders,
                // passing the rounding rule, ceiling status and tax-inclusive setting stored with
                // the transaction.
                ShopHelper.Instance.HandleUpdateOrderListForReceipt(transactionHistory.order_list, transactionHistory.buyer_detail, order_price_rounding_rule, order_price_rounding_rule_value, transactionHistory.ceiling_status, taxInclusive);
                TransactionHistory = transactionHistory;
                Member = TransactionHistory.buyer_detail;
                Staff = TransactionHistory.staff_detail;
                CashRegister = TransactionHistory.cash_register;
                // Without shipping information, both shipping properties keep their previous
                // values, so the tracking command does nothing on a new instance.
                if (TransactionHistory.shipping_information != null)
                {
                    ShippingInfomation = TransactionHistory.shipping_information;
                    ReceiverInfomation = TransactionHistory.shipping_information.receiver_information;
                }
                Orders = TransactionHistory.order_list;
                VatPercent = TransactionHistory.tax_percent * 100;
                if (CalculateVersionCode >= 2)
                {
                    VatValue = TransactionHistory.total_vat;
                    // A rounding_amount_exclude_vat of exactly zero counts as unset and falls back
                    // to rounding_amount. For example, 0 and 0.25 give 0.25, while 0.1 is used as
                    // is.
                    RoundingAmount = TransactionHistory.rounding_amount_exclude_vat == 0
                        ? TransactionHistory.rounding_amount
                        : TransactionHistory.rounding_amount_exclude_vat;
                }
                else
                {
                    // Older transactions have VAT recomputed from the subtotals and grand total,
                    // rounded to the shop currency's decimal places. VAT is 0 when register_vat is
                    // false.
                    var DecimalPlace = Utility.Instance.ShopCurrency.decimal_places;
                    VatValue = TransactionHistory.register_vat ? ShopHelper.Instance.GetVatForReceipt(TransactionHistory.sub_total_exclude_vat, TransactionHistory.sub_total, TransactionHistory.grand_total, DecimalPlace) : 0;
                    RoundingAmount = TransactionHistory.rounding_amount;
                }
            }

            // Sent on every open, even when no TransactionHistory parameter was supplied.
            SendTrackNavigateAnlytics();
        }
    }
}
