/*
 * Reads balance and status from two kinds of cash-machine boxes over HTTP, builds a
 * restaurant-settings snapshot for a client, and packages local logs and database files into zips
 * sent to Telegram. Each box call builds its own short-lived HttpClient from the configuration's
 * host, paths, timeout and extra headers. Each call turns transport and HTTP failures into a value
 * (an envelope message, an error object or null), so callers check the result instead of catching.
 * The debug upload copies files into temporary folders, zips them, sends both zips, shows a result
 * dialog, then deletes everything it created. Two instance fields carry state between calls:
 * `_debounceCts` for the debouncer and `_isSendingDebugFile` as the upload's re-entry guard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Extensions;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// Reads the Tiger Stand Alone cash machine balance envelope from the box (GET host + get_balances_path
        /// with a locally-constructed JWT). Honours config.timeout and config.header and uses the handler from
        /// GetSelfSignClientHandler. Request failures are returned in the envelope's message rather than
        /// surfaced as exceptions.
        /// </summary>
        public async Task<CashInventoryEnvelope_tigerstandalone> CashBox_GetBalance_tigerstandalone(CashMachineConfiguration config)
        {
            // Credentials are checked before any network work because the bearer token is built
            // from both values; missing either one yields an envelope whose data stays null and
            // whose message explains why.
            if (string.IsNullOrWhiteSpace(config.client_id) || string.IsNullOrWhiteSpace(config.client_secret))
            {
                return new CashInventoryEnvelope_tigerstandalone
                {
                    message = "client_id / client_secret are not configured"
                };
            }

            try
            {
                // The client and its handler are disposed at the end of every call, so no
                // connection state carries over between balance reads.
                using (var client = new System.Net.Http.HttpClient(GetSelfSignClientHandler()))
                {
                    // Unlike `NewCauleyClient`, there is no fallback here: a timeout of zero
                    // seconds is rejected by the HttpClient.Timeout setter, and that exception
                    // lands in the catch below as the envelope message.
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    if (config.header != null)
                    {
                        foreach (var x in config.header)
                        {
                            // Extra headers from the configuration are added before Authorization
                            // is set, so the bearer value always comes from the freshly built JWT.
                            client.DefaultRequestHeaders.Add(x.key, x.value);
                        }
                    }

                    // A new token is created on every call, with no message digest because a GET
                    // carries no body.
                    var jwt = TigerStandAloneAuth.CreateJwt(config.client_id, config.client_secret, messageDigest: null);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

                    var url = config.host + config.get_balances_path;
                    using (var response = await client.GetAsync(url))
                    using (var content = response.Content)
                    {
                        var txt = await content.ReadAsStringAsync();
                        // An empty body or a literal "null" deserializes to null, so a blank
                        // envelope takes its place and the status check below still runs.
                        var envelope = JsonConvert.DeserializeObject<CashInventoryEnvelope_tigerstandalone>(txt) ?? new CashInventoryEnvelope_tigerstandalone();
                        // The status code is recorded only when the box sent neither data nor its
                        // own message, so a device-supplied message is never overwritten; for
                        // example a bare 503 reply becomes message "HTTP 503".
                        if (envelope.data == null && string.IsNullOrWhiteSpace(envelope.message))
                        {
                            envelope.message = string.Format("HTTP {0}", (int)response.StatusCode);
                        }
                        return envelope;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including timeouts, unreachable hosts and malformed JSON, comes
                // back as an envelope holding only the exception text.
                return new CashInventoryEnvelope_tigerstandalone { message = ex.Message };
            }
        }

        /// <summary>
        /// GET host + get_status_path + "/change_status". Returns the device's change status when it answers
        /// with HTTP 2xx, or null on connection / HTTP failure / timeout. Honours config.timeout + config.header
        /// and uses the handler from GetSelfSignClientHandler.
        /// </summary>
        public async Task<bool?> CashBox_GetChangeStatus_tigerstandalone(CashMachineConfiguration config)
        {
            // The result has three states: true or false from the device's data field, and null
            // for every failure, so callers must treat null as "unknown" rather than as false.
            try
            {
                using (var client = new System.Net.Http.HttpClient(GetSelfSignClientHandler()))
                {
                    client.Timeout = TimeSpan.FromSeconds(config.timeout);
                    if (config.header != null)
                    {
                        foreach (var x in config.header)
                        {
                            client.DefaultRequestHeaders.Add(x.key, x.value);
                        }
                    }

                    var jwt = TigerStandAloneAuth.CreateJwt(config.client_id, config.client_secret, messageDigest: null);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);

                    // The "/change_status" suffix is appended to the status path, so
                    // `get_status_path` must not end with a slash or the URL gets a double one.
                    var url = config.host + config.get_status_path + "/change_status";
                    using (var response = await client.GetAsync(url))
                    using (var content = response.Content)
                    {
                        // The body is read before the status check, but only a 2xx response is
                        // ever parsed.
                        var txt = await content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }
                        var envelope = JsonConvert.DeserializeObject<ChangeStatusEnvelope_tigerstandalone>(txt);
                        // A body that parses to null, or an envelope without data, also yields
                        // null.
                        return envelope?.data;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Returns the configured Cauley pos_id or a sane fallback.</summary>
        public string GetCauleyPosId(CashMachineConfiguration config, string fallback = null)
        {
            // Candidates are tried in order: the configured pos_id (skipped when config is null),
            // then the caller's fallback, then a hard-coded literal, and the first one that
            // survives cleaning wins.
            var candidates = new[] { config?.pos_id, fallback, "OBLAREX" };
            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                var sb = new StringBuilder();
                var value = candidate.Trim();
                // Each character outside A–Z, a–z, 0–9, '-' and '_' becomes '-' instead of being
                // dropped, so "Shop #1" becomes "Shop--1".
                for (var i = 0; i < value.Length; i++)
                {
                    var ch = value[i];
                    if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_')
                    {
                        sb.Append(ch);
                    }
                    else
                    {
                        sb.Append('-');
                    }

                    // Output is capped at 64 characters; the loop stops once the builder reaches
                    // that length, before the leading and trailing dash trim.
                    if (sb.Length >= 64) break;
                }

                // Dashes are trimmed only at the ends, so a candidate made only of symbols, such
                // as "###", trims to "" and the next candidate is tried.
                var trimmed = sb.ToString().Trim('-');
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    return trimmed;
                }
            }

            return "OBLAREX";
        }

        /// <summary>
        /// Maps a Cauley denomination value (e.g. 1, 5, 1000) to the OBLAREX denomination type integer
        /// produced by <see cref="GetDenomations"/>. A matching value is returned when available.
        /// </summary>
        public int MapCauleyValueToDenominationType(double value)
        {
            // Values are compared with a 0.001 tolerance because the denominations are doubles; a
            // value of 5.0004 still matches a denomination of 5.
            foreach (var den in GetDenomations())
            {
                if (Math.Abs(den.value - value) < 0.001)
                {
                    return den.type;
                }
            }

            // When no denomination matches, the type is chosen by size alone: an unknown 50 maps
            // to 0 and an unknown 2 maps to 1.
            return value >= 20 ? 0 : 1;
        }

        /// <summary>
        /// Builds the client shared by both Cauley calls; the caller owns it and disposes it
        /// through its using block.
        /// </summary>
        private HttpClient NewCauleyClient(CashMachineConfiguration config)
        {
            var client = new HttpClient(GetSelfSignClientHandler());
            // A timeout of zero or less falls back to 5 seconds, so a missing setting still gives
            // a bounded wait.
            client.Timeout = TimeSpan.FromSeconds(config.timeout > 0 ? config.timeout : 5);
            if (config.header != null)
            {
                foreach (var x in config.header)
                {
                    client.DefaultRequestHeaders.Add(x.key, x.value);
                }
            }

            return client;
        }

        /// <summary>
        /// GET /api/v1/inventory (or the configured get_balances_path) against the Cauley box. Transport
        /// problems are returned inside the envelope's error so the caller can fall back gracefully.
        /// </summary>
        public async Task<InventoryEnvelope_cauley> CashBox_GetBalance_cauley(CashMachineConfiguration config)
        {
            // Failures come back in two shapes: a thrown exception becomes error code
            // "CONNECTION", while an HTTP reply without data becomes code "HTTP nnn".
            try
            {
                using (var client = NewCauleyClient(config))
                {
                    // Only a blank path falls back to the default route; a configured path is
                    // appended to host exactly as written.
                    var path = string.IsNullOrWhiteSpace(config.get_balances_path)
                        ? "/api/v1/inventory"
                        : config.get_balances_path;
                    using (var response = await client.GetAsync(config.host + path))
                    using (var content = response.Content)
                    {
                        var txt = await content.ReadAsStringAsync();
                        // Malformed JSON throws here and is reported through the catch as
                        // "CONNECTION", not as an HTTP error.
                        var envelope = JsonConvert.DeserializeObject<InventoryEnvelope_cauley>(txt);
                        // An empty or "null" body leaves the envelope null, and that null is
                        // returned as is, so callers must check for null as well as for error.
                        if (envelope != null && envelope.data == null && envelope.error == null)
                        {
                            // Code and message both hold the same "HTTP nnn" text, for example
                            // "HTTP 404", and are set only when the box gave neither data nor an
                            // error of its own.
                            envelope.error = new ErrorInfo_cauley
                            {
                                code = string.Format("HTTP {0}", (int)response.StatusCode),
                                message = string.Format("HTTP {0}", (int)response.StatusCode)
                            };
                        }
                        return envelope;
                    }
                }
            }
            catch (Exception ex)
            {
                // `success` is set to false explicitly here; on the HTTP path it keeps whatever
                // value the box sent.
                return new InventoryEnvelope_cauley
                {
                    success = false,
                    error = new ErrorInfo_cauley { code = "CONNECTION", message = ex.Message }
                };
            }
        }

        /// <summary>
        /// GET /api/v1/machine/status (or the configured machine_status_path) against the Cauley box.
        /// Transport problems are returned inside the envelope's error.
        /// </summary>
        public async Task<MachineStatusEnvelope_cauley> CashBox_GetMachineStatus_cauley(CashMachineConfiguration config)
        {
            // Follows the same rules as the inventory call: the default route is used only for a
            // blank path, exceptions become "CONNECTION", a reply without data becomes "HTTP nnn",
            // and an empty body returns null.
            try
            {
                using (var client = NewCauleyClient(config))
                {
                    var path = string.IsNullOrWhiteSpace(config.machine_status_path)
                        ? "/api/v1/machine/status"
                        : config.machine_status_path;
                    using (var response = await client.GetAsync(config.host + path))
                    using (var content = response.Content)
                    {
                        var txt = await content.ReadAsStringAsync();
                        var envelope = JsonConvert.DeserializeObject<MachineStatusEnvelope_cauley>(txt);
                        if (envelope != null && envelope.data == null && envelope.error == null)
                        {
                            envelope.error = new ErrorInfo_cauley
                            {
                                code = string.Format("HTTP {0}", (int)response.StatusCode),
                                message = string.Format("HTTP {0}", (int)response.StatusCode)
                            };
                        }
                        return envelope;
                    }
                }
            }
            catch (Exception ex)
            {
                return new MachineStatusEnvelope_cauley
                {
                    success = false,
                    error = new ErrorInfo_cauley { code = "CONNECTION", message = ex.Message }
                };
            }
        }

        /// <summary>
        /// Builds a comma-separated, translated summary of which document types a printer handles;
        /// a null printer yields an empty string.
        /// </summary>
        private string GetPrinterOptions(Printer printer)
        {
            if (printer != null)
            {
                if (printer != null)
                {
                    // Options are appended in a fixed order (receipt, order receipt, delivery
                    // order, pause sale), which sets their order in the joined text.
                    var options = new List<string>();

                    if (printer.isEnableReceipt)
                    {
                        options.Add("PrinterOptionReceipt".Translate());
                    }

                    if (printer.isEnableOrder)
                    {
                        options.Add("PrinterOptionOrderReceipt".Translate());
                    }

                    if (printer.isEnableReceiptDelivery)
                    {
                        options.Add("PrinterOptionDeliveryOrder".Translate());
                    }

                    if (printer.isEnablePauseSale)
                    {
                        var printpausesale = "";

                        // Any pause-sale type other than "Full" or "Category" falls through to the
                        // per-item label.
                        if (printer.PrintPauseSaleType.Equals("Full"))
                        {
                            printpausesale = "PrintPauseSaleTypeFull".Translate();
                        }
                        else if (printer.PrintPauseSaleType.Equals("Category"))
                        {
                            printpausesale = "PrintPauseSaleTypeCategory".Translate();
                        }
                        else
                        {
                            printpausesale = "PrintPauseSaleTypeItem".Translate();
                        }
                        // The pause-sale entry carries its sub-type in parentheses, for example
                        // "<pause sale label> - (<category label>)".
                        options.Add("PrinterOptionPauseSaleAndKitchen".Translate() + " - (" + printpausesale + ")");
                    }

                    string result = string.Join(", ", options);

                    // No enabled option joins to an empty string, which is replaced with the
                    // translated "none" label, so a non-null printer never shows a blank.
                    if (string.IsNullOrWhiteSpace(result))
                    {
                        return "PrinterOptionNone".Translate();
                    }

                    return result;
                }
            }
            return "";
        }
        /// <summary>
        /// Each call cancels the pending one and starts a new delay, so during a burst only the
        /// last call's callback runs, debounceTimeMs after that call; the callback runs on a
        /// thread-pool thread, not the caller's.
        /// </summary>
        private void Debounce(Action callback, int debounceTimeMs = 1000)
        {
            // ยกเลิก action เดิม (ถ้ามี)
            _debounceCts?.Cancel();
            // The field is replaced before the task starts, so the next call cancels this token
            // and not an older one.
            _debounceCts = new CancellationTokenSource();
            var token = _debounceCts.Token;

            Task.Run(async () =>
            {
                try
                {
                    // A cancel that arrives while waiting ends the delay with
                    // TaskCanceledException, which the catch below absorbs.
                    await Task.Delay(debounceTimeMs, token); // รอ
                                                             // หลัง debounceTimeMs ถ้าไม่โดนยกเลิก → เรียก callback()
                    if (!token.IsCancellationRequested)
                        callback?.Invoke();
                }
                catch (TaskCanceledException)
                {
                    return;
                }
            });
        }

        /// <summary>
        /// Returns null both when the stored layout JSON is malformed and when it is null, since
        /// deserializing a null string throws and is caught here.
        /// </summary>
        private TableLayoutSettings GetRestLayoutSetting()
        {
            try
            {
                return JsonConvert.DeserializeObject<TableLayoutSettings>(SolveNorettings.restLayoutSetting);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Collects settings values, table groups, printers, product groups and language settings
        /// into one anonymous object; `ignorePrinters` skips the printer database read and leaves
        /// `printers` null.
        /// </summary>
        public async Task<Object> GetRestaurantSettings(List<PauseSale> titleTableList, List<PauseSaleGroup> pauseSaleGroups = null, bool ignorePrinters = false)
        {
            var modeType = SolveNorettings.ModeType;
            var ceilingStatus = SolveNorettings.isEnableCeilingOrderPrice;
            var orderPriceRoundingRule = SolveNorettings.OrderPriceRoundingRule;
            var orderPriceRoundingValue = SolveNorettings.OrderPriceRoundingRuleValue;
            var roundingRule = SolveNorettings.RoundingRule;
            var roundingValue = SolveNorettings.RoundingRuleValue;
            var (orderDiscountRoundingRule, orderDiscountRoundingValue) = GetOrderDiscountRoundingSetting();
            var (billDiscountRoundingRule, billDiscountRoundingValue) = GetBillDiscountRoundingSetting();
            var serviceCharge = SolveNorettings.ServiceChargeRate;
            // The stored rate is a whole percentage, so 10 becomes 0.1.
            var serviceChargePercent = serviceCharge / 100.0; // 10 / 100
            var isExceptAtStore = SolveNorettings.isExceptAtStore;
            var isExceptTakeAway = SolveNorettings.isExceptTakeAway;
            var isShowTableNameHistoryBill = SolveNorettings.isShowTableNameHistoryBill;
            var amountTable = SolveNorettings.AmountTable;
            var noteDefaultValue = SolveNorettings.NoteDefaultValue;
            var buffetTimeLimit = SolveNorettings.DefaultBuffetTimeLimit;
            var bufferWarningTimEnd = SolveNorettings.BuffetWarningTimeEnd;
            var isAllowOpenTableFromEMenu = SolveNorettings.isAllowOpenTableFromEMenu;
            var isRequiredAtLeastOrderOneItemBeforeTableSelection = SolveNorettings.isRequiredAtLeastOrderOneItemBeforeTableSelection;
            var restTableCellSize = SolveNorettings.restTableCellSize;
            var restDisplayTableCellSize = SolveNorettings.restDisplayTableCellSize;
            var restTableTimeWatchStyle = SolveNorettings.restTableTimeWatchStyle;
            var allowDynamicBuffetTime = SolveNorettings.allowDynamicBuffetTime;
            var payBeforeTableSelection = SolveNorettings.payBeforeTableSelection;
            var isShowResetAlertStatusButton = SolveNorettings.isShowResetAlertStatusButton;
            var isShowRealBankNoteImage = SolveNorettings.isShowRealBankNoteImage;
            var isSearchStaffWithNumPadDefault = SolveNorettings.isSearchStaffWithNumPadDefault;
            var customerAmountPerTable = SolveNorettings.DefaultCustomerAmountPerTable;

            if (pauseSaleGroups != null)
            {
                // Each supplied group is changed in place: its `tableNoList` is replaced with the
                // table numbers of entries whose group id matches, entries without a group are
                // skipped, and a group with no tables gets an empty list.
                pauseSaleGroups.ForEach(group => group.tableNoList = titleTableList.Where(item => (item.group != null && item.group._id.Equals(group._id))).Select(item => item.table_no).ToList());
            }
            else
            {
                // A missing group list becomes an empty list, so `pauseSaleGroups` in the result
                // is never null.
                pauseSaleGroups = new List<PauseSaleGroup>();
            }

            Object newPrinters = null;
            var sqlite = solbeto.DatabaseServices.SQLiteHelper.Instance;

            if (!ignorePrinters)
            {
                var printers = await sqlite.GetPrinterAllAsync();
                // The Select is deferred, so `GetPrinterOptions` runs for each printer only when
                // the result is enumerated, for example when it is serialized, and not here.
                newPrinters = printers.Select(item =>
                {
                    var printerOptions = GetPrinterOptions(item);
                    return new
                    {
                        _id = item._id,
                        PrinterName = item.PrinterName,
                        printerOptions = printerOptions
                    };
                });
            }
            // Titles follow the order of `titleTableList`, one per entry, duplicates included.
            var titles = titleTableList.Select(title => title.name).ToList<string>();
            var dbname = SolveNorettings.DBName;
            var eMenuQRCodeType = SolveNorettings.EMenuQRCodeType;

            var productGroups = await sqlite.GetProductGroups();
            // Only id, name and colour of each product group are exposed.
            var productGroupsTemp = productGroups
                .Select(g => new { _id = g._id, name = g.name, color = g.color })
                .ToArray<object>();

            // Project all existing language settings per request (empty list when none configured, never null)
            var languageSettingsList = new List<LanguageSettingItem>();

            // Expose product name language separator and category language separator via extraSettings
            var productNameLanguageSeparator = "\n";
            // The default separators apply only when there are no extra settings; when they exist,
            // their values are used as stored, null included.
            var categoryLanguageSeparator = " ";
            if (SolveNorettings.ExtraSettingsObj != null)
            {
                productNameLanguageSeparator = SolveNorettings.ExtraSettingsObj.productNameLanguageSeparator;
                categoryLanguageSeparator = SolveNorettings.ExtraSettingsObj.categoryLanguageSeparator;

                if (SolveNorettings.ExtraSettingsObj.languageSettings != null)
                {
                    // Language entries are sorted by DisplayOrder before projection, so the client
                    // receives them in display order.
                    languageSettingsList = SolveNorettings.ExtraSettingsObj.languageSettings
                        .OrderBy(l => l.DisplayOrder)
                        .Select(l => new LanguageSettingItem(l.LanguageCode, l.LanguageName, l.DisplayOrder, l.IsVisible))
                        .ToList();
                }
            }

            // Property names here become the keys seen by whatever serializes this object, so
            // renaming one changes that output.
            var singleObj = new
            {
                version = Instance.Version,
                versionCalculate = Instance.VersionCalculate,
                DBName = dbname,
                titles = titles,
                modeType = modeType,
                amountTable = amountTable,
                noteDefaultValue = noteDefaultValue,
                ceilingStatus = ceilingStatus,
                orderPriceRoundingRule = orderPriceRoundingRule,
                orderPriceRoundingValue = orderPriceRoundingValue,
                roundingRule = roundingRule,
                roundingValue = roundingValue,
                orderDiscountRoundingRule = orderDiscountRoundingRule,
                orderDiscountRoundingValue = orderDiscountRoundingValue,
                billDiscountRoundingRule = billDiscountRoundingRule,
                billDiscountRoundingValue = billDiscountRoundingValue,
                serviceChargePercent = serviceChargePercent,
                isExceptAtStore = isExceptAtStore,
                isExceptTakeAway = isExceptTakeAway,
                pauseSaleGroups = pauseSaleGroups,
                isShowTableNameHistoryBill = isShowTableNameHistoryBill,
                printers = newPrinters,
                eMenuQRCodeType = eMenuQRCodeType,
                buffetTimeLimit = buffetTimeLimit,
                bufferWarningTimEnd = bufferWarningTimEnd,
                isAllowOpenTableFromEMenu = isAllowOpenTableFromEMenu,
                isRequiredAtLeastOrderOneItemBeforeTableSelection = isRequiredAtLeastOrderOneItemBeforeTableSelection,
                restTableCellSize = restTableCellSize,
                restDisplayTableCellSize = restDisplayTableCellSize,
                restTableTimeWatchStyle = restTableTimeWatchStyle,
                allowDynamicBuffetTime = allowDynamicBuffetTime,
                payBeforeTableSelection = payBeforeTableSelection,
                isShowResetAlertStatusButton = isShowResetAlertStatusButton,
                isShowRealBankNoteImage = isShowRealBankNoteImage,
                isSearchStaffWithNumPadDefault = isSearchStaffWithNumPadDefault,
                customerAmountPerTable = customerAmountPerTable,
                alertAllStatus = new object[]
                {
                    new { code = "available", name = "ว่าง" },
                    new { code = "occupied", name = "มีลูกค้า" },
                    new { code = "wait_payment", name = "รอชำระเงิน" },
                    new { code = "check_bill", name = "เรียกคิดเงิน" },
                    new { code = "action", name = "เรียกพนักงาน" },
                    new { code = "issue", name = "แจ้งปัญหา" }
                },
                restLayoutSetting = SolveNorettings.restLayoutSetting,
                productGroups = productGroupsTemp,
                enableQuickSaleToProductPricingZero = SolveNorettings.ExtraSettingsObj != null && (!SolveNorettings.ExtraSettingsObj.enableQuickSaleToProductPricingZero == false),

                productNameLanguageSeparator = productNameLanguageSeparator,
                categoryLanguageSeparator = categoryLanguageSeparator,
                languageSettings = languageSettingsList
            };
            // The object is returned as a plain Object; only reflection or serialization can reach
            // its properties.
            return singleObj;
        }
        /// <summary>
        /// Copies into the destination under the same file name and overwrites an existing copy; a
        /// missing source does nothing.
        /// </summary>
        private void CopyFile(string filePath, string destinationDir)
        {
            if (File.Exists(filePath))
            {
                string fileName = Path.GetFileName(filePath);
                string destFilePath = Path.Combine(destinationDir, fileName);
                File.Copy(filePath, destFilePath, true);
            }
        }

        /// <summary>
        /// Opens the source with FileShare.ReadWrite, so a log or database that another writer
        /// still holds open can be read; the destination is created or truncated, and a missing
        /// source does nothing.
        /// </summary>
        private void CopyFileSafe(string filePath, string destinationDir)
        {
            if (File.Exists(filePath))
            {
                string fileName = Path.GetFileName(filePath);
                string destFilePath = Path.Combine(destinationDir, fileName);

                using (var sourceStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var destStream = new FileStream(destFilePath, FileMode.Create, FileAccess.Write))
                {
                    sourceStream.CopyTo(destStream);
                }
            }
        }

        /// <summary>
        /// Mirrors the directory tree under sourceDir, copying only files that match "*.txt" at
        /// each level; a missing source directory returns without creating anything.
        /// </summary>
        private void CopyAllTxtFiles(string sourceDir, string destinationDir, bool includeSubdirectories = true)
        {
            if (!Directory.Exists(sourceDir))
                return;

            // คัดลอกไฟล์ .txt ใน sourceDir
            foreach (string file in Directory.GetFiles(sourceDir, "*.txt"))
            {
                string fileName = Path.GetFileName(file);
                string destFile = Path.Combine(destinationDir, fileName);
                // Goes through the shared-read copy, so log files still being written can be
                // copied.
                CopyFileSafe(file, destinationDir);
            }

            // คัดลอก subdirectories ด้วย recursive หากต้องการ
            if (includeSubdirectories)
            {
                foreach (string subDir in Directory.GetDirectories(sourceDir))
                {
                    string destSubDir = Path.Combine(destinationDir, Path.GetFileName(subDir));
                    // Every subdirectory is created in the destination, even one that holds no
                    // text files.
                    if (!Directory.Exists(destSubDir))
                        Directory.CreateDirectory(destSubDir);
                    // Recursion passes the same flag down, so the whole tree is walked when it is
                    // true.
                    CopyAllTxtFiles(subDir, destSubDir, includeSubdirectories);
                }
            }
        }

        /// <summary>
        /// Deletes the file only if it exists, so calling it twice or on a missing path does
        /// nothing.
        /// </summary>
        private void CleanupFile(string destinationFile)
        {
            if (File.Exists(destinationFile))
            {
                File.Delete(destinationFile);
            }
        }

        private void CleanupDirectory(string destinationDir)
        {
            if (Directory.Exists(destinationDir))
            {
                // The recursive delete removes the folder with everything under it.
                Directory.Delete(destinationDir, true); // ลบทั้งหมด รวม subfolder
            }
        }

        // === ฟังก์ชัน SplitFile ใช้ FileStream เพื่อป้องกันไฟล์ใหญ่ ===
        private List<string> SplitFile(string filePath, long maxPartSize)
        {
            // Returns the original path alone when the file fits; only larger files produce new
            // ".partNofM" files beside it, which the caller owns and must delete.
            var parts = new List<string>();
            FileInfo info = new FileInfo(filePath);

            if (info.Length <= maxPartSize)
            {
                parts.Add(filePath);
                return parts;
            }

            byte[] buffer = new byte[81920]; // 80KB
            int partNumber = 1;
            int totalParts = (int)Math.Ceiling((double)info.Length / maxPartSize);

            using (var source = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                long remaining = source.Length;

                while (remaining > 0)
                {
                    string partFile = $"{filePath}.part{partNumber}of{totalParts}";
                    long partSize = Math.Min(maxPartSize, remaining);

                    using (var dest = new FileStream(partFile, FileMode.Create, FileAccess.Write))
                    {
                        long wrote = 0;
                        while (wrote < partSize)
                        {
                            // Reads in chunks of at most the 80 KB buffer, but never past the end
                            // of the current part.
                            int toRead = (int)Math.Min(buffer.Length, partSize - wrote);
                            int read = source.Read(buffer, 0, toRead);
                            if (read == 0) break;

                            dest.Write(buffer, 0, read);
                            wrote += read;
                            // `remaining` drops only by bytes actually read, so the outer loop
                            // ends once the whole source has been copied.
                            remaining -= read;
                        }
                    }

                    parts.Add(partFile);
                    partNumber++;
                }
            }

            return parts;
        }

        private async Task SendZipFileWithSplit(string caption, string zipFilePath, string token, string threadId)
        {
            // Splits only when the zip exceeds `MAX_TELEGRAM_FILE_SIZE`; otherwise the zip itself
            // is the single entry.
            List<string> parts = SplitFile(zipFilePath, MAX_TELEGRAM_FILE_SIZE);

            // A single entry is the original zip and is not deleted here, because it is not a part
            // file.
            if (parts.Count == 1)
            {
                // ไฟล์ใหญ่น้อยพอส่งเลย
                await Instance.NotifyTelegramWithFile(caption, parts[0], token, Instance.ShopInfo, threadId);
            }
            else
            {
                try
                {
                    for (int i = 0; i < parts.Count; i++)
                    {
                        // Only the first part repeats the caption and carries the instruction for
                        // rejoining the parts with a binary copy; later parts carry just their
                        // index.
                        string partCaption = i == 0
                            ? $"{caption}\n[Part {i + 1}/{parts.Count}] ใช้คำสั่ง copy /b *.part* output.zip เพื่อรวมไฟล์"
                            : $"[Part {i + 1}/{parts.Count}]";

                        // Parts are sent one at a time, in order, each awaited before the next.
                        await Instance.NotifyTelegramWithFile(partCaption, parts[i], token, Instance.ShopInfo, threadId);
                    }
                }
                finally
                {
                    // ลบไฟล์ .partX หลังส่งเสร็จ
                    foreach (var partFile in parts)
                    {
                        // Part files are deleted even when a send throws, so a failed upload
                        // leaves no fragments behind.
                        CleanupFile(partFile);
                    }
                }
            }
        }

        /// <summary>
        /// Entry point for the debug upload; as an async void method its own try/catch is what
        /// keeps failures from escaping, and `_isSendingDebugFile` drops repeated calls while one
        /// is running.
        /// </summary>
        public async void SendDebugFileToDevelop()
        {
            if (_isSendingDebugFile) return;
            _isSendingDebugFile = true;

            // App logs are read from a folder on the desktop, while shop logs and databases come
            // from the local application data folder.
            var appLogFolderPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                "OBLAREX-Logs"
            );

            var oblarexFolderPath = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "OBLAREX"
            );

            var shopLogFolderPath = System.IO.Path.Combine(oblarexFolderPath, "Logs");
            // The temporary folders sit beside the sources with a "-tmp" suffix, and the finally
            // block always removes them.
            var tmpAppLogFolderPath = appLogFolderPath + "-tmp";
            var tmpShopLogFolderPath = shopLogFolderPath + "-tmp";
            var appZipFilePath = appLogFolderPath + "_" + Instance.SolveNorettings.DBName + ".zip";
            var shopZipFilePath = System.IO.Path.Combine(oblarexFolderPath, "Shop-Logs_" + Instance.SolveNorettings.DBName + ".zip");

            var botToken = "<TELEGRAM_BOT_TOKEN>";
            var chatId = "<TELEGRAM_CHAT_ID>";
            var threadId = "4";

            TelegramSendResult appResult = null;
            TelegramSendResult shopResult = null;

            try
            {
                // File work runs on a thread-pool thread, so copying and zipping large databases
                // does not block the caller's thread.
                await Task.Run(() =>
                {
                    // Leftover zips are deleted first because ZipFile.CreateFromDirectory fails
                    // when the destination file already exists.
                    CleanupFile(appZipFilePath);
                    CleanupFile(shopZipFilePath);

                    if (!Directory.Exists(tmpAppLogFolderPath))
                        Directory.CreateDirectory(tmpAppLogFolderPath);
                    if (!Directory.Exists(tmpShopLogFolderPath))
                        Directory.CreateDirectory(tmpShopLogFolderPath);

                    CopyAllTxtFiles(appLogFolderPath, tmpAppLogFolderPath);
                    CopyAllTxtFiles(shopLogFolderPath, tmpShopLogFolderPath);

                    // Database files are copied with shared read access so they can be included
                    // while still open; any that are missing are skipped.
                    var realmDbPath = System.IO.Path.Combine(oblarexFolderPath, Instance.SolveNorettings.DBName + ".realm");
                    var sqliteDbPath = System.IO.Path.Combine(oblarexFolderPath, Instance.SolveNorettings.DBName + ".db");
                    var posDbPath = System.IO.Path.Combine(oblarexFolderPath, "OBLAREX.db");
                    CopyFileSafe(realmDbPath, tmpShopLogFolderPath);
                    CopyFileSafe(sqliteDbPath, tmpShopLogFolderPath);
                    CopyFileSafe(posDbPath, tmpShopLogFolderPath);

                    // Zipping the temporary copies rather than the live folders means files still
                    // held open are read only through the shared-access copy above.
                    System.IO.Compression.ZipFile.CreateFromDirectory(tmpAppLogFolderPath, appZipFilePath);
                    System.IO.Compression.ZipFile.CreateFromDirectory(tmpShopLogFolderPath, shopZipFilePath);
                });

                string statCount = GetStatCountString();
                string shopInfo = Instance.ShopInfo;

                // The two zips are sent one after the other; the shop caption also carries the
                // statistics string.
                appResult = await TelegramLogSender.SendResilientAsync(appZipFilePath, shopInfo, botToken, chatId, threadId, "app");

                shopResult = await TelegramLogSender.SendResilientAsync(shopZipFilePath, shopInfo + statCount, botToken, chatId, threadId, "shop");

                // The dialog is built from both results, whether the sends succeeded or not.
                ShowSendDebugResultDialog(appResult, shopResult);

                // A diagnostic is sent to the offline channel only when one is built, which the
                // null check here requires.
                var combinedError = BuildSendDebugDiagnostic(appZipFilePath, shopZipFilePath, appResult, shopResult);
                if (combinedError != null)
                {
                    Instance.NotifyTelegramValneLix(combinedError, TelegramChannel.OFFLINE_WINDOWS, Instance.ShopInfo);
                }
            }
            catch (Exception ex)
            {
                // Reached by failures while preparing files, and by anything else thrown in the
                // try; the user sees the exception message and the full flattened exception is
                // sent to the offline channel.
                ShowAlertDialogWithForegroundAsync("ส่ง log ไม่สำเร็จ", "เกิดข้อผิดพลาดระหว่างเตรียมไฟล์: " + ex.Message, "", "RootDialogHost");

                Instance.NotifyTelegramValneLix(
                    "ส่ง log ขั้นเตรียมไฟล์ล้มเหลว: " + TelegramLogSender.FlattenException(ex),
                    TelegramChannel.OFFLINE_WINDOWS,
                    Instance.ShopInfo);
            }
            finally
            {
                // The guard is cleared before cleanup, so a new upload can start once this one
                // finishes, even if an earlier step threw.
                _isSendingDebugFile = false;

                CleanupDirectory(tmpAppLogFolderPath);
                CleanupDirectory(tmpShopLogFolderPath);

                // Both zips are deleted after sending, so nothing remains in the source folders.
                CleanupFile(appZipFilePath);
                CleanupFile(shopZipFilePath);
            }
        }

        /// <summary>
        /// A null result counts as not sent; only when both logs were sent does the user see the
        /// short success message.
        /// </summary>
        private void ShowSendDebugResultDialog(TelegramSendResult appResult, TelegramSendResult shopResult)
        {
            bool appSent = appResult != null && appResult.Sent;
            bool shopSent = shopResult != null && shopResult.Sent;

            if (appSent && shopSent)
            {
                ShowAlertDialogWithForegroundAsync(
                    "ส่งข้อมูลสำเร็จ",
                    "ข้อมูลวิเคราะห์ถูกส่งเรียบร้อยแล้ว ขอบคุณครับ",
                    "",
                    "RootDialogHost");
                return;
            }

            var lines = new List<string>();

            // Each log gets one line with three possible outcomes: sent, saved locally with its
            // path shown, or failed without a local copy.
            if (appSent)
            {
                lines.Add("App log: ส่งสำเร็จ");
            }
            else if (appResult != null && appResult.LocalPath != null)
            {
                lines.Add("App log: ส่งอัตโนมัติไม่สำเร็จ\nบันทึกที่: " + appResult.LocalPath);
            }
            else
            {
                lines.Add("App log: ส่งไม่สำเร็จ");
            }

            if (shopSent)
            {
                lines.Add("Shop log: ส่งสำเร็จ");
            }
            else if (shopResult != null && shopResult.LocalPath != null)
            {
                lines.Add("Shop log: ส่งอัตโนมัติไม่สำเร็จ\nบันทึกที่: " + shopResult.LocalPath);
            }
            else
            {
                lines.Add("Shop log: ส่งไม่สำเร็จ");
            }

            // A blank line separates the per-log lines from the closing request to forward any
            // locally saved file by hand.
            lines.Add("");
            lines.Add("ถ้าไฟล์ถูกบันทึกในเครื่อง กรุณาส่งไฟล์ทาง LINE/Email ให้ developer");

            ShowAlertDialogWithForegroundAsync(
                "ส่ง log: ผลลัพธ์",
                string.Join("\n", lines),
                "",
                "RootDialogHost");
        }
    }
}
