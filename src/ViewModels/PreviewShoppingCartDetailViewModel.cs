/*
 * Backs a dialog that shows a shopping cart's buyer, its order lines and the grand total.
 * OnDialogOpened reads the Title and ShoppingCart parameters, picks the buyer's name and phone,
 * and recalculates the orders through ShopHelper using the cart's shop and the global settings. It
 * then clears the edit flags on each order and computes GrandTotal from the updated orders.
 * Closing always reports Cancel.
 */
using Microsoft.AppCenter.Analytics;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Properties;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using solbeto.Extensions;

namespace solbeto.ViewModels
{
    public class PreviewShoppingCartDetailViewModel : BindableBase, IDialogAware
    {
        private string _title = "";
        private string _fullname = "";
        private string _tel = "";
        private ShoppingCart _shoppingCart;
        private List<Product> _orders;
        private double _grandTotal;
        private DelegateCommand _closeDialogCommand;
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string Fullname { get => _fullname; set => SetProperty(ref _fullname, value); }
        public string Tel { get => _tel; set => SetProperty(ref _tel, value); }
        public ShoppingCart ShoppingCart { get => _shoppingCart; set => SetProperty(ref _shoppingCart, value); }
        public List<Product> Orders { get => _orders; set => SetProperty(ref _orders, value); }
        public double GrandTotal { get => _grandTotal; set => SetProperty(ref _grandTotal, value); }
        /// <summary>
        /// Created the first time it is read and reused after that.
        /// </summary>
        public DelegateCommand CloseDialogCommand =>
           _closeDialogCommand ?? (_closeDialogCommand = new DelegateCommand(ExecuteCloseDialogCommand));

        private void ExecuteCloseDialogCommand()
        {
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        public PreviewShoppingCartDetailViewModel()
        {

        }

        private static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("PreviewShoppingCartDetailView", new System.Collections.Generic.Dictionary<string, string>() { { "EventAction", "Navigate" } });
        }

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {

        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information($"{MethodBase.GetCurrentMethod().Name} {GetType().Name}\n");
            // Every parameter is optional. Without ShoppingCart, the buyer fields keep their
            // initial empty strings and Orders stays unset.
            if (parameters.ContainsKey("Title"))
            {
                Title = parameters.GetValue<string>("Title");
            }
            if (parameters.ContainsKey("ShoppingCart"))
            {
                ShoppingCart = parameters.GetValue<ShoppingCart>("ShoppingCart");
                // A named buyer shows first and last name joined by a space. Otherwise a general
                // buyer gets a fixed Thai label with its own phone number, and a cart with neither
                // shows "-" for both fields.
                if (ShoppingCart.buyer != null)
                {
                    Fullname = ShoppingCart.buyer.firstname + " " + ShoppingCart.buyer.lastname;
                    Tel = ShoppingCart.buyer.phonenumber;
                }
                else if (ShoppingCart.general_buyer != null)
                {
                    Fullname = "ทั่วไป";
                    Tel = ShoppingCart.general_buyer.phonenumber;
                }
                else
                {
                    Fullname = "-";
                    Tel = "-";
                }
                // Orders is a new list built from the cart's order_list, and it is the list that
                // the recalculation and GrandTotal use.
                Orders = ShoppingCart.order_list.ToList();
                var shop = ShoppingCart.myshop;
                var solveNorettings = Utility.Instance.SolveNorettings;
                // Prices are treated as VAT-registered only when the shop registers VAT and its
                // product prices do not already include tax.
                var registerVat = shop.register_vat && !shop.product_tax_inclusive;
                ShopHelper.Instance.HandleUpdateOrderList(Orders, null, solveNorettings, shop, registerVat, new Dictionary<string, string>(), new Dictionary<string, List<RelationPriceProduct>>(), true);
                Orders.ForEach(order =>
                {
                    // Both edit flags are reset after recalculation, so every order reaches
                    // GrandTotal with them set to false.
                    order.is_update_price_order_lines = false;
                    order.status_edited_price = false;
                });
                GrandTotal = ShopHelper.Instance.GetTotalPriceIncludeDiscount(null, Orders, 0, 0D, ShoppingCart.myshop, false, new Dictionary<string, string>(), new Dictionary<string, List<RelationPriceProduct>>()).ToDouble();
            }
            // Runs whether or not a ShoppingCart was supplied.
            SendTrackNavigateAnlytics();
        }
    }
}
