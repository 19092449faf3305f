using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using solbeto.Model;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel
    {
        /// <summary>The cart of the sale being made: the order lines.</summary>
        public ObservableCollection<Product> CartList => OrderProductList;

        /// <summary>
        /// After the products are loaded, raises the out-of-stock notification, as a sale does,
        /// for each product whose stock is at or below zero: products with SKUs (stock kept per
        /// SKU) and unlimited-stock products are left out, and so is a product whose notification
        /// is already in the list. The new notifications are saved, sent to the client devices
        /// and shown.
        /// </summary>
        private async Task UpdateInventoryForLowStockNotification()
        {
            try
            {
                var products = BaseProductList?.ToList() ?? new List<Product>();
                var shown = MQTTNotificationList?.ToList() ?? new List<MQTTNotification>();
                var notifications = new List<MQTTNotification>();
                foreach (var product in products)
                {
                    if (product.attribute_status || product.unlimited_stock || product.stock > 0)
                    {
                        continue;
                    }
                    var subtitle = "รหัส:" + product.code + " ชื่อ:" + product.name;
                    if (shown.Any(item => "stock".Equals(item.category) && "outOfStock".Equals(item.subcategory) && subtitle.Equals(item.subtitle)))
                    {
                        continue;
                    }
                    notifications.Add(new MQTTNotification
                    {
                        id = Guid.NewGuid().ToString(),
                        ver = "1.0",
                        command = "noti",
                        category = "stock",
                        subcategory = "outOfStock",
                        title = "สต๊อกหมด",
                        subtitle = subtitle,
                        detail = "-",
                        timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                        read = false
                    });
                }

                if (notifications.Count > 0)
                {
                    await SaveAndSendNotificaionToClientDevice(notifications);
                    OnLoadNotification(notifications);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }
    }
}
