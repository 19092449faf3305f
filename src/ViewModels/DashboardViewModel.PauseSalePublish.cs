/*
 * Publishes the current paused-sale data over MQTT and applies the kiosk brand colour to the WPF
 * application resources. Publishing happens only in private or OBLAREX mode. It builds a full-list
 * payload and a summary payload that share one ID from Utility, then chooses topics by mode and
 * MQTT version flags.
 */
using Makaretu.Dns;
using MQTTnet.Protocol;
using Prism.Mvvm;
using Prism.Regions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using screens = System.Windows.Forms.Screen;
using solbeto.Helper;
using solbeto.Services;
using solbeto.Model;
using solbeto.Views;
namespace solbeto.ViewModels
{
    public partial class DashboardViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Both lists are fetched before any mode branch, so in OBLAREX mode the full list is
        /// loaded only to count its entries.
        /// </summary>
        async void MQTTPublishPauseSaleAll()
        {
            bool isPrivateMode = GetIsPrivateMode();
            bool isOBLAREXMode = GetIsOBLAREXMode();
            if (isPrivateMode || isOBLAREXMode)
            {
                string ticketId = Utility.Instance.GetTicketID();
                List<PauseSale> pauseSaleList = await PauseSaleHelper.Instance.GetAll();
                // This anonymous full-list payload is sent only on the old-version "order/all"
                // topic.
                var responseList = new { _id = "", success = 1, device_name = SolveNorettings.DeviceName, data = pauseSaleList, dbname = SolveNorettings.DBName, message = "", ticket_id = ticketId };
                List<PauseSaleForSummaryTopic> pauseSaleSummaryList = await PauseSaleHelper.Instance.GetSummaryAll();
                InfoResponseMQTTList<PauseSaleForSummaryTopic> response = new InfoResponseMQTTList<PauseSaleForSummaryTopic>
                {
                    _id = "",
                    success = 1,
                    platform = "windows",
                    version = Utility.Instance.Version,
                    device_name = SolveNorettings.DeviceName,
                    data = pauseSaleSummaryList,
                    dbname = SolveNorettings.DBName,
                    message = "",
                    ticket_id = ticketId
                };
                // If both modes are set, private mode wins and the OBLAREX branch is skipped.
                if (isPrivateMode)
                {
                    // The new and old version flags are checked independently, so both can
                    // publish, or neither; the totals below go out either way.
                    if (Utility.Instance.isMQTTNewVersion)
                        _restaurantService.PublishMessage("oblarex/v1/restaurant/summary/realtime", response, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                    if (Utility.Instance.isMQTTOldVersion)
                    {
                        _restaurantService.PublishMessage("oblarex/restaurant/summary/realtime", response, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                        // Unlike the summary topics, this one is published with ExactlyOnce
                        // quality of service.
                        _restaurantService.PublishMessage("oblarex/order/all", responseList, MqttQualityOfServiceLevel.ExactlyOnce, true, true);
                    }

                    // The total is the list count as a string, sent to both the v1 and unversioned
                    // topics; for example, three paused sales publish "3" to each.
                    _restaurantService.PublishMessage("oblarex/v1/restaurant/summary/total", $"{pauseSaleList.Count}", MqttQualityOfServiceLevel.AtLeastOnce, true, true);
                    _restaurantService.PublishMessage("oblarex/restaurant/summary/total", $"{pauseSaleList.Count}", MqttQualityOfServiceLevel.AtLeastOnce, true, true);
                }
                else if (isOBLAREXMode)
                {
                    // OBLAREX mode routes through OnMQTTPOSPOSRestaurantPublish instead of
                    // _restaurantService, and uses only the v1 topics.
                    OnMQTTPOSPOSRestaurantPublish("oblarex/v1/restaurant/summary/realtime", response, MqttQualityOfServiceLevel.AtLeastOnce, false, true);
                    OnMQTTPOSPOSRestaurantPublish("oblarex/v1/restaurant/summary/total", $"{pauseSaleList.Count}", MqttQualityOfServiceLevel.AtLeastOnce, true, true);
                }
            }
        }

        /// <summary>
        /// Nothing changes when the settings, extra settings, kiosk theme or brand colour is null
        /// or empty.
        /// </summary>
        void ApplyKioskThemeToResources()
        {
            try
            {
                var kioskTheme = SolveNorettings?.ExtraSettingsObj?.kioskTheme;
                if (kioskTheme != null && !string.IsNullOrEmpty(kioskTheme.BrandColor))
                {
                    // A string such as "#FF8800" converts to a colour, while an unparseable one
                    // throws and is handled below.
                    var brandColor = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(kioskTheme.BrandColor);
                    System.Windows.Application.Current.Resources["Primary"] = new System.Windows.Media.SolidColorBrush(brandColor);
                }
            }
            catch(Exception ex)
            {
                // Failures are logged and swallowed, so any existing "Primary" resource stays as
                // it was.
                _logError.Error(ex, "Error applying kiosk theme to resources");
            }
        }
    }
}
