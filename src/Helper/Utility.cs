/*
 * Collects shared helpers of the partial Utility class: a token refresh call, login and logout
 * state setters, package expiry and storage-limit checks, per-language name selection, payment
 * labels from print templates, and conversion of an amount to Thai words. The refresh call posts a
 * refresh token with device headers to the server and logs correlation id, timing and whether the
 * session_id claims of the current access token and the refresh token agree. The state setters
 * change SolveNorettings in memory first and then write the same fields to SQLite through
 * SQLiteHelper. The three Update…LanguageIndex methods store UserDisplayLanguageIndex,
 * KitchenOrderLanguageIndex and ReceiptLanguageIndex, and the name methods only read those fields
 * to pick one segment of a separator-joined name. Because of that, the Update methods have to run
 * again whenever the language settings or chosen language change, or the name methods keep using
 * the old index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using solbeto.Extensions;
using solbeto.ViewModels;
using solbeto.Model;
using solbeto.Properties;
using solbeto.DatabaseServices;

namespace solbeto.Helper
{
	public sealed partial class Utility
	{
        /// <summary>
        /// Refresh an access token using a refresh token.
        /// </summary>
        private async Task<InfoResponse<RefreshTokenData>> RefreshTokenInnerAsync(string refreshToken)
        {
            // Eight hex characters from a fresh GUID act as a correlation id, so every log line of
            // one refresh attempt can be matched, including the parse, failure and exception
            // lines.
            var refreshId = System.Guid.NewGuid().ToString("N").Substring(0, 8);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Seconds since the previous attempt, rounded to whole seconds, or "n/a" on the first
            // attempt while the field still holds DateTime.MinValue; for example, a prior attempt
            // 95.4 s ago logs "95s".
            var sinceLastRefresh = _lastRefreshAtUtc > DateTime.MinValue
                ? $"{(DateTime.UtcNow - _lastRefreshAtUtc).TotalSeconds:F0}s"
                : "n/a";
            // The timestamp is updated before the request is sent, so failed and thrown attempts
            // also count as the previous refresh for the next log line.
            _lastRefreshAtUtc = DateTime.UtcNow;

            // Compare session_id claims in the decoded JWT payloads.
            var currentAccessSessionId = GetJwtClaim(SolveNorettings?.Token, "session_id");
            // The session_id claim is read from both tokens; string.Equals returns true when both
            // are null, so two tokens without the claim are logged as "same".
            var refreshSessionId = GetJwtClaim(refreshToken, "session_id");
            var sessionMatch = string.Equals(currentAccessSessionId, refreshSessionId, StringComparison.Ordinal)
                ? "same"
                : "DIFFERENT";

            // One structured start line records both tokens in the form DescribeTokenForLog gives,
            // plus the session-id comparison, before any network traffic.
            Serilog.Log.Information(
                "[RefreshToken] start id={Id} prev_refresh_age={PrevAge} session_id_match={SessionIdMatch} rt_session_id={RefreshSessionId} at_session_id={AccessSessionId}\n  🔑 access : {AccessInfo}\n  🔄 refresh: {RefreshInfo}   <-- sent to server",
                refreshId,
                sinceLastRefresh,
                sessionMatch,
                refreshSessionId,
                currentAccessSessionId,
                DescribeTokenForLog(SolveNorettings?.Token),
                DescribeTokenForLog(refreshToken));

            // Any exception inside is logged once more with its type and elapsed time and then
            // rethrown, so callers still see network, timeout and parse errors.
            try
            {
                using (var cts = new System.Threading.CancellationTokenSource()) 
                {

                    // A new HttpClient is built per refresh, so every header below is set again on
                    // each call and nothing carries over between attempts.
                    using (var client = new HttpClient())
                    {
                        var appVersion = Version;
                        var osVersion = DeviceInfo.GetOSVersion();
                        var manufacture = DeviceInfo.GetManufacturer();
                        var deviceName = DeviceInfo.GetDeviceName();
                        // The relative path "refresh-token" in the post below is resolved against
                        // this base address.
                        client.BaseAddress = new Uri(GetBaseURL());
                        client.DefaultRequestHeaders.Accept.Clear();
                        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                        client.DefaultRequestHeaders.UserAgent.Clear();
                        // The User-Agent product token carries the app version that is also sent
                        // in x-app-version.
                        client.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("OBLAREX-Windows", appVersion));
                        client.DefaultRequestHeaders.Add("x-platform", "windows");
                        // The device name is URL-encoded because HTTP header values only allow a
                        // restricted character set, and a device name may hold spaces or non-ASCII
                        // characters.
                        client.DefaultRequestHeaders.Add("x-device-name", WebUtility.UrlEncode(deviceName));
                        client.DefaultRequestHeaders.Add("x-os-version", osVersion);
                        client.DefaultRequestHeaders.Add("x-manufacture", manufacture);
                        client.DefaultRequestHeaders.Add("x-app-version", appVersion);
                        client.DefaultRequestHeaders.Add("x-device-id", GetClientID());
                        // Session headers are added to this new client's defaults, so the refresh
                        // request carries them like other requests built through Instance.
                        Instance.AddSessionHeaders(client.DefaultRequestHeaders);
                        // TimeoutRequest is read as seconds; when it elapses, HttpClient throws
                        // and the outer catch logs and rethrows.
                        client.Timeout = TimeSpan.FromSeconds(Settings.Default.TimeoutRequest);
                        var values = new
                        {
                            refreshToken = refreshToken
                        };

                        // The anonymous object is serialized as a JSON body with a single
                        // refreshToken property.
                        using (var response = await client.PostAsJsonAsync("refresh-token", values, cts.Token))
                        using (var content = response.Content)
                        {
                            // The body is read whatever the status code, since error responses are
                            // still parsed into InfoResponse to get success and message.
                            var result = await content.ReadAsStringAsync();
                            InfoResponse<RefreshTokenData> asset;
                            try
                            {
                                // Invalid JSON throws here; the log keeps only the first 500
                                // characters of the body, and the rethrow then reaches the outer
                                // catch, which logs again.
                                asset = JsonConvert.DeserializeObject<InfoResponse<RefreshTokenData>>(result);
                            }
                            catch (Exception parseEx)
                            {
                                Log.Error(parseEx,
                                    "[RefreshToken] id={Id} parse failed http={Status} elapsed={Ms}ms body={Body}",
                                    refreshId,
                                    (int)response.StatusCode,
                                    sw.ElapsedMilliseconds,
                                    result?.Length > 500 ? result.Substring(0, 500) : result);
                                throw;
                            }

                            // An empty body or a literal JSON null deserializes to null; in that
                            // case an empty InfoResponse is returned instead of throwing, so
                            // callers must check its success value.
                            if (asset == null)
                            {
                                Log.Warning(
                                    "[RefreshToken] id={Id} null result http={Status} elapsed={Ms}ms body={Body}",
                                    refreshId,
                                    (int)response.StatusCode,
                                    sw.ElapsedMilliseconds,
                                    result?.Length > 500 ? result.Substring(0, 500) : result);
                                return new InfoResponse<RefreshTokenData>();
                            }

                            // Either a non-2xx status or a success value different from
                            // ENumRequestAPI.Success counts as failure; both are only logged, and
                            // the parsed response is still returned.
                            if (!response.IsSuccessStatusCode || asset.success != (int)ENumRequestAPI.Success)
                            {
                                Log.Warning(
                                    "[RefreshToken] id={Id} FAILED http={Status} success={Success} message={Message} elapsed={Ms}ms body={Body}",
                                    refreshId,
                                    (int)response.StatusCode,
                                    asset.success,
                                    asset.message,
                                    sw.ElapsedMilliseconds,
                                    result?.Length > 500 ? result.Substring(0, 500) : result);
                            }
                            else
                            {
                                // Log expiry of new token
                                var newExpiryMinutes = asset.data != null
                                    ? (DateTimeOffset.FromUnixTimeMilliseconds(asset.data.token_expired_at).UtcDateTime - DateTime.UtcNow).TotalMinutes
                                    : 0;
                                // token_expired_at is read as Unix milliseconds; an expiry 30
                                // minutes ahead logs about 30, while a missing data object logs 0.
                                Log.Information(
                                    "[RefreshToken] id={Id} OK new_token={NewSnippet} expires_in_min={Mins:F0} elapsed={Ms}ms",
                                    refreshId,
                                    TokenTail(asset.data?.token),
                                    newExpiryMinutes,
                                    sw.ElapsedMilliseconds);
                            }
                            // Success and failure both return the parsed response, so the caller
                            // decides what a failed refresh means.
                            return asset;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is added here; the message and stack come from
                // Serilog's exception argument.
                Log.Error(ex,
                    "[RefreshToken] id={Id} EXCEPTION type={Type} elapsed={Ms}ms",
                    refreshId,
                    ex.GetType().Name,
                    sw.ElapsedMilliseconds);
                throw;
            }
        }

        /// <summary>
        /// Sets the database name and marks the session as logged in, first on SolveNorettings and
        /// then in one SQLite field update; if the write fails, the in-memory values are already
        /// changed.
        /// </summary>
        public async Task SetDbNameAsync(string dbname)
        {
            this.SolveNorettings.DBName = dbname;
            this.SolveNorettings.isLogin = true;

            await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
            {
                { nameof(SolveNorettings.DBName), dbname },
                { nameof(SolveNorettings.isLogin), true }
            });
        }

        /// <summary>
        /// Stores email and password as given, together with the logged-in flag, in memory and then
        /// in SQLite in one UpdateFields call.
        /// </summary>
        public async Task SetDataLoginAsync(string email, string password)
        {
            this.SolveNorettings.Email = email;
            this.SolveNorettings.Password = password;
			this.SolveNorettings.isLogin = true;

            await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
            {
                { nameof(SolveNorettings.Email), email },
                { nameof(SolveNorettings.Password), password },
                { nameof(SolveNorettings.isLogin), true }
            });

        }

        /// <summary>
        /// The flag is set in memory and then persisted alone through UpdateField.
        /// </summary>
        public async Task SetClearLocalStorageAsync(bool isClear)
        {
            this.SolveNorettings.isClearLocalStorage = isClear;
            await SQLiteHelper.Instance.UpdateField(nameof(SolveNorettings.isClearLocalStorage), isClear);
		}

		/// <summary>
		/// Resets session state on logout: the cash register selection is cleared, the login flag
		/// is dropped, local storage is marked for clearing and the three running numbers return to
		/// 0.
		/// </summary>
		public async Task ClearDataLogoutAsync()
		{
			try
			{
                // These in-memory assignments match the dictionary written below field for field,
                // so memory and SQLite agree after a successful save.
                SolveNorettings.SelectedCashRegister = "";
                SolveNorettings.isClearLocalStorage = true;
                SolveNorettings.isLogin = false;
                
                SolveNorettings.QueueNumber = 0;
                SolveNorettings.PauseSaleNumber = 0;
                SolveNorettings.OrderQueueNumber = 0;

				await SQLiteHelper.Instance.UpdateFields(new Dictionary<string, object>
				{
					{ nameof(SolveNorettings.SelectedCashRegister), "" },
					{ nameof(SolveNorettings.isClearLocalStorage), true },
					{ nameof(SolveNorettings.isLogin), false },
					{ nameof(SolveNorettings.QueueNumber), 0 },
					{ nameof(SolveNorettings.PauseSaleNumber), 0 },
					{ nameof(SolveNorettings.OrderQueueNumber), 0 }
				});

				// After the database write, application settings ask for all orders to be re-sent
				// and clear the last offline sync marker; Save persists them.
				Properties.Settings.Default.isReSentOrderAll = true;
				Properties.Settings.Default.LastSyncOffline = "";

				Properties.Settings.Default.Save();

            }
			catch (Exception ex)
			{
				// Any failure in the reset is shown to the user in a dialog on RootDialogHost
				// instead of being thrown.
				ShowAlertDialogAsync(@"DialogConfirmErrorCommonTitle".Translate(), ex.Message, "", "RootDialogHost");
			}
		}

		/// <summary>
		/// Writes a copy of the bitmap as a timestamped BMP, and optionally a PNG, into a fixed
		/// folder on the user's Desktop; every exception is swallowed, so callers get no sign of
		/// failure.
		/// </summary>
		public void SaveBitmapFile(System.Drawing.Bitmap bitmap, bool isDuplicatePNG = true, string fileNamePrefix = "oblarex")
		{
			try
			{
                // Generate unique filename with timestamp
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", new System.Globalization.CultureInfo("en-US"));
                // The timestamp has one-second resolution and files open with FileMode.Create, so
                // two saves with the same prefix in the same second overwrite each other.
                var fileName = fileNamePrefix + "_" + timestamp;
                
                // Use Desktop folder to avoid conflicts with app deletion
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The folder sits under the Desktop special folder, outside any application
                // directory.
                var debugFolderPath = System.IO.Path.Combine(desktopPath, "OBLAREX_Debug_Labels");
                
                // Create debug folder if it doesn't exist
                if (!System.IO.Directory.Exists(debugFolderPath))
                {
                    // CreateDirectory would also succeed if the folder already existed; the Exists
                    // check only skips the call.
                    System.IO.Directory.CreateDirectory(debugFolderPath);
                }
                
                // Clone the bitmap to avoid "Object is currently in use" error
                using (var bitmapClone = new System.Drawing.Bitmap(bitmap))
                {
                    // Save as BMP format with timestamped filename
                    var bmpFilePath = System.IO.Path.Combine(debugFolderPath, fileName + ".bmp");
                    // The clone is what gets saved, so the caller's bitmap is only read, and the
                    // clone is disposed once both files are written.
                    using (var fileStream = new System.IO.FileStream(bmpFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        bitmapClone.Save(fileStream, System.Drawing.Imaging.ImageFormat.Bmp);
                    }
                    
                    // Optionally save as PNG
                    if (isDuplicatePNG)
                    {
                        var pngFilePath = System.IO.Path.Combine(debugFolderPath, fileName + ".png");
                        // The PNG shares the BMP's base name, so the two files of one save sort
                        // together.
                        using (var fileStream = new System.IO.FileStream(pngFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        {
                            bitmapClone.Save(fileStream, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                }

            }
            catch
			{ 
			}
		}

        //บันทึกรายการนับเงิน
        public int MapCreatusTypeToDenominationType(int type)
        {
            // Maps 1 to 0 and 2 to 1; any other value, including 0 and negatives, also falls back
            // to 0.
            switch (type)
            {
                case 1:
                    return 0;  // Function.Creatus value 1 -> DenominationType = 0
                case 2:
                    return 1;  // Function.Creatus value 2 -> DenominationType = 1
                default:
                    return 0;  // กรณีอื่น ๆ
            }
        }

        /// <summary>
        /// Same mapping as MapCreatusTypeToDenominationType: 1 gives 0, 2 gives 1, anything else
        /// gives 0.
        /// </summary>
        public int MapGenericTypeToDenominationType(int type)
        {
            switch (type)
            {
                case 1:
                    return 0;  // Function.Creatus value 1 -> DenominationType = 0
                case 2:
                    return 1;  // Function.Creatus value 2 -> DenominationType = 1
                default:
                    return 0;  // กรณีอื่น ๆ
            }
        }

        public int MapTigerStandAloneTypeToDenominationType(string type)
        {
            // Only "Coin", compared without regard to case, gives 1; every other string, null
            // included, gives 0, so type 1 is the value a coin entry maps to.
            return string.Equals(type, "Coin", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        /// <summary>
        /// Builds a new list on each call, ordered from highest to lowest value: 1000 down to 20
        /// carry type 0, and 10 down to 0.25 carry type 1.
        /// </summary>
        public List<Denomination> GetDenomations()
        {
            var results = new List<Denomination>();

            results.Add(new Denomination { denom = "1000", name = "1,000", value = 1000, type = 0 });
            results.Add(new Denomination { denom = "500", name = "500", value = 500, type = 0 });
            results.Add(new Denomination { denom = "100", name = "100", value = 100, type = 0 });
            results.Add(new Denomination { denom = "50", name = "50", value = 50, type = 0 });
            results.Add(new Denomination { denom = "20", name = "20", value = 20, type = 0 });

            results.Add(new Denomination { denom = "10", name = "10", value = 10, type = 1 });
            results.Add(new Denomination { denom = "5", name = "5", value = 5, type = 1 });
            results.Add(new Denomination { denom = "2", name = "2", value = 2, type = 1 });
            results.Add(new Denomination { denom = "1", name = "1", value = 1, type = 1 });
            // For the two fractional entries, name holds "50" and "25" while denom and value hold
            // 0.5 and 0.25, so name can't be parsed to get the value.
            results.Add(new Denomination { denom = "0.5", name = "50", value = 0.5, type = 1 });
            results.Add(new Denomination { denom = "0.25", name = "25", value = 0.25, type = 1 });

            return results;
        }

        public bool isDemoAccount()
        {
            // The comparison is exact and case-sensitive against one fixed address, so a
            // differently cased email isn't treated as the demo account.
            return SolveNorettings.Email != null && SolveNorettings.Email == "demo01@demo.example";
        }

        /// <summary>
        /// Keeps usage counters as JSON in application settings: each call reads, bumps one field
        /// and writes the whole model back.
        /// </summary>
        public void IncreaseStatCount(StatCountKey key)
        {
            try
            {
                // An empty setting starts a fresh model; invalid JSON throws, and a stored "null"
                // yields a null model that throws on increment; both are swallowed below, leaving
                // the counts unchanged.
                StatCountModel _model = string.IsNullOrEmpty(Properties.Settings.Default.StatCounts)
                ? new StatCountModel()
                : JsonConvert.DeserializeObject<StatCountModel>(Properties.Settings.Default.StatCounts);

                // A key not listed in the switch bumps nothing, but the model is still serialized
                // and saved.
                switch (key)
                {
                    case StatCountKey.op_kiosk:
                        _model.op_kiosk++;
                        break;
                    case StatCountKey.op_queue_display:
                        _model.op_queue_display++;
                        break;
                    case StatCountKey.op_custom_res_layout:
                        _model.op_custom_res_layout++;
                        break;
                    case StatCountKey.op_oblarex_show:
                        _model.op_oblarex_show++;
                        break;
                    case StatCountKey.op_plu:
                        _model.op_plu++;
                        break;
                    case StatCountKey.op_offline_mode:
                        _model.op_offline_mode++;
                        break;
                    case StatCountKey.fa_printer:
                        _model.fa_printer++;
                        break;
                    case StatCountKey.op_label_printer:
                        _model.op_label_printer++;
                        break;
                    case StatCountKey.op_buying_mode:
                        _model.op_buying_mode++;
                        break;
                    case StatCountKey.op_sub_table:
                        _model.op_sub_table++;
                        break;
                }

                // Settings.Save runs on every increment, so each call writes the settings to disk.
                Properties.Settings.Default.StatCounts = JsonConvert.SerializeObject(_model);
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            { 
            }

        }

        /// <summary>
        /// Returns true when the package has no expiry date, or when it expires within 14 days or
        /// has already expired.
        /// </summary>
        public bool CheckWarningExpiredDate(ShopMainPackageData mainPackage)
        {
            //check datetime warning
            if (string.IsNullOrWhiteSpace(mainPackage.expired_date))
            {
                return true;
            }

            DateTime currentDateTime = DateTime.Now;
            // DateTime.Parse uses the current culture, so the stored date has to be in a format
            // that culture accepts, or FormatException propagates to the caller.
            DateTime dateFromDb = DateTime.Parse(mainPackage.expired_date);
            // TotalDays is fractional and counts from now; an expiry 10.5 days ahead gives 10.5,
            // which is within 14 and warns, while one 20 days ahead doesn't.
            double diferrenceInDay = (dateFromDb - currentDateTime).TotalDays;

            // Warn when the package expires within 14 days or has already expired
            return diferrenceInDay <= 14;
        }

        /// <summary>
        /// A missing balance, missing db_stats or missing package_info each count as not over the
        /// limit.
        /// </summary>
        public bool CheckOverDataSize(UserPackageBalancesData packageBalance)
        {
            if (packageBalance == null)
            {
                return false;
            }

            if (packageBalance.db_stats == null)
            {
                return false;
            }

            if (packageBalance.package_info == null)
            {
                return false;
            }

            // Database data size plus folder size is compared with the package limit, and reaching
            // the limit counts as over: 800 plus 200 against 1000 returns true.
            var total_data_size = packageBalance.db_stats.dataSize + packageBalance.folder_size;
            return total_data_size >= packageBalance.package_info.limit_size;


        }

        /// <summary>
        /// Builds the Thai renewal warning from the package name and expiry date; a null package or
        /// an unparseable date throws to the caller.
        /// </summary>
        public string GetMessageExpiredDate(ShopMainPackageData mainPackage)
        {
            string packageName = mainPackage.package.name;
            // Formatting with the en-US culture keeps Gregorian years and Western digits, whatever
            // the machine culture.
            string expoiredate = DateTime.Parse(mainPackage.expired_date)
                .ToString("dd/MM/yyyy", new System.Globalization.CultureInfo("en-US"));

            return $"**แจ้งเตือน** : แพคแกจ {packageName} ของท่าน ใกล้หมดอายุ ในวันที่ {expoiredate} กรุณาชำระเงินเพื่อต่ออายุสมาชิกของท่าน";
        }

        /// <summary>
        /// Returns fractional days until the given date: an expiry 36 hours ahead gives 1.5, one 12
        /// hours past gives -0.5.
        /// </summary>
        public double GetDateDiff(string expired_date)
        {
            DateTime currentDateTime = DateTime.Now;
            DateTime dateFromDb = DateTime.Parse(expired_date);
            double diferrenceInDay = (dateFromDb - currentDateTime).TotalDays;

            return diferrenceInDay;
        }


        /// <summary>
        /// Unlike CheckWarningExpiredDate, an empty or missing date isn't handled here and
        /// DateTime.Parse throws.
        /// </summary>
        public bool CheckExpiredDate(ShopMainPackageData mainPackage)
        {
            DateTime currentDateTime = DateTime.Now;
            DateTime dateFromDb = DateTime.Parse(mainPackage.expired_date);
            double diferrenceInDay = (dateFromDb - currentDateTime).TotalDays;

            // Compare DateTime values
            if (diferrenceInDay < 0)
            {
                // Only a negative difference, a date already in the past by any fraction of a day,
                // counts as expired; zero and positive differences both return false.
                return true; // already expired
            }
            else if (diferrenceInDay == 0)
            {
                return false;
            }
            else if (diferrenceInDay > 0)
            {
                return false; // not expired yet
            }

            return false;
        }

        /// <summary>
        /// Builds a new list of seven options on each call, so callers can change or filter it
        /// without affecting later calls.
        /// </summary>
        public List<LanguageOption> DefaultLanguageOptions()
		{
            return new List<LanguageOption>
            {
                new LanguageOption { Code = "TH", Name = "ไทย", Flag = "🇹🇭" },
                new LanguageOption { Code = "EN", Name = "English", Flag = "🇺🇸" },
                new LanguageOption { Code = "CN", Name = "中文", Flag = "🇨🇳" },
                new LanguageOption { Code = "RU", Name = "Русский", Flag = "🇷🇺" },
                new LanguageOption { Code = "JP", Name = "日本語", Flag = "🇯🇵" },
                new LanguageOption { Code = "LA", Name = "ລາວ", Flag = "LA" },
                new LanguageOption { Code = "MM", Name = "မြန်မာပြည်", Flag = "MM" }
            };
		}

        /// <summary>
        /// Picks the options shown to the user from the shop's language settings, falling back to
        /// the full default list when settings are missing, yield no known language or throw.
        /// </summary>
        public List<LanguageOption> GetFilteredLanguageOptions()
        {
            // mapping languageCode in list language setting
            // "th-TH", "TH"
            // "en", "EN"
            // "zh-CN", "CN"
            // "ru-RU", "RU"
            // "ja-JP", "JP"
            // "lo-LA", "LA"
            // "my-MM", "MM"

            var languageMap = new Dictionary<string, string>
            {
                { "th-TH", "TH" },
                { "en", "EN" },
                { "zh-CN", "CN" },
                { "ru-RU", "RU" },
                { "ja-JP", "JP" },
                { "lo-LA", "LA" },
                { "my-MM", "MM" }
            };

            // The defaults are built before the try, so the catch path can still return them.
            var DefaultOptions = DefaultLanguageOptions();

            try
            {
                // Null-conditional access lets a missing settings object or list fall through to
                // the defaults without an exception.
                var settings = SolveNorettings?.ExtraSettingsObj?.languageSettings;
                if (settings != null && settings.Count > 0)
                {
                    var filteredOptions = new List<LanguageOption>();

                    // Sort by displayOrder and filter visible items
                    var visibleSettings = settings
                        .Where(s => s.IsVisible)
                        .OrderBy(s => s.DisplayOrder)
                        .ToList();

                    foreach (var setting in visibleSettings)
                    {
                        string optionCode;
                        // Codes missing from languageMap are skipped; a null LanguageCode makes
                        // TryGetValue throw, which the catch turns into the default list.
                        if (languageMap.TryGetValue(setting.LanguageCode, out optionCode))
                        {
                            // Find the corresponding LanguageOption
                            var option = DefaultOptions.FirstOrDefault(o => o.Code == optionCode);
                            if (option != null)
                            {
                                filteredOptions.Add(option);
                            }
                        }
                    }

                    // Return filtered options if we have any, otherwise return all defaults
                    if (filteredOptions.Count > 0)
                    {
                        return filteredOptions;
                    }
                }
            }
            catch
            {
                // If anything fails, fall back to default languages
            }

            return DefaultOptions;
        }

        //For User
        public void UpdateUserDisplayLanguageIndex(string lang)
		{
            // The lang argument is first turned into a culture code, the form that
            // languageSettings stores.
            try
            {
                // Convert lang to culture code format
                var currentLangCode = GetCultureInfoBy(lang);

                // Find the index of current language in visible languages
                var i = SolveNorettings.ExtraSettingsObj.languageSettings
                .FindIndex(ls => ls.IsVisible && currentLangCode == ls.LanguageCode);

                UserDisplayLanguageIndex = (i >= 0) ? i : -1;                
            }
            catch
            {
                // A missing ExtraSettingsObj or languageSettings throws and ends here, so names
                // are then shown unsplit.
                UserDisplayLanguageIndex = -1;
            }
           
        }

		/// <summary>
		/// When enabled, picks the segment of a category name at UserDisplayLanguageIndex; a
		/// disabled feature returns the name untrimmed, while every other path trims.
		/// </summary>
		public string CategoryNameFromSelectedLanguage(string originalName)
		{
            // Check if language display feature is enabled
            if (!SolveNorettings.ExtraSettingsSnapshot.isShowProductNameByLanguage)
            {
                return originalName; // Return original name if feature not enabled
            }

            string result = originalName;

            // Categories split on a space by default, so with a space separator "Alpha Beta" and
            // index 1 yields "Beta".
            var separator = SolveNorettings.ExtraSettingsSnapshot.categoryLanguageSeparator ?? " ";
            // StringSplitOptions.None keeps empty segments, so two separators in a row still
            // occupy an index and the positions stay aligned with the language list.
            string[] parts = originalName.Split(new[] { separator }, StringSplitOptions.None);

            int index = UserDisplayLanguageIndex;

            // An index of -1 or one past the last segment keeps the whole name; a name with no
            // separator has one part, so only index 0 takes that part.
            if (index < parts.Length && index != -1)
            {
                result = parts[index];
            }

            return result.Trim();
        }

		/// <summary>
		/// Same selection as CategoryNameFromSelectedLanguage, but for product names and with a
		/// line break as the default separator.
		/// </summary>
		public string ProductNameFromSelectedLanguage(string originalName)
		{
            // Check if language display feature is enabled
            if (!SolveNorettings.ExtraSettingsSnapshot.isShowProductNameByLanguage)
            {
                return originalName; // Return original name if feature not enabled
            }

            string result = originalName;

            // Split the string using the separator
            string separator = SolveNorettings.ExtraSettingsSnapshot.productNameLanguageSeparator ?? "\n";
            // With the default separator, "Name A\nName B" splits into two parts, and index 1
            // gives "Name B".
            string[] parts = originalName.Split(new[] { separator }, StringSplitOptions.None);

            // Get the Index to select the specific part
            int index = UserDisplayLanguageIndex;

            // Check if the index is valid
            if (index < parts.Length && index != -1)
            {
                result = parts[index];
            }

            return result.Trim();
		}

        //For kitchen

        public void UpdateKitchenOrderLanguageIndex()
        {
            // The kitchen print language is stored already as a culture code, so it is compared
            // directly with LanguageCode without conversion.
            try
            {
                var currentLangCode = SolveNorettings.ExtraSettingsObj.kitchenPrintLanguageCode;
                // An unset kitchen language leaves the index at -1, which makes kitchen tickets
                // print names unsplit.
                if (currentLangCode == null || currentLangCode == "")
                {
                    KitchenOrderLanguageIndex = -1;
                    return;
                }

                // Find the index of current language in visible languages
                var i = SolveNorettings.ExtraSettingsObj.languageSettings
                .FindIndex(ls => ls.IsVisible && currentLangCode == ls.LanguageCode);

                KitchenOrderLanguageIndex = (i >= 0) ? i : -1;
            }
            catch
            {
                KitchenOrderLanguageIndex = -1;
            }

        }

        public void UpdateReceiptLanguageIndex()
        {
            try
            {
                // Works like UpdateKitchenOrderLanguageIndex, but takes its code from the payment
                // receipt print setting and fills ReceiptLanguageIndex.
                var currentLangCode = SolveNorettings.ExtraSettingsObj.paymentReceiptPrintLanguageCode;

                if (currentLangCode == null || currentLangCode == "")
                {
                    ReceiptLanguageIndex = -1;
                    return;
                }

                // Find the index of current language in visible languages
                var i = SolveNorettings.ExtraSettingsObj.languageSettings
                .FindIndex(ls => ls.IsVisible && currentLangCode == ls.LanguageCode);

                ReceiptLanguageIndex = (i >= 0) ? i : -1;
            }
            catch
            {
                ReceiptLanguageIndex = -1;
            }
        }

        /// <summary>
        /// An index of -1 returns early here, so receipts print the stored name unchanged and
        /// untrimmed when no receipt language is set.
        /// </summary>
        public string ProductNameForPrintingReceipt(string originalName)
        {
            // Check if language display feature is enabled
            if (!SolveNorettings.ExtraSettingsSnapshot.isShowProductNameByLanguage || ReceiptLanguageIndex == -1)
            {
                return originalName; // Return original name if feature not enabled
            }

            string result = originalName;

            // Split the string using the separator
            string separator = SolveNorettings.ExtraSettingsSnapshot.productNameLanguageSeparator ?? "\n";
            string[] parts = originalName.Split(new[] { separator }, StringSplitOptions.None);

            // Get the Index to select the specific part
            int index = ReceiptLanguageIndex;

            // Check if the index is valid
            if (index < parts.Length && index != -1)
            {
                result = parts[index];
            }

            return result.Trim();
        }

        /// <summary>
        /// Same selection as ProductNameForPrintingReceipt, but driven by KitchenOrderLanguageIndex
        /// for kitchen tickets.
        /// </summary>
        public string ProductNameForPrintingKitchenOrder(string originalName)
        {
            // Check if language display feature is enabled
            if (!SolveNorettings.ExtraSettingsSnapshot.isShowProductNameByLanguage || KitchenOrderLanguageIndex == -1)
            {
                return originalName; // Return original name if feature not enabled
            }

            string result = originalName;

            // Split the string using the separator
            string separator = SolveNorettings.ExtraSettingsSnapshot.productNameLanguageSeparator ?? "\n";
            string[] parts = originalName.Split(new[] { separator }, StringSplitOptions.None);

            // Get the Index to select the specific part
            int index = KitchenOrderLanguageIndex;

            // Check if the index is valid
            if (index < parts.Length && index != -1)
            {
                result = parts[index];
            }

            return result.Trim();
        }

        /// <summary>
        /// Returns the shop's receipt template when one is set; otherwise a new default whose title
        /// depends on whether the shop is VAT-registered.
        /// </summary>
        public TemplateReceiptAbbreviate GetTemplateReceiptAbbreviate(Shop myShop)
		{
            TemplateReceiptAbbreviate abb;
            if (myShop.printing_template != null)
            {
                var printing_template = myShop.printing_template;
                if (printing_template.receipt_abbreviate != null)
                {
                    abb = printing_template.receipt_abbreviate;
                }
                else
                {
                    abb = new TemplateReceiptAbbreviate();
                    // The default object's receipt_title is dereferenced right after construction,
                    // so TemplateReceiptAbbreviate has to create it in its constructor or
                    // initializer.
                    abb.receipt_title.value = myShop.register_vat ? @"CustomFontReceiptTitleAbb".Translate() : @"CustomFontReceiptTitleNoVat".Translate();
                }
            }
            else
            {
                abb = new TemplateReceiptAbbreviate();
                abb.receipt_title.value = myShop.register_vat ? @"CustomFontReceiptTitleAbb".Translate() : @"CustomFontReceiptTitleNoVat".Translate();
            }
            return abb;
        }

        /// <summary>
        /// Returns the shop's tax-invoice template when present, else a new default; unlike the
        /// receipt template, the default keeps its own title.
        /// </summary>
        public TemplateTaxInvoiceAbbreviate GetTemplateTaxInvoiceAbbreviate(Shop myShop)
        {
            TemplateTaxInvoiceAbbreviate abb;
            if (myShop.printing_template != null)
            {
                var printing_template = myShop.printing_template;
                if (printing_template.tax_invoice_abbreviate != null)
                {
                    abb = printing_template.tax_invoice_abbreviate;
                }
                else
                {
                    abb = new TemplateTaxInvoiceAbbreviate();
                }
            }
            else
            {
                abb = new TemplateTaxInvoiceAbbreviate();
            }
            return abb;
        }

        /// <summary>
        /// Returns the payment label printed on an abbreviated tax invoice; multi-channel payments
        /// get one fixed label before pay_type is examined.
        /// </summary>
        public string GetPaymentTypeNameForTaxInvoiceAbbreviate(SegmentDetail segmentDetail, bool multiChannelPayment, Shop myShop)
        {
            if (multiChannelPayment)
            {
                return "หลายช่องทาง";
            }

            var payType = segmentDetail.pay_type;
            var abb = GetTemplateTaxInvoiceAbbreviate(myShop);

            // Pay types not listed in the switch keep "-" as their label.
            var payment_name = "-";
            // ระบุเป็น Payment onsite
            switch (payType)
            {
                case (int)Model.Enum.PaymentType.SellOnCredit:
                    payment_name = abb.sell_on_credit.value;
                    break;
                case (int)Model.Enum.PaymentType.Cash:
                    payment_name = abb.cash.value;
                    break;
                case (int)Model.Enum.PaymentType.Credit:
                    payment_name = abb.credit_card.value;
                    break;
                case (int)Model.Enum.PaymentType.Transfer:
                    payment_name = abb.transfer.value;
                    break;
                case (int)Model.Enum.PaymentType.QRCode:
                    payment_name = abb.qrcode.value;
                    break;
                case (int)Model.Enum.PaymentType.Debit:
                    payment_name = abb.debit_card.value;
                    break;
                case (int)Model.Enum.PaymentType.Online:
                    // An online payment without details, or whose name is "Other", uses the
                    // template's generic online label; otherwise the provider's Thai name is
                    // shown.
                    if (segmentDetail.online_pay_detail == null || segmentDetail.online_pay_detail.name.Equals("Other"))
                    {
                        payment_name = abb.online.value;
                    }
                    else
                    {
                        payment_name = segmentDetail.online_pay_detail.th_name;
                    }
                    break;
                case (int)Model.Enum.PaymentType.FoodDelivery:
                    // Food delivery without details, or named "Other", uses a fixed Thai label;
                    // otherwise the delivery service's own name is used.
                    if (segmentDetail.food_delivery_detail == null || segmentDetail.food_delivery_detail.name.Equals("Other"))
                    {
                        payment_name = "เดลิเวอรี่";
                    }
                    else
                    {
                        payment_name = segmentDetail.food_delivery_detail.name;
                    }
                    break;
                // Marketplace and tap-to-pay types use fixed literal names and ignore the
                // template.
                case (int)Model.Enum.PaymentType.SHOPEE:
                    payment_name = "Shopee";
                    break;
                case (int)Model.Enum.PaymentType.LAZADA:
                    payment_name = "Lazada";
                    break;
                case (int)Model.Enum.PaymentType.Tiktok:
                    payment_name = "TikTok";
                    break;
                case (int)Model.Enum.PaymentType.EDC:
                    // EDC payments without edc_detail print a plain "EDC"; otherwise SegmentDetail
                    // builds a short name.
                    if (segmentDetail.edc_detail == null)
                    {
                        payment_name = "EDC";
                    }
                    else
                    {
                        payment_name = segmentDetail.GetEDCShortPaymentName();
                    }
                    break;
                case (int)Model.Enum.PaymentType.QRCodeKbank:
                    payment_name = abb.qrcode_kbank.value;
                    break;
                case (int)Model.Enum.PaymentType.BeamQR:
                    payment_name = "คิวอาร์ (BEAM)";
                    break;
                case (int)Model.Enum.PaymentType.TapToPay:
                    payment_name = "Tap to Pay";
                    break;
            }
            return payment_name;
        }

        /// <summary>
        /// Same mapping as GetPaymentTypeNameForTaxInvoiceAbbreviate, but labels come from the
        /// receipt template and the multi-payment flag is the last parameter.
        /// </summary>
        public string GetPaymentTypeName(SegmentDetail segmentDetail, Shop myShop, bool isMultiplePay)
        {
            if (isMultiplePay)
            {
                return "หลายช่องทาง";
            }

            var payType = segmentDetail.pay_type;
            var abb = GetTemplateReceiptAbbreviate(myShop);

            var payment_name = "-";
            // ระบุเป็น Payment onsite
            switch (payType)
            {
                case (int)Model.Enum.PaymentType.SellOnCredit:
                    payment_name = abb.sell_on_credit.value;
                    break;
                case (int)Model.Enum.PaymentType.Cash:
                    payment_name = abb.cash.value;
                    break;
                case (int)Model.Enum.PaymentType.Credit:
                    payment_name = abb.credit_card.value;
                    break;
                case (int)Model.Enum.PaymentType.Transfer:
                    payment_name = abb.transfer.value;
                    break;
                case (int)Model.Enum.PaymentType.QRCode:
                    payment_name = abb.qrcode.value;
                    break;
                case (int)Model.Enum.PaymentType.Debit:
                    payment_name = abb.debit_card.value;
                    break;
                case (int)Model.Enum.PaymentType.Online:
                    if (segmentDetail.online_pay_detail == null || segmentDetail.online_pay_detail.name.Equals("Other"))
                    {
                        payment_name = abb.online.value;
                    }
                    else
                    {
                        payment_name = segmentDetail.online_pay_detail.th_name;
                    }
                    break;
                case (int)Model.Enum.PaymentType.FoodDelivery:
                    if (segmentDetail.food_delivery_detail == null || segmentDetail.food_delivery_detail.name.Equals("Other"))
                    {
                        payment_name = "เดลิเวอรี่";
                    }
                    else
                    {
                        payment_name = segmentDetail.food_delivery_detail.name;
                    }
                    break;
                case (int)Model.Enum.PaymentType.SHOPEE:
                    payment_name = "Shopee";
                    break;
                case (int)Model.Enum.PaymentType.LAZADA:
                    payment_name = "Lazada";
                    break;
                case (int)Model.Enum.PaymentType.Tiktok:
                    payment_name = "TikTok";
                    break;
                case (int)Model.Enum.PaymentType.EDC:
                    if (segmentDetail.edc_detail == null)
                    {
                        payment_name = "EDC";
                    }
                    else
                    {
                        payment_name = segmentDetail.GetEDCShortPaymentName();
                    }
                    break;
                case (int)Model.Enum.PaymentType.QRCodeKbank:
                    payment_name = abb.qrcode_kbank.value;
                    break;
                case (int)Model.Enum.PaymentType.BeamQR:
                    payment_name = "คิวอาร์ (BEAM)";
                    break;
                case (int)Model.Enum.PaymentType.TapToPay:
                    payment_name = "Tap to Pay";
                    break;
            }
            return payment_name;
        }

        /// <summary>
        /// Spells an amount in Thai baht and satang words; input that doesn't parse counts as zero,
        /// and any exception returns "-".
        /// </summary>
        public string ThaiBaht(string txt)
		{
			try
			{
				string bahtTxt = "", n, bahtTH = "";
				double amount;
				try
				{
					amount = Convert.ToDouble(txt);
				}
				catch
				{
					amount = 0;
				}
				// "####.00" always gives two decimals but no leading zero, so 0.5 becomes ".50",
				// with an empty integer part and "50" as the decimals.
				bahtTxt = amount.ToString("####.00");
				string[] num = { "ศูนย์", "หนึ่ง", "สอง", "สาม", "สี่", "ห้า", "หก", "เจ็ด", "แปด", "เก้า", "สิบ" };
				// rank covers seven positions up to millions, so an integer part of eight or more
				// digits indexes past the array and ends in the catch returning "-".
				string[] rank = { "", "สิบ", "ร้อย", "พัน", "หมื่น", "แสน", "ล้าน" };
				string[] token = bahtTxt.Split('.');
				string intVal = token[0];
				string decVal = token[1];
				// Only an amount that rounds to zero takes this branch, and it gets the whole
				// zero-baht phrase.
				if (Convert.ToDouble(bahtTxt) == 0)
				{
					bahtTH = "ศูนย์บาทถ้วน";
				}
				else
				{
					// Digits are read left to right and zeros are skipped entirely, so 105 yields
					// the hundreds word and the units word with nothing for the zero tens.
					for (int i = 0; i < intVal.Length; i++)
					{
						n = intVal.Substring(i, 1);
						if (n != "0")
						{
							// A final 1 takes the special word only when more digits precede it: 1
							// reads as plain one, while 21 ends with the special form.
							if ((i == (intVal.Length - 1)) && (n == "1") && intVal.Length > 1)
							{
								bahtTH += "เอ็ด";
							}
							else if ((i == (intVal.Length - 2)) && (n == "2"))
							{
								bahtTH += "ยี่";
							}
							else if ((i == (intVal.Length - 2)) && (n == "1"))
							{
								bahtTH = bahtTH + "";
							}
							else
							{
								bahtTH += num[Convert.ToInt32(n)];
							}
							// The rank word comes from the digit's distance from the right: for
							// 345 the 3 gets hundreds, the 4 tens and the 5 none.
							bahtTH += rank[(intVal.Length - i) - 1];
						}
					}
					bahtTH += "บาท";
					// Exactly "00" ends with the word meaning a whole baht amount; otherwise the
					// two decimal digits are spelled as a number of satang.
					if (decVal == "00")
					{
						bahtTH += "ถ้วน";
					}
					else
					{
						for (int i = 0; i < decVal.Length; i++)
						{
							n = decVal.Substring(i, 1);
							if (n != "0")
							{
								// The decimals reuse the integer rules over two digits: "50" reads
								// as fifty satang, "21" ends with the special final one, and "01"
								// reads as plain one because its first digit is 0.
								if ((i == decVal.Length - 1) && (n == "1") && decVal.Substring(0, 1) != "0")
								{
									bahtTH += "เอ็ด";
								}
								else if ((i == (decVal.Length - 2)) && (n == "2"))
								{
									bahtTH += "ยี่";
								}
								else if ((i == (decVal.Length - 2)) && (n == "1"))
								{
									bahtTH = bahtTH + "";
								}
								else
								{
									bahtTH += num[Convert.ToInt32(n)];
								}
								bahtTH += rank[(decVal.Length - i) - 1];
							}
						}
						bahtTH += "สตางค์";
					}
				}
				return bahtTH;
			}
			catch (Exception)
			{
				// Any failure, such as a negative amount whose "-" sign can't be converted to a
				// digit index, returns "-" instead of throwing.
				return "-";
			}
		}
	}
}
