/*
 * Handles table opening and buffet time limits for the restaurant dialog, and recovers when a
 * request to the main machine gets no answer in time. In the two parent modes and normal mode,
 * changes are saved through PauseSaleHelper, the list is reloaded, and the full list is broadcast
 * unless normal mode is on. In the two child modes, each change is instead wrapped by
 * GetPauseSaleDataForMQTT and published as a request. LastTopic and LastDataForMQTT are stored
 * before StartMQttimeout is called, so the timeout tick can report and resend that request.
 * OnUpdatePauseSaleAll applies incoming full-list updates on the UI thread.
 */
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using Prism.Events;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace solbeto.ViewModels
{
    public partial class RestaurantViewModel : Prism.Mvvm.BindableBase, IDialogAware
    {
        /// <summary>
        /// Each tick lowers remainingMqttTimeout by one until it reaches zero, and only then runs
        /// the failure path. The failure path relies on LastTopic and LastDataForMQTT having been
        /// set by whichever request started the timer.
        /// </summary>
        private async void TimeoutMqtt_Tick(object sender, EventArgs e)
        {
            if (remainingMqttTimeout > 0)
            {
                remainingMqttTimeout--;
            }
            else
            {
                _log.Information("Send Request Timeout => Topic = " + LastTopic + "\n");
                // The timer is stopped before any dialog is shown, so this failure path runs once
                // per timeout rather than on every later tick.
                StopMqttTimeout();
                HideLoading();
                // Any exception from building or sending these reports is swallowed, so the
                // user-facing handling below still runs.
                try
                {
                    string message = "Topic: " + LastTopic + ", Name: " + SolveNorettings.DeviceName + ", การเชื่อมต่อกับเครื่องหลักมีปัญหา";
                    string formatted = string.Format("{0}", message + "\nร้าน " + ShopSetting.name + "\nจาก OBLAREX-Windows v" + Utility.Instance.Version);
                    // The external notification goes out only in debug mode; the error log entry
                    // is written either way.
                    if (Utility.Instance.isDebugMode)
                    {
                        Utility.Instance.NotifyTelegramValneLix(formatted, TelegramChannel.OBLAREX_RESTAURANT, "");
                    }
                    _logError.Error(message);
                }
                catch (Exception)
                {

                }
                // A failed summary request leaves nothing usable on screen, so after the alert the
                // whole dialog closes with Cancel.
                if (LastTopic.Contains("summary/request"))
                {
                    await Utility.Instance.ShowAlertDialogAsync("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "", RESTAURANT_DIALOG_HOST, null);
                    this.RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
                }
                else if (LastTopic.Contains("get/order/request"))
                {
                    // A failed order fetch only shows a message and offers no resend.
                    ShowAlertMessage("การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "DialogConfirmErrorCommonTitle".Translate());
                }
                else
                {
                    // Every other topic offers a resend, which republishes the stored payload.
                    // Because LastDataForMQTT is reused as is, the resend carries the same ticket
                    // and transaction IDs as the first attempt.
                    Utility.Instance.ShowConfirmDialog("DialogConfirmErrorCommonTitle".Translate(), "การเชื่อมต่อกับเครื่องหลักมีปัญหา, กรุณาทำรายการใหม่อีกครั้ง", "ส่งอีกครั้ง", "ยกเลิก", RESTAURANT_DIALOG_HOST, (result) =>
                    {
                        if (result == true)
                        {
                            ShowLoading();
                            _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(LastDataForMQTT);
                            // The resend re-arms the timeout with the same count of 5 used by the
                            // original senders, so a second failure comes back to this handler.
                            StartMQttimeout(5);
                        }
                    });
                }
            }
        }

        private void OnUpdatePauseSaleAll(InfoResponseMQTTList<PauseSale> pauseSaleList)
        {
            // The work is marshalled onto the UI dispatcher because it closes popups, shows alerts
            // and rebinds lists.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // isSkipAction acts as a one-shot flag: when set, exactly one incoming update is
                // dropped and the flag is cleared.
                if (isSkipAction == true)
                {
                    isSkipAction = false;
                    return;
                }
                if (isOpenPopup == true)
                {
                    // This runs only while the detail popup is open, and it assumes
                    // SelectedPauseSale is non-null in that state.
                    int existingIndex = pauseSaleList.data.FindIndex(x => x._id.Equals(this.SelectedPauseSale._id));
                    if (existingIndex >= 0)
                    {
                        PauseSale pauseSale = pauseSaleList.data[existingIndex];
                        // product_list holds serialized text (new tables get "[]"), so this
                        // compares string lengths. An edit that leaves the text the same length
                        // does not close the popup.
                        if (pauseSale.product_list.Length != this.SelectedPauseSale.product_list.Length)
                        {
                            PauseSaleDetailPopup.IsOpen = false;
                            isOpenPopup = false;
                            ShowAlertMessage("มีการเปลี่ยนแปลงรายการอาหารในโต๊ะนี้ กรุณาตรวจสอบ", "แจ้งเตือน");
                        }
                    }
                }
                GetPauseSaleAll();
                // After the full list is rebuilt, the active group filter is applied again, except
                // for the pseudo-group whose _id is "all".
                if (SelectedPauseSaleGroup != null && !SelectedPauseSaleGroup._id.Equals("all"))
                {
                    OnSelectedPauseSaleGroup(SelectedPauseSaleGroup, true);
                }

                isSkipAction = false;
            });
        }

        /// <summary>
        /// Builds the request envelope for one pause sale, reduced to its lite form together with
        /// StaffData. The envelope always carries success = 1, and each call draws fresh ticket and
        /// transaction IDs.
        /// </summary>
        private InfoResponseMQTTList<PauseSaleMQTT> GetPauseSaleDataForMQTT(string topic, PauseSale pauseSale, List<int> from, List<int> to)
        {
            string ticketID = Utility.Instance.GetTicketID();
            PauseSaleMQTT pauseSaleMQTTLite = Utility.Instance.ConvertPauseSaleToPauseSaleLite(pauseSale, StaffData);
            InfoResponseMQTTList<PauseSaleMQTT> dataForMQTT = new InfoResponseMQTTList<PauseSaleMQTT>()
            {
                topic = topic,
                success = 1,
                platform = "windows",
                version = Utility.Instance.Version,
                device_name = SolveNorettings.DeviceName,
                ticket_id = ticketID,
                transaction_id = Utility.Instance.GetTransactionID(),
                data = new List<PauseSaleMQTT>()
                {
                    pauseSaleMQTTLite
                },
                from = from,
                to = to,
                dbname = SolveNorettings.DBName
            };
            return dataForMQTT;
        }

        /// <summary>
        /// A negative DefaultCustomerAmountPerTable skips the dialog and opens the table for 1
        /// person. Zero or more shows the numpad prefilled with that default.
        /// </summary>
        public void ShowChooseAmountPeople()
        {
            // open amount people dialog
            if (SolveNorettings.DefaultCustomerAmountPerTable >= 0)
            {
                DialogParameters para = new DialogParameters();
                para.Add("Title", "RestaurantTable".Translate() + " " + SelectedPauseSale.name);
                para.Add("NumpadType", NumpadType.CustomerAmount);
                para.Add("ValueNumpad", $"{SolveNorettings.DefaultCustomerAmountPerTable}");
                para.Add("isHidePriceLayout", true);
                _dialogService.ShowDialogSafe("NumpadView", para, r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        double ValueNumpad = r.Parameters.GetValue<double>("ValueNumpad");
                        // The entered value is clamped to 1..9999, so entering 0 still opens the
                        // table for one person. A cancelled numpad opens nothing.
                        int customer_amount = CalculateHelper.ClampToInt(ValueNumpad, 1, 9999);
                        this.CreateNewTable(customer_amount);
                    }
                });
            }
            else
            {
                CreateNewTable(1);
            }
        }

        /// <summary>
        /// Resets SelectedPauseSale into a fresh open table: empty product list, current
        /// timestamps, staff snapshots, and a discount_type of 1 when it was 0. Nothing happens
        /// when no table is selected.
        /// </summary>
        private async void CreateNewTable(int customerAmount)
        {
            if (SelectedPauseSale != null)
            {
                SelectedPauseSale.customer_amount = customerAmount;
                SelectedPauseSale.note = TemplatePauseSale.quick_note_one.value;
                SelectedPauseSale.product_list = "[]";

                SelectedPauseSale.createAt = Utility.Instance.GetDateTimeCurrent();
                SelectedPauseSale.timestamp = Utility.Instance.GetDateTimeCurrent();
                SelectedPauseSale.timestamp_android = Utility.Instance.GetDateTimeCurrentForAndroid();
                SelectedPauseSale.discount_type = SelectedPauseSale.discount_type == 0 ? 1 : SelectedPauseSale.discount_type;
                SelectedPauseSale.staff = Utility.Instance.SerializeObject(StaffData);
                SelectedPauseSale.actual_staff_detail = Utility.Instance.SerializeObject(SelectedActualStaff);
                // Service charge fields are filled only when a rate is configured.
                // service_charge_percent is the rate divided by 100, and the charge is switched
                // off when isExceptAtStore is set.
                if (SolveNorettings.ServiceChargeRate > 0)
                {
                    SelectedPauseSale.service_charge_percent = SolveNorettings.ServiceChargeRate / 100;
                    SelectedPauseSale.service_charge_rate = SolveNorettings.ServiceChargeRate;
                    SelectedPauseSale.before_service_charge = 0;
                    SelectedPauseSale.service_charge_total = 0;
                    SelectedPauseSale.is_use_service_charge = !SolveNorettings.isExceptAtStore;
                }

                // Parent and normal modes write locally; in that case the child-mode branch below
                // is skipped.
                if (isOBLAREXParentMode() || isPrivateParentMode() || isEnableNormalMode())
                {
                    // The record is upserted by table number, so reopening a table number
                    // overwrites the existing record instead of adding a second one.
                    await PauseSaleHelper.Instance.AddOrUpdateByTableNo(SelectedPauseSale);
                    if (!isEnableNormalMode())
                    {
                        var getAll = await PauseSaleHelper.Instance.GetAll();
                        List<PauseSale> pauseSaleList = getAll;
                        PublishPauseSaleAll(pauseSaleList);
                    }
                    // In the parent mode with a Dynamic e-menu QR type, the QR code is printed
                    // instead of opening the editor. The other parent mode and normal mode go
                    // straight to editing.
                    if (isOBLAREXParentMode() && this.EMenuQRCodeType.Equals("Dynamic"))
                    {
                        OnPrintImageQRCodeAsync();
                    }
                    else if (isPrivateParentMode() || isEnableNormalMode())
                    {
                        OnEditPauseSale();
                    }
                }
                else if (isOBLAREXChildMode() || isPrivateChildMode())
                {
                    ShowLoading();
                    // A clone is kept because SelectedPauseSale is cleared right after publishing.
                    // The clone is what gets written to the log.
                    LastSelectedPauseSale = solbeto.Helper.ObjectCopier.Clone(SelectedPauseSale);
                    // The topic is prefixed with the table number. from and to are sent empty.
                    var dataForMQTT = GetPauseSaleDataForMQTT($"{SelectedPauseSale.table_no}/manage/table/request", SelectedPauseSale, new List<int>(), new List<int>());
                    this.LastTopic = String.Format("{0}/manage/table/request", SelectedPauseSale.table_no);
                    this.LastDataForMQTT = dataForMQTT;
                    _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(dataForMQTT);
                    SelectedPauseSale = null;
                    StartMQttimeout(5);
                    WriteLogFiles(LastSelectedPauseSale, "manage/table/request");
                }
            }
        }

        /// <summary>
        /// Copies the chosen table's identity onto PauseSaleAdd and applies the default buffet
        /// limit.
        /// </summary>
        private async Task CreateNewTableWithOrder(PauseSale pauseSale, double valueNumpad)
        {
            // The double is formatted and then parsed as an int. A whole value such as 4 parses to
            // 4; a value whose text has a decimal part fails the parse and leaves amount_people at
            // 0.
            int.TryParse($"{valueNumpad}", out int amount_people);
            PauseSaleAdd.customer_amount = amount_people;

            PauseSaleAdd.buffetTableTimeLimit = SolveNorettings.DefaultBuffetTimeLimit;
            PauseSaleAdd.name = pauseSale.name;
            PauseSaleAdd.title = pauseSale.name;
            PauseSaleAdd.name_length = pauseSale.name_length;
            PauseSaleAdd.table_no = pauseSale.table_no;
            PauseSaleAdd.cash_register = pauseSale.cash_register;
            // The note is built from getHHmmLimitTime, which returns an empty string when
            // PauseSaleAdd.createAt is empty. The table label falls back to table_no when title is
            // null.
            Utility.Instance.extraNoteForRestBuffet = "\nจำกัดเวลาถึง: " + this.getHHmmLimitTime(PauseSaleAdd) + "\nโต๊ะ: " + (PauseSaleAdd.title ?? PauseSaleAdd.table_no.ToString());

            this.Title = "RestaurantTitle".Translate();
            this.ActionType = ActionPauseSaleType.None;

            if (this.isOBLAREXParentMode() || this.isPrivateParentMode() || this.isEnableNormalMode())
            {
                // The record is added, the list is re-read and rendered, and the print and
                // kitchen-display event is sent for the new order. The full-list broadcast follows
                // except in normal mode.
                await PauseSaleHelper.Instance.Add(PauseSaleAdd);
                WriteLogFiles(PauseSaleAdd, "add/pauseSale");
                var getAll = await PauseSaleHelper.Instance.GetAll();
                List<PauseSale> pauseSaleList = getAll;
                MapingRenderPauseSaleList(pauseSaleList);
                PublishPrintAndKitchenDisplayPauseSaleSentEvent(PauseSaleAdd);
                if (!isEnableNormalMode())
                {
                    PublishPauseSaleAll(pauseSaleList);
                }
                if (this.isOBLAREXParentMode() && this.EMenuQRCodeType.Equals("Dynamic"))
                {
                    // SelectedPauseSale is pointed at the new record so the QR print uses it.
                    this.SelectedPauseSale = PauseSaleAdd;
                    OnPrintImageQRCodeAsync();
                }
            }
            else if (this.isOBLAREXChildMode() || this.isPrivateChildMode())
            {
                ShowLoading();
                var dataForMQTT = GetPauseSaleDataForMQTT($"{PauseSaleAdd.table_no}/create/order/request", PauseSaleAdd, new List<int>(), new List<int>());
                this.LastTopic = String.Format("{0}/create/order/request", PauseSaleAdd.table_no);
                this.LastDataForMQTT = dataForMQTT;
                // LastDataForPrint is kept alongside the request, so the order can still be
                // printed after the asynchronous reply.
                this.LastDataForPrint = PauseSaleAdd;
                _ea.GetEvent<MQTTClientWithBodyRequestSentEvent>().Publish(dataForMQTT);
                StartMQttimeout(5);
                WriteLogFiles(PauseSaleAdd, "create/order/request");
            }

            // The analytics event is sent whichever mode branch ran, including when neither branch
            // matched.
            SendTrackAnlytics("SavePauseSale");
        }

        /// <summary>
        /// mode -1 subtracts minutes, 1 adds minutes and 0 restarts the clock. Any other value
        /// opens a plain quantity numpad with no title.
        /// </summary>
        private void OnEditTableTimeLimit(int mode = 1)
        {
            if (SelectedPauseSale != null)
            {
                DialogParameters para = new DialogParameters();
                if (mode == -1)
                {
                    para.Add("NumpadType", NumpadType.DecreaseTime);
                    para.Add("Title", "ลดเวลา (นาที) ให้กับ" + "RestaurantTable".Translate() + " " + SelectedPauseSale.name);
                }
                else if (mode == 1)
                {
                    para.Add("NumpadType", NumpadType.IncreaseTime);
                    para.Add("Title", "เพิ่มเวลา (นาที) ให้กับ" + "RestaurantTable".Translate() + " " + SelectedPauseSale.name);
                }
                else if (mode == 0)
                {
                    para.Add("NumpadType", NumpadType.SetTime);
                    para.Add("Title", "ให้เวลา (นาที) ให้กับ" + "RestaurantTable".Translate() + " " + SelectedPauseSale.name);
                }
                else
                {
                    para.Add("NumpadType", NumpadType.Qty);
                }
                para.Add("ValueNumpad", 0);
                para.Add("isHidePriceLayout", true);
                // Only the parent and normal modes act on the result; in child modes an OK result
                // changes nothing.
                _dialogService.ShowDialogSafe("NumpadView", para, async r =>
                {
                    if (r.Result == ButtonResult.OK)
                    {
                        double valueNumpad = r.Parameters.GetValue<double>("ValueNumpad");

                        if (this.isOBLAREXParentMode() || this.isPrivateParentMode() || this.isEnableNormalMode())
                        {
                            // Changes are applied to a clone, so SelectedPauseSale stays as it was
                            // until the list is reloaded from storage.
                            var tempPauseSale = solbeto.Helper.ObjectCopier.Clone(SelectedPauseSale);
                            if (mode == -1)
                            {
                                // Entered minutes are clamped to 0..9999 before use, and a
                                // decrease stops at zero. For example, 30 minutes left minus 45
                                // gives -15, which is stored as 0.
                                tempPauseSale.buffetTableTimeLimit -= CalculateHelper.ClampToInt(valueNumpad, 0, 9999);
                                if (tempPauseSale.buffetTableTimeLimit < 0)
                                {
                                    tempPauseSale.buffetTableTimeLimit = 0;
                                }
                            }
                            else if (mode == 1)
                            {
                                tempPauseSale.buffetTableTimeLimit += CalculateHelper.ClampToInt(valueNumpad, 0, 9999);
                            }
                            else if (mode == 0)
                            {
                                // "Set" restarts createAt at now but still adds to the existing
                                // limit. For example, a limit of 60 with 30 entered becomes 90
                                // minutes counted from now.
                                tempPauseSale.createAt = Utility.Instance.GetDateTimeCurrent();
                                tempPauseSale.buffetTableTimeLimit += CalculateHelper.ClampToInt(valueNumpad, 0, 9999);
                            }
                            else
                            {
                                // An unsupported mode is reported here, after the numpad was
                                // already shown, and nothing is saved.
                                await Utility.Instance.ShowAlertDialogAsync("Error".Translate(), "Time list adjustment is not valid", "", RESTAURANT_DIALOG_HOST);
                                return;
                            }

                            await PauseSaleHelper.Instance.UpdateByTableNo(tempPauseSale);
                            // The log entry records the table as it was before the change,
                            // together with the raw entered value.
                            WriteLogFiles(SelectedPauseSale, $"Add buffet time-limit/{valueNumpad}");
                            var getAll = await PauseSaleHelper.Instance.GetAll();
                            List<PauseSale> pauseSaleList = getAll;
                            MapingRenderPauseSaleList(pauseSaleList);
                            if (!isEnableNormalMode())
                            {
                                PublishPauseSaleAll(pauseSaleList);
                            }
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Returns the buffet end time, which is createAt plus buffetTableTimeLimit minutes.
        /// createAt is parsed with DateTime.Parse and its culture-dependent rules.
        /// </summary>
        private string getHHmmLimitTime(PauseSale pauseSale)
        {
            if (string.IsNullOrEmpty(pauseSale.createAt))
            {
                return "";
            }
            
            DateTime timeSale = DateTime.Parse(pauseSale.createAt.ToString());
            DateTime timeLimit = timeSale.AddMinutes(pauseSale.buffetTableTimeLimit);

            // When the end falls on today the result is time only; otherwise the date is included.
            // For example, a start at 23:30 with a 60-minute limit ends at 00:30 the next day and
            // is shown in the "dd/MM HH:mm" form.
            if (DateTime.Now.Date == timeLimit.Date)
            {
                return timeLimit.ToString("HH:mm");
            }
            return timeLimit.ToString("dd/MM HH:mm");
        }
    }
}
