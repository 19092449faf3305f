/*
 * Adds UI and diagnostic helpers to the shared Utility class: Prism confirm dialogs that report
 * the pressed button through a callback, pass-throughs to RoundingMath for price and discount
 * rounding, lookups for member types, sex values and delivery icons, selection of a local IPv4
 * address, and Telegram reporting. Discount-rounding rules are read from the loaded settings and
 * cached until the extra-settings string reference changes. Session-expiry reports come from
 * GetSessionTokenDiagnostics, which decodes JWT payloads locally to compare stored expiry times
 * with their exp claims. It also describes the token from a 401 recorded by
 * SetLastUnauthorizedToken within ten minutes when that token differs from the stored one.
 * Telegram text flows from NotifyTelegramValneLix, which picks bot, chat and thread per channel
 * and splits long text into pages, to NotifyTelegram, which posts each page to the Bot API
 * sendMessage method.
 */
using Newtonsoft.Json;
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Views;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace solbeto.Helper
{
    public sealed partial class Utility
    {
        /// <summary>
        /// Shows the standard confirm view and maps its result to a bool that is true only for
        /// ButtonResult.Yes; No, Cancel or any other result gives false. The returned task is
        /// already completed, so awaiting it does not wait for the user; the answer arrives only
        /// through the callback.
        /// </summary>
        public Task ShowConfirmDialogAsync(string header, string content, string yesButton, string noButton, string identifier, Action<bool> callback)
        {
            // Without a dialog service nothing is shown and the callback is never invoked, so
            // callers must not depend on it running.
            if (DialogService == null)
                return Task.CompletedTask;

            try
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("header", header);
                parameters.Add("content", content);
                parameters.Add("yesButton", yesButton);
                parameters.Add("noButton", noButton);
                // The kiosk flag is read at call time and passed along with the four texts.
                parameters.Add("isKioskMode", isKioskMode);

                // The lambda receives the dialog result; a null callback is tolerated by the
                // null-conditional invoke.
                DialogService.ShowDialogSafe(nameof(PrismConfirmDialogView), parameters, result =>
                {
                    callback?.Invoke(result.Result == ButtonResult.Yes);
                });
            }
            catch (Exception ex)
            {
            }

            return Task.CompletedTask;
        }


        /// <summary>
        /// Unlike ShowConfirmDialogAsync, the callback gets an object: the string "isReTryBtn" when
        /// the dialog closes with ButtonResult.Retry, otherwise a boxed bool that is true only for
        /// Yes. Callers must check the argument's type before using it. It returns void, so it
        /// cannot be awaited.
        /// </summary>
        public void ShowEDCConfirmDialogAsync(string header, string content, string yesButton, string noButton, string retryButton, string identifier, Action<object> callback)
        {
            if (DialogService == null)
                return;

            try
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("header", header);
                parameters.Add("content", content);
                parameters.Add("yesButton", yesButton);
                parameters.Add("noButton", noButton);
                parameters.Add("isKioskMode", isKioskMode);

                // A null, empty or whitespace retryButton omits the retryButton parameter entirely
                // rather than passing a blank label.
                if (!string.IsNullOrWhiteSpace(retryButton))
                {
                    parameters.Add("retryButton", retryButton);

                }

                DialogService.ShowDialogSafe(nameof(PrismConfirmDialogView), parameters, result =>
                {
                    
                    // Retry is tested before the Yes comparison, so a Retry result never reaches
                    // the bool branch.
                    if (result.Result == ButtonResult.Retry)
                    {
                        callback?.Invoke("isReTryBtn");
                    }
                    else
                    {
                        callback?.Invoke(result.Result == ButtonResult.Yes);
                    }

                        
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same parameters, retry handling and callback contract as ShowEDCConfirmDialogAsync, but
        /// it opens PrismConfirmFullScreenDialogView instead of the standard confirm view.
        /// </summary>
        public void ShowEDCConfirmFullScreenDialogAsync(string header, string content, string yesButton, string noButton, string retryButton, string identifier, Action<object> callback)
        {
            if (DialogService == null)
                return;

            try
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("header", header);
                parameters.Add("content", content);
                parameters.Add("yesButton", yesButton);
                parameters.Add("noButton", noButton);
                parameters.Add("isKioskMode", isKioskMode);

                if (!string.IsNullOrWhiteSpace(retryButton))
                {
                    parameters.Add("retryButton", retryButton);

                }

                DialogService.ShowDialogSafe(nameof(PrismConfirmFullScreenDialogView), parameters, result =>
                {

                    if (result.Result == ButtonResult.Retry)
                    {
                        callback?.Invoke("isReTryBtn");
                    }
                    else
                    {
                        callback?.Invoke(result.Result == ButtonResult.Yes);
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }


        /// <summary>
        /// Opens the standard confirm view with isDeleteMode set to true in addition to the usual
        /// texts; the callback receives true only for ButtonResult.Yes.
        /// </summary>
        public void ShowDeleteDialogAsync(string header, string content, string yesButton, string noButton, string identifier, Action<bool> callback)
        {
            if (DialogService == null)
                return;

            try
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Add("header", header);
                parameters.Add("content", content);
                parameters.Add("yesButton", yesButton);
                parameters.Add("noButton", noButton);
                parameters.Add("isKioskMode", isKioskMode);
                parameters.Add("isDeleteMode", true);

                DialogService.ShowDialogSafe(nameof(PrismConfirmDialogView), parameters, result =>
                {
                    callback?.Invoke(result.Result == ButtonResult.Yes);
                });
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// True only when the member's type id maps to "Member" through GetMemberTypeByID; a null
        /// member gives false, and so does any other id, including the one that maps to "General".
        /// </summary>
        public bool isMemberType(Member member)
        {
            if (member == null)
            {
                return false;
            }
            return GetMemberTypeByID(member.type._id).Equals("Member");
        } 

        /// <summary>
        /// Pass-throughs so callers reach RoundingMath through Utility; the double and decimal
        /// overloads of AdjustRoundingNumber forward their arguments unchanged.
        /// </summary>
        public double GetDivideValue(double roundingValue) =>
            RoundingMath.DivideValue(roundingValue);

        public double AdjustRoundingNumber(double value, int _type, double roundingValue, bool isDiscount = false) =>
            RoundingMath.Adjust(value, _type, roundingValue, isDiscount);

        public decimal AdjustRoundingNumber(decimal value, int _type, double roundingValue, bool isDiscount = false) =>
            RoundingMath.Adjust(value, _type, roundingValue, isDiscount);

        // ----- Discount-rounding settings (cached) -----

        private DiscountRoundingCache GetDiscountRoundingSetting()
        {
            // Builds or reuses the parsed product and bill discount-rounding settings. The cache
            // key is the extraSettings string compared by reference, so a reload that assigns a
            // new string instance rebuilds the cache even if the text is equal, while the same
            // instance returns the cached object without parsing.
            var settings = SolveNorettings;
            var json = settings?.extraSettings;
            var cached = _discountRoundingCache;
            // ReferenceEquals also matches two nulls, so with no settings loaded the defaults
            // built on the first call keep being reused.
            if (cached != null && ReferenceEquals(cached.Json, json))
            {
                return cached;
            }

            var extra = settings?.ExtraSettingsSnapshot;
            // A missing snapshot or a missing rule object falls back to a fresh
            // DiscountRoundingSettings, whose rule and value are then normalized like stored ones.
            var prodRounding = extra?.orderDiscountRounding ?? new DiscountRoundingSettings();
            var billRounding = extra?.billDiscountRounding ?? new DiscountRoundingSettings();

            // Each rule and step is normalized once here, so the per-call Adjust methods below
            // only read cached numbers.
            var productParsed = (
                RoundingMath.NormalizeDiscountRule(prodRounding.rule),
                RoundingMath.NormalizeDiscountStep(prodRounding.ruleValue)
            );
            var billParsed = (
                RoundingMath.NormalizeDiscountRule(billRounding.rule),
                RoundingMath.NormalizeDiscountStep(billRounding.ruleValue)
            );

            var result = new DiscountRoundingCache(json, productParsed.Item1, productParsed.Item2, billParsed.Item1, billParsed.Item2);
            // Storing the result together with the json it was built from is what lets the next
            // call's reference check hit.
            _discountRoundingCache = result;
            return result;
        }

        /// <summary>
        /// Both getters return the cached, already normalized pair for the product (order) or bill
        /// level, so repeated calls cost only the reference check.
        /// </summary>
        public (int productRule, double productValue) GetOrderDiscountRoundingSetting()
        {
            var parsed = GetDiscountRoundingSetting();
            return (parsed.ProductRule, parsed.ProductValue);
        }

        public (int billRule, double billValue) GetBillDiscountRoundingSetting()
        {
            var parsed = GetDiscountRoundingSetting();
            return (parsed.BillRule, parsed.BillValue);
        }

        /// <summary>
        /// Product-level discount rounding with the cached product rule and step; priceRoundingRule
        /// is passed through for RoundingMath to combine with them. The double overload below
        /// follows the same path.
        /// </summary>
        public decimal AdjustProductDiscountRounding(decimal discount, decimal price, int priceRoundingRule)
        {
            var parsed = GetDiscountRoundingSetting();
            return RoundingMath.ApplyDiscountRounding(discount, price, priceRoundingRule, parsed.ProductRule, parsed.ProductValue);
        }

        public double AdjustProductDiscountRounding(double discount, double price, int priceRoundingRule)
        {
            var parsed = GetDiscountRoundingSetting();
            return RoundingMath.ApplyDiscountRounding(discount, price, priceRoundingRule, parsed.ProductRule, parsed.ProductValue);
        }

        /// <summary>
        /// Overload for a discount that carries its own rounding rule and value: they are resolved
        /// through ResolveStoredDiscountRounding instead of the settings cache, so the result does
        /// not depend on the current settings.
        /// </summary>
        public decimal AdjustProductDiscountRounding(decimal discount, decimal price, int priceRoundingRule, int discountRoundingRule, double discountRoundingRuleValue)
        {
            var (normalizedRule, normalizedValue) = RoundingMath.ResolveStoredDiscountRounding(discountRoundingRule, discountRoundingRuleValue);
            return RoundingMath.ApplyDiscountRounding(discount, price, priceRoundingRule, normalizedRule, normalizedValue);
        }

        /// <summary>
        /// Bill-level counterpart: the same RoundingMath call, but with the cached bill rule and
        /// step and the bill total as the base amount. The double overload below matches it.
        /// </summary>
        public decimal AdjustBillDiscountRounding(decimal discount, decimal billTotal, int billRoundingRule)
        {
            var parsed = GetDiscountRoundingSetting();
            return RoundingMath.ApplyDiscountRounding(discount, billTotal, billRoundingRule, parsed.BillRule, parsed.BillValue);
        }

        public double AdjustBillDiscountRounding(double discount, double billTotal, int billRoundingRule)
        {
            var parsed = GetDiscountRoundingSetting();
            return RoundingMath.ApplyDiscountRounding(discount, billTotal, billRoundingRule, parsed.BillRule, parsed.BillValue);
        }

        /// <summary>
        /// Maps one of two fixed type ids to "Member" or "General"; any other id yields the empty
        /// string, which isMemberType treats as not a member. The comparison is exact and
        /// case-sensitive, and a null id throws because Equals is called on it.
        /// </summary>
        public string GetMemberTypeByID(string id)
        {
            if (id.Equals("5afbbbed5d7e6f62d0b11689"))
            {
                return "Member";
            } else if (id.Equals("5afbbbf45d7e6f62d0b1168a")) {
                return "General";
            }

            return "";

        }

        /// <summary>
        /// Turns the stored sex text into an index: "no_gender" is 0, "male" 1, "female" 2, and any
        /// other value also 0. Matching is ordinal and case-sensitive, so "Male" gives 0.
        /// </summary>
        public int GetSexIndex(string sex)
        {
            if (sex.Equals("no_gender"))
            {
                return 0;
            } else if (sex.Equals("male"))
            {
                return 1;
            } else if (sex.Equals("female"))
            {
                return 2;
            }

            return 0;
        }

        /// <summary>
        /// Reverse of GetSexIndex, taking the index as a string: "1" gives "male", "2" gives
        /// "female", anything else including "0" gives "no_gender". For example
        /// GetSexName(GetSexIndex("female").ToString()) returns "female".
        /// </summary>
        public string GetSexName(string sex)
        {
            if (sex.Equals("1"))
            {
                return "male";
            } else if (sex.Equals("2"))
            {
                return "female";
            }

            return "no_gender";
        }

        /// <summary>
        /// Maps a carrier display name to its icon file by exact, case-sensitive match; any
        /// unlisted name, including null, falls to the default branch, which reuses the icon of one
        /// of the listed carriers.
        /// </summary>
        public string GetDeliveryIcon(string deliveryName)
        {
            string _displayDelivery;
            switch (deliveryName)
            {
                case "Kerry Express":
                    _displayDelivery = "delivery_kerry.png";
                    break;
                case "Thailand Thai Post":
                    _displayDelivery = "delivery_thai_post.png";
                    break;
                case "SCG EXPRESS":
                    _displayDelivery = "delivery_scg.png";
                    break;
                case "Flash Express":
                    _displayDelivery = "delivery_flash.png";
                    break;
                case "J&T Express Thailand":
                    _displayDelivery = "delivery_jandt.png";
                    break;
                case "Ninja Van":
                    _displayDelivery = "delivery_ninja.png";
                    break;
                case "LEX tracking":
                    _displayDelivery = "delivery_lazada.png";
                    break;
                case "Lalamove":
                    _displayDelivery = "delivery_lalamove.png";
                    break;
                case "SKOOTAR":
                    _displayDelivery = "delivery_skoota.png";
                    break;
                case "Grab":
                    _displayDelivery = "delivery_grab.png";
                    break;
                case "LINE MAN":
                    _displayDelivery = "delivery_line_man.png";
                    break;
                case "เก็ท (GET)":
                    _displayDelivery = "delivery_get.png";
                    break;
                default:
                    _displayDelivery = "delivery_thai_post.png";
                    break;
            }

            // WPF pack URI into the OBLAREX assembly, so each image must be compiled into it as a
            // resource.
            return $"pack://application:,,,/OBLAREX;component/Images/{_displayDelivery}";
        }

        /// <summary>
        /// Scores every candidate IPv4 address instead of taking the first one found. Falls back to
        /// the DNS-based GetLocalIPAddressLegacy when no candidate qualifies, and returns an empty
        /// string if enumeration throws.
        /// </summary>
        public string GetLocalIPAddress()
        {
            try
            {
                // Pick the best IPv4 address from the network interfaces: a default gateway,
                // a wired or wireless adapter and a private range all raise the score.
                string bestAddress = null;
                int bestScore = int.MinValue;
                int bestInterfaceOrder = int.MaxValue;

                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are not up, and loopback or tunnel adapters, are never
                    // considered.
                    if (ni.OperationalStatus != OperationalStatus.Up ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;

                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    bool hasDefaultGateway = false;
                    foreach (GatewayIPAddressInformation gw in ipProps.GatewayAddresses)
                    {
                        if (gw.Address != null && gw.Address.AddressFamily == AddressFamily.InterNetwork &&
                            gw.Address.GetAddressBytes().Any(b => b != 0))
                        {
                            hasDefaultGateway = true;
                            break;
                        }
                    }

                    int interfaceOrder;
                    // The IPv4 interface index breaks ties between equal scores, the lower index
                    // winning; an adapter whose IPv4 properties throw gets int.MaxValue and so
                    // loses any tie.
                    try { interfaceOrder = ipProps.GetIPv4Properties().Index; }
                    catch { interfaceOrder = int.MaxValue; }

                    foreach (UnicastIPAddressInformation ip in ipProps.UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte[] bytes = ip.Address.GetAddressBytes();
                        // Loopback 127.x.x.x and link-local 169.254.x.x addresses are skipped.
                        if (bytes[0] == 127 || (bytes[0] == 169 && bytes[1] == 254)) continue;

                        int score = 0;
                        if (hasDefaultGateway) score += 100;
                        switch (ni.NetworkInterfaceType)
                        {
                            case NetworkInterfaceType.Ethernet:
                            case NetworkInterfaceType.Ethernet3Megabit:
                            case NetworkInterfaceType.FastEthernetT:
                            case NetworkInterfaceType.FastEthernetFx:
                            case NetworkInterfaceType.GigabitEthernet:
                                score += 40;
                                break;
                            case NetworkInterfaceType.Wireless80211:
                                score += 20;
                                break;
                        }
                        if (IsPrivateIPv4(bytes)) score += 10;

                        // The strict comparisons keep the first address seen when two addresses on
                        // one interface tie, because they share the same interfaceOrder.
                        if (score > bestScore ||
                            (score == bestScore && interfaceOrder < bestInterfaceOrder))
                        {
                            bestScore = score;
                            bestInterfaceOrder = interfaceOrder;
                            bestAddress = ip.Address.ToString();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(bestAddress))
                    return bestAddress;

                return GetLocalIPAddressLegacy();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private static bool IsPrivateIPv4(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 4) return false;
            if (bytes[0] == 10) return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            return false;
        }

        /// <summary>
        /// Fallback for GetLocalIPAddress: keeps IPv4 addresses that DNS resolves for the host name
        /// and that some interface also reports as unicast, then prefers the interface named
        /// exactly "Ethernet", then "Wi-Fi", else the last match collected.
        /// </summary>
        private string GetLocalIPAddressLegacy()
        {
            try
            {
                var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
                List<string> ipv4ipAddress = hostEntry.AddressList
                    .ToList()
                    .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)
                    .Select(ip => ip.ToString())
                    .ToList();

                List<NetworkCustom> networks = new List<NetworkCustom>();
                foreach (var networkInstance in NetworkInterface.GetAllNetworkInterfaces())
                {
                    var addresses = networkInstance.GetIPProperties().UnicastAddresses;
                    foreach (var ip in addresses)
                    {
                        // An address must appear in the DNS list as well; interfaces are not
                        // filtered by status or type here, unlike in the scoring path.
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork && ipv4ipAddress.Any(item => item.Equals(ip.Address.ToString())))
                        {

                            networks.Add(new NetworkCustom
                            {
                                Name = networkInstance.Name,
                                IPAddress = ip.Address.ToString()
                            });

                        }
                    }

                }

                if (networks.Count > 0)
                {

                    // The name preference applies only with more than one match; a single match is
                    // returned as is. Names are compared exactly, so "Ethernet 2" does not count
                    // as "Ethernet".
                    if (networks.Count > 1)
                    {
                        var indexEth = networks.FindIndex(item => item.Name.Equals("Ethernet"));
                        var indexWifi = networks.FindIndex(item => item.Name.Equals("Wi-Fi"));

                        //check this network is ethernet
                        if (indexEth > -1)
                        {
                            return networks[indexEth].IPAddress;
                        }

                        //check this network is wifi
                        if (indexWifi > -1)
                        {
                            return networks[indexWifi].IPAddress;
                        }
                    }

                    // With no preferred name present, the last entry wins, which depends on
                    // interface enumeration order.
                    return networks[networks.Count - 1].IPAddress;
                } else
                {
                    return "";
                }

            } catch (Exception ex) {
                return "";
            }
        }

        /// <summary>
        /// Resolves bot token, chat and forum thread for the channel, appends GetStatCountString to
        /// the message, splits the result into pages of at most 3500 characters and hands each page
        /// to NotifyTelegram. An unmapped channel leaves the token empty and nothing is sent. Being
        /// async void, it cannot be awaited, so callers do not learn when sending finishes.
        /// </summary>
        public async void NotifyTelegramValneLix(string msg, TelegramChannel channel, string shopName = "")
        {
            try
            {
                string token = "";
                string chatId = "";
                string chatThreadId = "";
                // Several channels share a bot token and chat and differ only in thread id, which
                // routes the message to a topic inside that chat.
                switch (channel)
                {
                    case TelegramChannel.OBLAREX_DEBUG:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_1";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_1";
                        chatThreadId = "64906";
                        break;
                    case TelegramChannel.OBLAREX_RESTAURANT:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_2";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_2";
                        chatThreadId = "41";
                        break;
                    case TelegramChannel.OFFLINE_WINDOWS:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_3";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_3";
                        chatThreadId = "4";
                        break;
                    case TelegramChannel.PAYMENT_HOOK:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_3";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_2";
                        chatThreadId = "15559";
                        break;
                    case TelegramChannel.KIOSK:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_1";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_1";
                        chatThreadId = "167785";
                        break;
                    case TelegramChannel.UPDATE_NEW_VERSION:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_1";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_1";
                        chatThreadId = "217332";
                        break;
                    case TelegramChannel.OTP:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_2";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_2";
                        chatThreadId = "431415";
                        break;
                    case TelegramChannel.AI:
                        token = "YOUR_TELEGRAM_BOT_TOKEN_1";
                        chatId = "YOUR_TELEGRAM_CHAT_ID_1";
                        chatThreadId = "345429";
                        break;
                    default:
                        break;
                }

                if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(chatId))
                {
                    return;
                }

                string statCountString = GetStatCountString();
                // Token and chat id are joined with one space because NotifyTelegram takes them as
                // a single string, splits on spaces and reads the first two parts.
                string tokenPair = token + " " + chatId;

                // 3500 stays under Telegram's 4096-character message limit, leaving room for the
                // page prefix added below and the shop-name footer NotifyTelegram appends.
                List<string> pages = SplitMessageIntoPages(msg + "\n" + statCountString, 3500);

                bool isMultiPage = pages.Count > 1;

                for (int i = 0; i < pages.Count; i++)
                {
                    // Pages are numbered only when there is more than one; the second of three
                    // pages starts with the Thai word for page followed by "2/3".
                    string finalMessage = isMultiPage
                        ? $"หน้า {i + 1}/{pages.Count}\n{pages[i]}"
                        : pages[i];

                    // NotifyTelegram is async void, so this call is not awaited; spacing between
                    // pages comes only from the delay below, not from each send completing.
                    NotifyTelegram(finalMessage, tokenPair, shopName, chatThreadId);

                    // ดีเลย์เพื่อลดโอกาสถูก Telegram throttle หรือ message ดันกันแบบ realtime ซ้อน
                    if (isMultiPage)
                    {
                        await Task.Delay(1500);
                    }
                }

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// ตัดข้อความให้ไม่เกินความยาวสูงสุดของ Telegram พร้อมตัดตามขอบบรรทัด
        /// </summary>
        private List<string> SplitMessageIntoPages(string text, int maxLength)
        {
            // Greedy line packing: lines are appended with their newline until the next one would
            // exceed maxLength, then the page is emitted. The newline at a page break is dropped.
            // Example with maxLength 10 and "aaaa\nbbbb\ncccc": "aaaa\nbbbb" is 9 characters,
            // adding "\ncccc" would make 14, so the pages are "aaaa\nbbbb" and "cccc".
            List<string> pages = new List<string>();

            // Null, empty or short text, or a non-positive limit, gives a single page; null
            // becomes "" so callers always get at least one element.
            if (string.IsNullOrEmpty(text) || maxLength <= 0 || text.Length <= maxLength)
            {
                pages.Add(text ?? "");
                return pages;
            }

            // แยกเป็นบรรทัดก่อน เพื่อพยายามตัดหน้าตามขอบบรรทัด
            var lines = text.Split('\n');
            var current = new System.Text.StringBuilder();

            foreach (var originalLine in lines)
            {
                var line = originalLine;

                // บรรทัดยาวเกิน maxLength: ต้องตัดบรรทัดนั้นเป็นชิ้น ๆ ก่อน
                while (line.Length > maxLength)
                {
                    // An over-long line first flushes any pending page, then is cut into hard
                    // chunks of exactly maxLength; the remainder, 1 to maxLength characters long,
                    // continues as a normal line below.
                    if (current.Length > 0)
                    {
                        pages.Add(current.ToString());
                        current.Clear();
                    }

                    pages.Add(line.Substring(0, maxLength));
                    line = line.Substring(maxLength);
                }

                // เตรียมข้อความที่จะต่อท้าย (รวม '\n' ถ้าไม่ใช่จุดเริ่มต้น)
                string textToAppend = current.Length == 0 ? line : "\n" + line;

                // ถ้าต่อแล้วเกิน limit → ปล่อยหน้าเก่าออกก่อน
                if (current.Length + textToAppend.Length > maxLength)
                {
                    // Only reached with a non-empty current page, since an empty page plus a line
                    // of at most maxLength always fits, so no empty page is emitted here.
                    pages.Add(current.ToString());
                    current.Clear();

                    // เพิ่มโดยไม่แปะ '\n' นำหน้า เพราะเป็นหน้าใหม่
                    current.Append(line);
                }
                else
                {
                    current.Append(textToAppend);
                }
            }

            // ใส่หน้าสุดท้ายถ้ายังเหลืออยู่
            if (current.Length > 0)
            {
                pages.Add(current.ToString());
            }

            return pages;
        }

        /// <summary>
        /// Report a session-expired dialog popping up: logs a warning with the token
        /// diagnostics and sends the same details to the debug Telegram channel.
        /// </summary>
        public void NotifySessionExpiredFromApi(string source, int code, int success, string message)
        {
            // The diagnostics are computed once, so the log entry and the Telegram message show
            // identical token details.
            string tokenDiagnostics = GetSessionTokenDiagnostics();
            Log.Warning(
                "[RefreshToken] session-expired-dialog source={Source} code={Code} success={Success} message={Message}\n{TokenDiagnostics}",
                source, code, success, message, tokenDiagnostics);
            // ShopInfo becomes the shop-name footer NotifyTelegram appends when it is not blank;
            // the send runs without being awaited.
            NotifyTelegramValneLix(
                $"🚨 [Session Expired] source: {source}\ncode: {code}, success: {success}\napi_message: {message}\n{tokenDiagnostics}",
                TelegramChannel.OBLAREX_DEBUG,
                ShopInfo);
        }

        /// <summary>
        /// Remember the exact token a request went out with when it came back 401, so the
        /// diagnostics can tell it apart from a token that was refreshed afterwards.
        /// </summary>
        public void SetLastUnauthorizedToken(string token)
        {
            // Only the most recent 401 is kept; each call replaces the whole snapshot, so token
            // and time always come from the same call.
            _lastUnauthorized = new UnauthorizedTokenSnapshot(token, DateTime.UtcNow);
        }

        /// <summary>
        /// Compare the saved token/refresh token expiry against what the JWTs actually say,
        /// including their payloads. Returns ready-to-log text; never throws.
        /// </summary>
        public string GetSessionTokenDiagnostics()
        {
            try
            {
                // Without settings there is no stored token to describe, so a fixed marker is
                // returned instead.
                if (SolveNorettings == null)
                {
                    return "token_info: <no settings loaded>";
                }

                // One nowUtc is used for every relative time, so the stored, JWT and request-token
                // lines agree with each other.
                DateTime nowUtc = DateTime.UtcNow;
                // Output order: stored token expiry, its decoded payload, refresh token expiry,
                // its decoded payload.
                string diagnostics =
                    FormatTokenExpiry("🔑 token", SolveNorettings.Token, SolveNorettings.TokenExpiredAt, nowUtc)
                    + "\npayload: " + GetJwtPayloadJson(SolveNorettings.Token)
                    + "\n" + FormatTokenExpiry("🔄 refresh", SolveNorettings.RefreshToken, SolveNorettings.RefreshTokenExpiredAt, nowUtc)
                    + "\npayload: " + GetJwtPayloadJson(SolveNorettings.RefreshToken);

                // If a 401 came back within the last 10 minutes with a token other than the
                // one now stored, also describe the token that actually failed.
                UnauthorizedTokenSnapshot lastUnauthorized = _lastUnauthorized;
                // With no recorded 401 the age is double.MaxValue, which fails the ten-minute
                // window below.
                double minutesSince401 = lastUnauthorized != null
                    ? (nowUtc - lastUnauthorized.AtUtc).TotalMinutes
                    : double.MaxValue;
                // The window is 0 to 10 minutes inclusive, so a negative age from a clock set
                // backwards is excluded. Example: a 401 recorded 4 minutes ago with a token other
                // than the stored one adds the extra block; if it was the stored token, nothing is
                // added because the lines above already describe it.
                bool failedTokenAlreadyNewer = lastUnauthorized != null
                    && minutesSince401 >= 0
                    && minutesSince401 <= 10
                    && !string.IsNullOrEmpty(lastUnauthorized.Token)
                    && !string.Equals(lastUnauthorized.Token, SolveNorettings.Token, StringComparison.Ordinal);
                if (failedTokenAlreadyNewer)
                {
                    // Passing 0 as the stored expiry makes FormatTokenExpiry treat it as not
                    // stored, so only the JWT exp can be shown for the failed token.
                    diagnostics += $"\n⚠️ token was refreshed after the 401 ({FormatDuration(minutesSince401)} ago) — the token below is what ACTUALLY failed:\n"
                        + FormatTokenExpiry("🔑 request_token", lastUnauthorized.Token, 0L, nowUtc);
                }

                return diagnostics;
            }
            catch (Exception ex)
            {
                // Any exception is turned into a marker string so callers can log the result
                // unconditionally.
                return "token_info: <error: " + ex.Message + ">";
            }
        }

        /// <summary>
        /// Compares the stored expiry (Unix milliseconds, 0 or less meaning none) with the JWT exp
        /// claim (Unix seconds, converted to milliseconds) and picks one of five outputs. A
        /// difference up to 1000 ms counts as a match, since exp holds whole seconds. Example:
        /// stored 5000500 and exp 5000 differ by 500 ms and get the check mark; exp 8600 differs by
        /// an hour and shows both under MISMATCH.
        /// </summary>
        private string FormatTokenExpiry(string label, string token, long expiredAtUnixMs, DateTime nowUtc)
        {
            string tail = TokenTail(token);
            long? appExpiryMs = expiredAtUnixMs > 0 ? expiredAtUnixMs : (long?)null;
            long? jwtExpiryMs = null;
            string expClaim = GetJwtClaim(token, "exp");
            // A claim that is missing, non-integer or not positive leaves jwtExpiryMs null.
            if (!string.IsNullOrEmpty(expClaim) && long.TryParse(expClaim, out long expSeconds) && expSeconds > 0)
            {
                jwtExpiryMs = expSeconds * 1000L;
            }

            if (appExpiryMs.HasValue && jwtExpiryMs.HasValue && Math.Abs(jwtExpiryMs.Value - appExpiryMs.Value) <= 1000)
            {
                return $"{label} {tail}  ✅\nexp {DescribeExpiry(appExpiryMs.Value, nowUtc)}";
            }

            if (appExpiryMs.HasValue && jwtExpiryMs.HasValue)
            {
                return $"{label} {tail}  ❌ MISMATCH\napp_exp {DescribeExpiry(appExpiryMs.Value, nowUtc)}\njwt_exp {DescribeExpiry(jwtExpiryMs.Value, nowUtc)}";
            }

            if (appExpiryMs.HasValue)
            {
                return $"{label} {tail}\napp_exp {DescribeExpiry(appExpiryMs.Value, nowUtc)}  (jwt: no exp claim)";
            }

            if (jwtExpiryMs.HasValue)
            {
                return $"{label} {tail}\njwt_exp {DescribeExpiry(jwtExpiryMs.Value, nowUtc)}  (not stored locally)";
            }

            return $"{label} {tail}\n<no expiry available>";
        }

        /// <summary>
        /// Formats an absolute UTC minute plus a relative phrase: an expiry 90 minutes ahead ends
        /// in "(in 1h 30m)", one 2 days 3 hours past ends in "(EXPIRED 2d 3h ago)".
        /// </summary>
        private string DescribeExpiry(long expiredAtUnixMs, DateTime nowUtc)
        {
            DateTime expiryUtc = DateTimeOffset.FromUnixTimeMilliseconds(expiredAtUnixMs).UtcDateTime;
            double minutesUntil = (expiryUtc - nowUtc).TotalMinutes;
            string relative = minutesUntil >= 0
                ? $"in {FormatDuration(minutesUntil)}"
                : $"EXPIRED {FormatDuration(-minutesUntil)} ago";

            return expiryUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                + " UTC (" + relative + ")";
        }

        /// <summary>
        /// Truncates at each unit rather than rounding: 59.9 minutes gives "59m", 61 minutes "1h
        /// 1m", 1500 minutes "1d 1h".
        /// </summary>
        private string FormatDuration(double totalMinutes)
        {
            TimeSpan span = TimeSpan.FromMinutes(totalMinutes);
            if (span.TotalDays >= 1)
            {
                return $"{(int)span.TotalDays}d {span.Hours}h";
            }

            if (span.TotalHours >= 1)
            {
                return $"{(int)span.TotalHours}h {span.Minutes}m";
            }

            return $"{(int)span.TotalMinutes}m";
        }

        /// <summary>
        /// Last 10 chars only — enough to correlate tokens without putting the whole token
        /// into Telegram.
        /// </summary>
        public static string TokenTail(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return "<empty>";
            }

            // Tokens of 10 characters or fewer are returned whole, without the leading dots.
            return token.Length > 10 ? "..." + token.Substring(token.Length - 10) : token;
        }

        /// <summary>
        /// Reads one claim from the JWT payload without checking the signature; a missing token,
        /// too few segments, bad base64 or JSON, or an absent or null claim all yield "" instead of
        /// throwing. Numeric claims come back as their ToString text, which callers parse as long.
        /// </summary>
        private string GetJwtClaim(string token, string claim)
        {
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    return "";
                }

                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return "";
                }

                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var claims = JsonConvert.DeserializeObject<Dictionary<string, object>>(payloadJson);
                if (claims == null || !claims.ContainsKey(claim) || claims[claim] == null)
                {
                    return "";
                }

                return claims[claim].ToString();
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        private string DescribeTokenForLog(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return "<empty>";
            }

            string sessionId = GetJwtClaim(token, "session_id");
            string jti = GetJwtClaim(token, "jti");

            string summary = TokenTail(token)
                + " sid=" + (string.IsNullOrEmpty(sessionId) ? "<none>" : sessionId)
                + " jti=" + (string.IsNullOrEmpty(jti) ? "<none>" : jti);

            if (long.TryParse(GetJwtClaim(token, "iat"), out long iatSeconds) && iatSeconds > 0)
            {
                summary += " iat=" + FormatUnixSecondsUtc(iatSeconds);
            }

            if (long.TryParse(GetJwtClaim(token, "exp"), out long expSeconds) && expSeconds > 0)
            {
                summary += " exp=" + DescribeExpiry(expSeconds * 1000L, DateTime.UtcNow);
            }

            return summary;
        }

        /// <summary>
        /// Same minute-level UTC format as DescribeExpiry, but from seconds and without a relative
        /// part.
        /// </summary>
        private string FormatUnixSecondsUtc(long unixSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
        }

        /// <summary>
        /// Returns the decoded payload re-serialized with indentation; if parsing yields null, as
        /// for the literal "null", the raw decoded text is returned, and decode failures become a
        /// marker string rather than an exception.
        /// </summary>
        private string GetJwtPayloadJson(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    return "<empty>";
                }

                var parts = token.Split('.');
                if (parts.Length < 2)
                {
                    return "<not a jwt>";
                }

                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var token1 = JsonConvert.DeserializeObject(payloadJson);
                return token1 == null ? payloadJson : JsonConvert.SerializeObject(token1, Formatting.Indented);
            }
            catch (Exception ex)
            {
                return "<decode error: " + ex.Message + ">";
            }
        }

        /// <summary>
        /// JWT segments use the URL-safe base64 alphabet without padding, so '-' and '_' are mapped
        /// back and '=' padding restored. Example: a 6-character segment has length mod 4 of 2 and
        /// gets "==" to reach 8. A remainder of 1 is not valid base64 and is left for
        /// FromBase64String to reject.
        /// </summary>
        private byte[] Base64UrlDecode(string input)
        {
            var padded = input.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }


        /// <summary>
        /// Posts one message through the Telegram Bot API sendMessage method. The token argument
        /// carries bot token and chat id separated by a space, as NotifyTelegramValneLix builds it.
        /// A non-blank shopName adds a footer with the shop name and the app Version. A new
        /// HttpClient with a 20-second timeout is created and disposed per call.
        /// </summary>
        public async void NotifyTelegram(string msg, string token, string shopName = "", string threadId = "")
        {
            try
            {
                if (string.IsNullOrWhiteSpace(token))
                {
                    return;
                }

                // Part 0 is the bot token, placed in the request URL path; part 1 is the chat id
                // sent in the body.
                var replaceString = token.Split(' ')[0];
                var chatId = token.Split(' ')[1];

                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri($"https://api.telegram.org/bot{replaceString}/");
                    client.Timeout = TimeSpan.FromSeconds(20);
                    var message = msg;
                    if (!string.IsNullOrWhiteSpace(shopName))
                    {
                        message = $"{msg}\n\n{shopName}\nจาก OBLAREX-Windows v{Version}";
                    }
                    var bodyMessage = new Dictionary<string, string>() { { "chat_id", chatId }, { "text", message } };
                    if (!string.IsNullOrWhiteSpace(threadId))
                    {
                        // message_thread_id is sent only when given; without it the message goes
                        // to the chat's main thread.
                        bodyMessage["message_thread_id"] = threadId;
                    }

                    // PostAsJsonAsync serializes the dictionary as a JSON object body; the
                    // response text is read and then discarded.
                    using var response = await client.PostAsJsonAsync("sendMessage", bodyMessage);
                    using HttpContent content = response.Content;
                    _ = await content.ReadAsStringAsync();
                }

            }
            catch(Exception ex)
            {
            }

        }

    }
}
