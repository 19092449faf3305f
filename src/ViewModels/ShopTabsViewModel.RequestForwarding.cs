/*
 * Receives MQTT requests about tables, orders, payments and printing and hands each one to a
 * matching Receive or HandleReceive method along with the request topic. Every handler first logs
 * the request, then copies the payload from PauseSaleMQTT to PauseSale with a JSON round trip. The
 * table and order handlers also convert the first entry against the staff, member, product and
 * topping lists. When that conversion fails, they show a mismatch alert and send the same text to
 * the requesting client instead of forwarding. Exceptions are written to _logError and are not
 * rethrown.
 */
using Newtonsoft.Json;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Net.Http;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Interop;
using System.Drawing.Printing;
using static System.Resources.ResXFileRef;
using System.Threading.Tasks;
using solbeto.Views;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Turns the first lite pause sale into a full PauseSale and passes a one-entry copy of the
        /// payload to ReceiveManageTable. On a product mismatch it warns locally and notifies the
        /// sending client instead. Unlike the order handlers below, it converts with fresh empty
        /// product and topping lists rather than BaseProductList and ToppingList.
        /// </summary>
        private void HandleManageTableRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                // The log call has its own try with an empty catch, so a request that cannot be
                // serialized for the log is still handled. The same pattern opens every handler
                // below.
                _log.Information(JsonConvert.SerializeObject(request)+"}\n");
            }
            catch(Exception ex)
            {

            }

            try
            {
                // With null data the ?. yields null and the lifted comparison is false, so null
                // and empty data both skip the work silently. A null payload throws here instead
                // and ends in the outer catch.
                if (
                    request.payload.data?.Count() > 0
                    )
                {

                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    PauseSaleMQTT pause = request.payload.data[0];
                    // The JSON round trip retypes the payload from PauseSaleMQTT to PauseSale and
                    // gives infoResponse its own objects, so the later change to
                    // request.payload.data does not reach it. Only fields whose JSON names match
                    // the PauseSale shape carry over.
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy
                    // Only the first data entry is converted; any later entries are dropped when
                    // data is replaced below. A null pauses marks failure, and productConflicts
                    // then supplies the items named in the alert.
                    var (pauses, productConflicts) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pause, this.StaffList, this.MemberList, new List<Product>(), new List<ProductTopping>());
                    if (pauses == null)
                    {
                        //can't sale this product LOL not correct on data
                        WriteLogFiles(infoResponse, request.topic);

                        // Builds a one-based numbered list of conflict names, one per line. For
                        // example, conflicts named "Tea" and "Cake" give "1. Tea\n2. Cake\n". A
                        // null productConflicts would make Select throw, ending in the outer
                        // catch.
                        var tem = productConflicts.Select((value, index) => new { value, index }).Aggregate("", (sum, item) => sum + string.Format("{0}. {1}", item.index + 1, item.value.name) + "\n");
                        // The result of this call is not awaited, so the broadcast and return
                        // below go ahead without waiting for the dialog.
                        Utility.Instance.ShowAlertDialogWithForegroundAsync(
                          "DialogConfirmErrorCommonTitle".Translate(),
                          "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem,
                          "",
                          "RootDialogHost");
                        // The same text goes back only to the client that sent the request,
                        // addressed by request.client_id, so that device also sees which items do
                        // not match.
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = request.client_id, message = "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem });
                        // Returning here means ReceiveManageTable is never called for a request
                        // that failed conversion. The copied payload is only written out by
                        // WriteLogFiles.
                        return;
                    }

                    // infoResponseMQTT is the same object as request.payload, so this empties the
                    // request's own data list. infoResponse then carries exactly one converted
                    // PauseSale.
                    infoResponseMQTT.data = new List<PauseSaleMQTT>();
                    infoResponse.data = new List<PauseSale>() { pauses};

                    ReceiveManageTable(infoResponse, request.topic);

                }
            }
            catch (Exception ex)
            {
                // Any exception from the copy, the conversion or ReceiveManageTable is logged here
                // and swallowed, so the caller never sees it.
                _logError.Error(ex, ex.Message);

            }

        }

        /// <summary>
        /// Same flow as HandleManageTableRequest, but the converted order goes to ReceiveOrderAdd.
        /// </summary>
        private void HandleCreateOrderRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                if (
                        request.payload.data?.Count() > 0
                     )
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    PauseSaleMQTT pause = request.payload.data[0];
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy
                    // Here conversion checks against the loaded BaseProductList and ToppingList,
                    // so items that conversion cannot match to them come back in productConflicts.
                    var (pauses, productConflicts) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pause, this.StaffList, this.MemberList, this.BaseProductList, this.ToppingList);
                    if (pauses == null)
                    {
                        //can't sale this product LOL not correct on data
                        WriteLogFiles(infoResponse, request.topic);

                        var tem = productConflicts.Select((value, index) => new { value, index }).Aggregate("", (sum, item) => sum + string.Format("{0}. {1}", item.index + 1, item.value.name) + "\n");
                        Utility.Instance.ShowAlertDialogWithForegroundAsync(
                          "DialogConfirmErrorCommonTitle".Translate(),
                          "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem,
                          "",
                          "RootDialogHost");
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = request.client_id, message = "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem });
                        return;
                    }

                    infoResponseMQTT.data = new List<PauseSaleMQTT>();
                    // Only the single converted entry is forwarded, even when the request carried
                    // several.
                    infoResponse.data = new List<PauseSale>() { pauses };
                    ReceiveOrderAdd(infoResponse, request.topic);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Same flow as HandleCreateOrderRequest, with the same product and topping lists, ending
        /// in ReceiveOrderUpdateItem.
        /// </summary>
        private void HandleUpdateOrderItemRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                if (
                        request.payload.data?.Count() > 0
                     )
                {

                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    PauseSaleMQTT pause = request.payload.data[0];
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy
                    var (pauses, productConflicts) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pause, this.StaffList, this.MemberList, this.BaseProductList, this.ToppingList);
                    if (pauses == null)
                    {
                        //can't sale this product LOL not correct on data
                        WriteLogFiles(infoResponse, request.topic);

                        var tem = productConflicts.Select((value, index) => new { value, index }).Aggregate("", (sum, item) => sum + string.Format("{0}. {1}", item.index + 1, item.value.name) + "\n");
                        Utility.Instance.ShowAlertDialogWithForegroundAsync(
                          "DialogConfirmErrorCommonTitle".Translate(),
                          "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem,
                          "",
                          "RootDialogHost");
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = request.client_id, message = "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem });
                        return;
                    }

                    infoResponseMQTT.data = new List<PauseSaleMQTT>();
                    infoResponse.data = new List<PauseSale>() { pauses};
                    ReceiveOrderUpdateItem( infoResponse,request.topic);
                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }

        /// <summary>
        /// Same flow as HandleCreateOrderRequest, ending in ReceiveOrderUpdateAll with the one
        /// converted entry.
        /// </summary>
        private void HandleUpdateOrderAllRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch(Exception ex)
            {

            }
            try
            {
                if (
                        request.payload.data?.Count() > 0
                     )
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    PauseSaleMQTT pause = request.payload.data[0];
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy
                    var (pauses, productConflicts) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pause, this.StaffList, this.MemberList, this.BaseProductList, this.ToppingList);
                    if (pauses == null)
                    {
                        //can't sale this product LOL not correct on data
                        WriteLogFiles(infoResponse, request.topic);

                        var tem = productConflicts.Select((value, index) => new { value, index }).Aggregate("", (sum, item) => sum + string.Format("{0}. {1}", item.index + 1, item.value.name) + "\n");
                        Utility.Instance.ShowAlertDialogWithForegroundAsync(
                          "DialogConfirmErrorCommonTitle".Translate(),
                          "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem,
                          "",
                          "RootDialogHost");
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = request.client_id, message = "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem });
                        return;
                    }

                    infoResponseMQTT.data = new List<PauseSaleMQTT>();
                    infoResponse.data = new List<PauseSale>() { pauses};
                    ReceiveOrderUpdateAll(infoResponse,request.topic);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }

        /// <summary>
        /// Same flow as HandleCreateOrderRequest, ending in ReceiveOrderDelete. A mismatch
        /// therefore blocks the delete as well as the alert path.
        /// </summary>
        private void HandleRemoveTableRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {

                if (
                        request.payload.data?.Count() > 0
                     )
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    PauseSaleMQTT pause = request.payload.data[0];
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy
                    var (pauses, productConflicts) = Utility.Instance.ConvertPauseSaleLiteToPauseSale(pause, this.StaffList, this.MemberList, this.BaseProductList, this.ToppingList);
                    if (pauses == null)
                    {
                        //can't sale this product LOL not correct on data
                        WriteLogFiles(infoResponse, request.topic);

                        var tem = productConflicts.Select((value, index) => new { value, index }).Aggregate("", (sum, item) => sum + string.Format("{0}. {1}", item.index + 1, item.value.name) + "\n");
                        Utility.Instance.ShowAlertDialogWithForegroundAsync(
                          "DialogConfirmErrorCommonTitle".Translate(),
                          "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem,
                          "",
                          "RootDialogHost");
                        _ea.GetEvent<MQTTSettingsSendBroadcastByIDSentEvent>().Publish(new MqttBroadCast() { id = request.client_id, message = "สินค้าในระบบไม่ตรงกัน กรุณา \"รีเฟรช\" ข้อมูลทุกอุปกรณ์ที่เชื่อมต่อ\nรายการที่ไม่ตรง:\n" + tem });
                        return;
                    }

                    infoResponseMQTT.data = new List<PauseSaleMQTT>();
                    infoResponse.data = new List<PauseSale>() { pauses};
                    ReceiveOrderDelete(infoResponse,request.topic);
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }

        }

        /// <summary>
        /// Forwards a merge request to ReceiveTableMerge with no data check and no product
        /// conversion.
        /// </summary>
        private void HandleMergeAllRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
                try
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    // Data is cleared before the copy, so infoResponse reaches ReceiveTableMerge
                    // with an empty data list and only the other payload fields.
                    infoResponseMQTT.data = new List<PauseSaleMQTT>();
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy
                    ReceiveTableMerge(infoResponse, request.topic);


                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);

                }
        }
    
        /// <summary>
        /// Unlike the merge handler, this keeps the payload data and forwards every entry
        /// unconverted to ReceiveTableMove.
        /// </summary>
        private void HandleMoveAllRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
                try
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    // The copy goes through Utility.Instance's own SerializeObject and
                    // DeserializeObject rather than JsonConvert as in the other handlers.
                    InfoResponseMQTTList<PauseSale> infoResponse = Utility.Instance.DeserializeObject<InfoResponseMQTTList<PauseSale>>(Utility.Instance.SerializeObject(infoResponseMQTT)); //DeepCopy
                    ReceiveTableMove(infoResponse, request.topic);

                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);

                }
        }

        /// <summary>
        /// Forwards every data entry, unconverted, to HandleReceiveTableMoveSplit.
        /// </summary>
        private void HandleMoveSplitRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                // Any() throws on null data rather than skipping, so a request without data ends
                // in the catch below. Empty data just does nothing.
                if (request.payload.data.Any())
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT));
                    HandleReceiveTableMoveSplit(infoResponse, request.topic);
                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }

        /// <summary>
        /// Passes the whole payload to ReceiveOrderUpdateStock with no data check and no
        /// conversion, together with the parsed table number.
        /// </summary>
        private void HandlePaymentAllRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT));

                // int.Parse throws on a null or non-numeric table_no; ReceiveOrderUpdateStock is
                // then not called, and the error is only logged. For example, "12" passes 12,
                // while "A1" throws a FormatException.
                ReceiveOrderUpdateStock(infoResponse, int.Parse(request.table_no),request.topic);

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);
            }
        }

        /// <summary>
        /// Same shape as HandleMoveSplitRequest: null data throws into the catch, empty data is
        /// ignored, and every entry goes to HandleReceivePaymentSplit.
        /// </summary>
        private void HandlePaymentSplitRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                if (request.payload.data.Any())
                {
                    InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                    InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT));

                    HandleReceivePaymentSplit(infoResponse, request.topic);
                }

            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }

        /// <summary>
        /// The kitchen print and both invoice handlers share one shape. Each clears data, copies
        /// the remaining payload, and forwards it with the parsed table number.
        /// </summary>
        private void HandlePrintKitchenRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                //remove all changes from restaurant
                InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                // Clearing data before the copy means ReceiveOrderPrint gets only the payload's
                // other fields and the table number, never the lines sent with the request.
                infoResponseMQTT.data = new List<PauseSaleMQTT>();
                InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy

                // A table_no that int.Parse cannot read stops the print here, and the error is
                // only logged.
                ReceiveOrderPrint(infoResponse, int.Parse(request.table_no), request.topic);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }

        /// <summary>
        /// Prints each TicketMessage in the payload through PrintTicketMessageAsync on the WPF
        /// dispatcher thread.
        /// </summary>
        private void HandlePrintKitchenNoteRequest(MQTTTRequest<TicketMessage> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }

            // The async lambda becomes an async void Action, so Invoke returns to the caller at
            // the first await rather than after all tickets are printed. Errors raised after that
            // point are caught by the inner try, not by the caller.
            Application.Current.Dispatcher.Invoke(new Action(async () =>
            {
                try
                {
                    InfoResponseMQTTList<TicketMessage> infoResponseMQTT = request.payload;
                    // A null data list makes the foreach throw, which the inner catch logs without
                    // printing anything.
                    foreach (var item in request.payload.data)
                    {
                        // Each ticket is printed before the next one is set.
                        await PrintTicketMessageAsync(item);
                    }
                }
                catch (Exception ex)
                {
                    _logError.Error(ex, ex.Message);

                }
            }));

        }

        /// <summary>
        /// Same shape as HandlePrintKitchenRequest, but it calls ReceivePrintInvoice with the
        /// parsed table number.
        /// </summary>
        private void HandlePrintInvoiceRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                //remove all changes from restaurant
                InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                // As in the kitchen print, the payload's data list is emptied in place before the
                // copy is taken.
                infoResponseMQTT.data = new List<PauseSaleMQTT>();
                InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy

                ReceivePrintInvoice(infoResponse, int.Parse(request.table_no), request.topic);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }
        /// <summary>
        /// Same shape as HandlePrintInvoiceRequest, but it forwards to ReceivePrintSubTableInvoice.
        /// </summary>
        private void HandlePrintSubTableInvoiceRequest(MQTTTRequest<PauseSaleMQTT> request)
        {
            try
            {
                _log.Information(JsonConvert.SerializeObject(request) + "}\n");
            }
            catch (Exception ex)
            {

            }
            try
            {
                //remove all changes from restaurant
                InfoResponseMQTTList<PauseSaleMQTT> infoResponseMQTT = request.payload;
                infoResponseMQTT.data = new List<PauseSaleMQTT>();
                InfoResponseMQTTList<PauseSale> infoResponse = JsonConvert.DeserializeObject<InfoResponseMQTTList<PauseSale>>(JsonConvert.SerializeObject(infoResponseMQTT)); //DeepCopy

                // A table_no that cannot be parsed throws before this call, and the error is only
                // logged below.
                ReceivePrintSubTableInvoice(infoResponse, int.Parse(request.table_no), request.topic);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, ex.Message);

            }
        }

    }
}
