/*
 * Two small hooks: one sends a notification tagged with the shop's name, and one drives the
 * customer-facing display. WebviewLineNotificationHook passes the message, token and shop name on
 * to Utility.Instance.SendNotify, so setShopSetting should be called first. WindowsCustomerDisplay
 * reads the display settings, turns an order sent as JSON into a CurrentOrder, and picks which
 * CustomerDisplayHelper screen to show on the configured COM port.
 */
using System;
using System.Collections.Generic;
using Prism.Events;
using solbeto.Helper;

namespace solbeto.ViewModels
{
    public class WebviewLineNotificationHook
    {
        /// <summary>
        /// Stays null until setShopSetting is called, and notify then sends an empty shop name.
        /// </summary>
        Model.Shop ShopSetting;
        public WebviewLineNotificationHook()
        {
            
        }

        public void setShopSetting(Model.Shop shop)
        {
            ShopSetting = shop;
        }

        public void notify(string notificationName, string msg, string token)
        {
            // A null, empty or whitespace token means nothing is sent at all.
            if(string.IsNullOrWhiteSpace(token))
            {
                return;
            }
            var shopName = ShopSetting != null ? ShopSetting.name : "";
            Utility.Instance.SendNotify(notificationName,msg,token,shopName);
        }

    }
    public class WindowsCustomerDisplay
    {
        public WindowsCustomerDisplay()
        {
        }
        public void setDataCustomerDisplay(string data)
        {
            try
            {
                var solvenoretting = Utility.Instance.SolveNorettings;
                var comport = solvenoretting.PortCOMCustomerDisplay;
                var textline1 = solvenoretting.TextLineFirstCustomerDisplay;
                var textline2 = solvenoretting.TextLineSecondCustomerDisplay;
                var isEnableCustomerDisplays = solvenoretting.isEnableCustomerDisplay;
                var customerDisplayType = solvenoretting.CustomerDisplayType;
                
                // The display type setting is stored as the enum's integer value written as
                // decimal text, so only those two exact strings turn the display on.
                var isDotMatrix = customerDisplayType != null && customerDisplayType.Equals(((int)Model.Enum.CustomerDisplay.DotMatrix).ToString("D"));
                var isSevenSegment = customerDisplayType != null && customerDisplayType.Equals(((int)Model.Enum.CustomerDisplay.SevenSegment).ToString("D"));
                
                var isEnableCustomerDisplay = isEnableCustomerDisplays && customerDisplayType != null && (isDotMatrix || isSevenSegment);
                
                if(isEnableCustomerDisplay)
                {
                    
                    // Enum.Parse accepts the numeric text, so the setting string maps straight
                    // back to its enum member.
                    Model.Enum.CustomerDisplay customerDisplayTypeEnum = (Model.Enum.CustomerDisplay)Enum.Parse(typeof(Model.Enum.CustomerDisplay), customerDisplayType);
                    
                    // If the JSON gives a null object or a null order list, the next line throws
                    // and the catch below shows the error dialog.
                    Model.TmpCurrentOrder tmpCurrentOrder = Newtonsoft.Json.JsonConvert.DeserializeObject<Model.TmpCurrentOrder>(data);
                                        
                    if(tmpCurrentOrder.order.Count > 0)
                    {
                        // Keyed by product _id and kept in insertion order, so two lines with the
                        // same _id make Add throw, which lands in the catch.
                        System.Collections.Specialized.OrderedDictionary orders = new System.Collections.Specialized.OrderedDictionary();
                        foreach (Model.Product prod in tmpCurrentOrder.order)
                        {
                            orders.Add(prod._id, prod);
                        }
                        Model.CurrentOrder currentOrder = new Model.CurrentOrder{order = orders,tax = tmpCurrentOrder.tax, tax_percent = tmpCurrentOrder.tax_percent, discount = tmpCurrentOrder.discount, subtotal = tmpCurrentOrder.subtotal, grand_total = tmpCurrentOrder.grand_total, change = tmpCurrentOrder.change, paid = tmpCurrentOrder.paid, status = tmpCurrentOrder.status};
                        // An unknown status falls through to default, which resets the screen to
                        // the two configured text lines.
                        switch (currentOrder.status)
                        {
                            case "active":
                                CustomerDisplayHelper.SetDataCustomerDisplay(currentOrder,comport,customerDisplayTypeEnum);
                                break;
                            case "change":
                                CustomerDisplayHelper.SetTotalChangeCustomerDisplay(currentOrder,comport,customerDisplayTypeEnum);
                                break;
                            case "payment_success":
                            case "inactive":
                            default:
                                CustomerDisplayHelper.SetDefaultCustomerDisplay(textline1,textline2,comport,customerDisplayTypeEnum);
                                break;
                        }
                    }
                    else
                    {
                        // An empty order also shows the idle text rather than blank totals.
                        CustomerDisplayHelper.SetDefaultCustomerDisplay(textline1,textline2,comport,customerDisplayTypeEnum);
                    }
                }
            }
            catch (Exception ex)
            {
                // The dialog is queued on the UI dispatcher because this method may run off that
                // thread; when there is no current Application, the error is dropped without a
                // dialog.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    solbeto.Helper.Utility.Instance.ShowAlertDialogAsync(solbeto.Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"), ex.Message,"","RootDialogHost", null);
                }));
            }
        }
    }
}
