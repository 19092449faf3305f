using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using solbeto.Helper;

namespace solbeto.Helper
{
    /// <summary>
    /// The policy half of the web-state mirror: which keys persist in which scope,
    /// how the captured JS snapshot maps back into localStorage, validation, and
    /// the logout clear set.
    ///
    /// localStorage is a cache, never a trust boundary: every value passes its
    /// per-key gate before it is persisted <i>or</i> restored, and keys without a
    /// <see cref="WebStorageSpec"/> are never handled.
    /// </summary>
    public static class WebStorageMirror
    {
        /// <summary>Angular's page-query state.</summary>
        public const string KeyPageQueryState = "NATIVE_TO_ANGULAR_PAGE_QUERY_STATE";

        /// <summary>kDashboardType — the sales/purchases dashboard toggle.</summary>
        public const string KeyDashboardType = "kDashboardType";

        /// <summary>kTablePageSize — rows per page.</summary>
        public const string KeyTablePageSize = "kTablePageSize";

        /// <summary>Menu bookmarks — a JSON array of strings.</summary>
        public const string KeyBookmarkMenu = "kBookmarkMenu";

        /// <summary>"Show Product Name" setting (kStockFullProductName).</summary>
        public const string KeyStockFullProductName = "kStockFullProductName";

        /// <summary>"Cost include VAT" setting (kStockCostIncludeVat).</summary>
        public const string KeyStockCostIncludeVat = "kStockCostIncludeVat";

        /// <summary>Receipt options of the bill summary page (kSummaryReceiptOption).</summary>
        public const string KeySummaryReceiptOption = "kSummaryReceiptOption";

        /// <summary>Drawer width (KDrawerWidth).</summary>
        public const string KeyDrawerWidth = "KDrawerWidth";

        /// <summary>The saved barcode scanner profile list (BARCODE_PROFILES).</summary>
        public const string KeyBarcodeProfiles = "BARCODE_PROFILES";

        /// <summary>The profile the scanner uses (BARCODE_PROFILE_SELECTED).</summary>
        public const string KeyBarcodeProfileSelected = "BARCODE_PROFILE_SELECTED";

        /// <summary>
        /// The complete allowlist. Keys not listed here are neither persisted nor
        /// restored.
        /// </summary>
        public static readonly IReadOnlyList<WebStorageSpec> Specs = new List<WebStorageSpec>
        {
            new WebStorageSpec(KeyPageQueryState, true, true, IsJsonObject),
            new WebStorageSpec(KeyDashboardType, true, true,
                v => v == "sales" || v == "buy"),
            new WebStorageSpec(KeyTablePageSize, false, false, IsPageSize),
            new WebStorageSpec(KeyBookmarkMenu, false, false, IsStringArray),
            new WebStorageSpec(KeyStockFullProductName, false, false, IsBool),
            new WebStorageSpec(KeyStockCostIncludeVat, false, false, IsBool),
            new WebStorageSpec(KeySummaryReceiptOption, false, false, IsJsonObject),
            new WebStorageSpec(KeyDrawerWidth, false, false, IsDrawerWidth),
            new WebStorageSpec(KeyBarcodeProfiles, false, false, IsBarcodeProfiles),
            new WebStorageSpec(KeyBarcodeProfileSelected, false, false, IsBarcodeProfileSelected),
        };

        /// <summary>The allowed kTablePageSize values.</summary>
        private static readonly int[] PageSizes = { 5, 8, 10, 25, 50, 100 };

        public static WebStorageSpec Find(string key)
        {
            // The match is ordinal and case-sensitive: "kdrawerwidth" is not found, only
            // "KDrawerWidth".
            return Specs.FirstOrDefault(s => s.Key == key);
        }

        /// <summary>
        /// Whether <paramref name="value"/> is a whitelisted value for a listed key.
        /// Unknown keys are never valid.
        /// </summary>
        public static bool IsValid(string key, string value)
        {
            WebStorageSpec spec = Find(key);
            // A null value is never valid, even for a listed key.
            if (spec == null || value == null) return false;
            try
            {
                return spec.Validate(value);
            }
            catch (Exception)
            {
                // Validation must never throw into a persistence or injection path.
                return false;
            }
        }

        /// <summary>
        /// The storage key a listed key persists under: its own name for "one store
        /// for the PC" keys, and <c>"{DbName}::{key}"</c> for per-shop keys. Null for
        /// an unlisted key or a per-shop lookup with no shop.
        /// </summary>
        public static string StorageKey(WebStorageSpec spec, string dbName)
        {
            if (spec == null) return null;
            if (!spec.PerShop) return spec.Key;
            // A blank dbName gives null, so a per-shop value never lands in an unscoped slot.
            if (string.IsNullOrWhiteSpace(dbName)) return null;
            // dbName is trimmed, so " shop1 " and "shop1" share a slot. Example:
            // "shop1::kDashboardType".
            return dbName.Trim() + "::" + spec.Key;
        }

        /// <summary>
        /// The logout clear set: every listed key marked ClearOnLogout.
        /// </summary>
        public static string[] KeysToClearOnLogout()
        {
            // ToArray takes a snapshot so callers can enumerate it more than once.
            return Specs.Where(s => s.ClearOnLogout).Select(s => s.Key).ToArray();
        }

        /// <summary>
        /// Whether the legacy scanner config may still be injected: only when the
        /// device has no valid saved BARCODE_PROFILES of its own.
        /// </summary>
        public static bool ShouldInjectLegacyBarcodeConfig(bool hasValidSavedProfiles)
        {
            // An empty or invalid BARCODE_PROFILES does not count as saved, because
            // IsBarcodeProfiles refuses an empty array.
            return !hasValidSavedProfiles;
        }

        /// <summary>
        /// Render saved entries as an idempotent JS restore script: a value is set
        /// only where localStorage is still empty and only through
        /// <see cref="IsValid"/>. Keys cleared on logout are not written directly;
        /// they are applied by a hook once the login stores its id_token.
        /// </summary>
        public static string BuildRestoreScript(IDictionary<string, string> entries)
        {
            if (entries == null) return null;
            var sb = new System.Text.StringBuilder();
            var pending = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> pair in entries)
            {
                // Unknown keys fail IsValid too, so Find below never returns null.
                if (!IsValid(pair.Key, pair.Value)) continue;
                string jsKey = JsLiteral(pair.Key);
                // JsLiteral escapes quotes, backslashes and non-ASCII, so a value cannot end the
                // JS string literal it sits in.
                string jsValue = JsLiteral(pair.Value);
                // Keys cleared on logout are held back until the login stores its id_token, so
                // they never apply to a logged-out page.
                if (Find(pair.Key).ClearOnLogout)
                {
                    if (pending.Length > 0) pending.Append(',');
                    pending.Append(jsKey).Append(':').Append(jsValue);
                }
                else
                {
                    // Each write has its own try, so one failure does not stop the rest. The null
                    // check lets a value the page already holds win.
                    sb.Append("try{if(localStorage.getItem(").Append(jsKey)
                      .Append(")===null)localStorage.setItem(").Append(jsKey)
                      .Append(',').Append(jsValue).Append(");}catch(e){}");
                }
            }
            if (pending.Length > 0) sb.Append(BuildAfterLoginHook(pending.ToString()));
            // Null rather than an empty script when there is nothing to restore.
            return sb.Length == 0 ? null : sb.ToString();
        }

        /// <summary>
        /// A one-time hook on Storage.setItem: when the page stores its id_token, the
        /// pending values are written wherever localStorage is still empty.
        /// </summary>
        private static string BuildAfterLoginHook(string pendingJsObjectBody)
        {
            // The window flag lets the hook install once per page. The original setItem runs
            // first, so the page's own write lands before the pending values. The hook then
            // removes itself, and this===s limits it to localStorage.
            return "(function(){try{if(window.__oblarexMirrorHook)return;window.__oblarexMirrorHook=1;"
                + "var p={" + pendingJsObjectBody + "};"
                + "var s=window.localStorage;var proto=Storage.prototype;var orig=proto.setItem;var done=false;"
                + "proto.setItem=function(k,v){var r=orig.apply(this,arguments);"
                + "if(!done&&this===s&&k==='id_token'){done=true;proto.setItem=orig;"
                + "try{for(var n in p){if(s.getItem(n)===null){orig.call(s,n,p[n]);}}}catch(e){}}return r;};"
                + "}catch(e){}})();";
        }

        /// <summary>
        /// The late restore, run after navigation completes: sets each valid value
        /// where localStorage is still empty, and only when an id_token is present.
        /// </summary>
        public static string BuildLateRestoreScript(IDictionary<string, string> entries)
        {
            if (entries == null) return null;
            var sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> pair in entries)
            {
                if (!IsValid(pair.Key, pair.Value)) continue;
                string jsKey = JsLiteral(pair.Key);
                sb.Append("if(localStorage.getItem(").Append(jsKey).Append(")===null)localStorage.setItem(")
                  .Append(jsKey).Append(',').Append(JsLiteral(pair.Value)).Append(");");
            }
            if (sb.Length == 0) return null;
            // Here every key, not only the logout-cleared ones, waits for an id_token.
            return "try{if(localStorage.getItem('id_token')!==null){" + sb + "}}catch(e){}";
        }

        /// <summary>
        /// The capture snapshot, returned as a JSON-encoded string so the result
        /// comes back type-stable.
        /// </summary>
        public static string BuildCaptureScript()
        {
            // The allowlist is serialized as a JSON array, which is also a valid JS array literal.
            string body = Newtonsoft.Json.JsonConvert.SerializeObject(Specs.Select(s => s.Key).ToArray());
            // A script error returns null, which ParseCaptureResult reads as an empty capture.
            return "(function(){try{var o={};" + body
                + ".forEach(function(k){var v=localStorage.getItem(k);if(v!==null){o[k]=v;}});return JSON.stringify(o);}catch(e){return null;}})()";
        }

        /// <summary>
        /// Decode a capture result into whitelisted key→value pairs — accepting both
        /// a JSON object and a JSON string wrapping one, and dropping anything the
        /// policy did not whitelist.
        /// </summary>
        public static Dictionary<string, string> ParseCaptureResult(string raw)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrWhiteSpace(raw)) return result;
            try
            {
                Newtonsoft.Json.Linq.JToken token = Newtonsoft.Json.Linq.JToken.Parse(raw);
                // The result may come back as a JSON string wrapping the object's JSON text. One
                // level of wrapping is unwrapped.
                if (token.Type == Newtonsoft.Json.Linq.JTokenType.String)
                {
                    string inner = (string)token;
                    if (string.IsNullOrWhiteSpace(inner)) return result;
                    token = Newtonsoft.Json.Linq.JToken.Parse(inner);
                }
                var obj = token as Newtonsoft.Json.Linq.JObject;
                if (obj == null) return result;
                foreach (WebStorageSpec spec in Specs)
                {
                    Newtonsoft.Json.Linq.JToken value;
                    if (!obj.TryGetValue(spec.Key, out value)) continue;
                    // localStorage holds only strings, so any other JSON type is skipped rather
                    // than converted.
                    if (value.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
                    string text = (string)value;
                    if (IsValid(spec.Key, text)) result[spec.Key] = text;
                }
            }
            catch (Exception)
            {
                // A snapshot we cannot read is a capture that did not happen this
                // time.
            }
            return result;
        }

        /// <summary>JSON string literal for embedding the value in a JS expression.</summary>
        private static string JsLiteral(string s)
        {
            return Newtonsoft.Json.JsonConvert.ToString(s, '"', Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii);
        }

        // ---- value gates (whitelist) ----

        private static Newtonsoft.Json.Linq.JToken ParseOrNull(string v)
        {
            try
            {
                return Newtonsoft.Json.Linq.JToken.Parse(v);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool IsJsonObject(string v)
        {
            return ParseOrNull(v) is Newtonsoft.Json.Linq.JObject;
        }

        private static bool IsStringArray(string v)
        {
            var arr = ParseOrNull(v) as Newtonsoft.Json.Linq.JArray;
            // An empty array "[]" passes.
            return arr != null && arr.All(t => t.Type == Newtonsoft.Json.Linq.JTokenType.String);
        }

        /// <summary>
        /// Booleans are stored as the literal strings "true"/"false"; every other
        /// representation is a gate failure.
        /// </summary>
        private static bool IsBool(string v)
        {
            // Exact and case-sensitive: "True" and "1" fail.
            return v == "true" || v == "false";
        }

        private static bool IsPageSize(string v)
        {
            int pageSize;
            // NumberStyles.None rejects "+10", " 10" and "10.0". Only the listed sizes pass.
            return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out pageSize)
                && PageSizes.Contains(pageSize);
        }

        /// <summary>
        /// A positive number below 10000.
        /// </summary>
        private static bool IsDrawerWidth(string v)
        {
            double width;
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out width)
                && !double.IsNaN(width) && width > 0 && width < 10000.0;
        }

        /// <summary>
        /// The profile list shape: a non-empty array whose entries each carry a
        /// string _id, a string name and a config object.
        /// </summary>
        private static bool IsBarcodeProfiles(string v)
        {
            var arr = ParseOrNull(v) as Newtonsoft.Json.Linq.JArray;
            // An empty list is refused, so it never counts as the device's own saved profiles.
            if (arr == null || arr.Count == 0) return false;
            foreach (Newtonsoft.Json.Linq.JToken item in arr)
            {
                var obj = item as Newtonsoft.Json.Linq.JObject;
                if (obj == null) return false;
                Newtonsoft.Json.Linq.JToken id = obj["_id"], name = obj["name"];
                if (id == null || id.Type != Newtonsoft.Json.Linq.JTokenType.String) return false;
                if (name == null || name.Type != Newtonsoft.Json.Linq.JTokenType.String) return false;
                // Extra fields on a profile are allowed; only these three are checked.
                if (!(obj["config"] is Newtonsoft.Json.Linq.JObject)) return false;
            }
            return true;
        }

        /// <summary>The selected profile must be an object carrying a string _id.</summary>
        private static bool IsBarcodeProfileSelected(string v)
        {
            var obj = ParseOrNull(v) as Newtonsoft.Json.Linq.JObject;
            if (obj != null)
            {
                Newtonsoft.Json.Linq.JToken id = obj["_id"];
                return id != null && id.Type == Newtonsoft.Json.Linq.JTokenType.String;
            }
            return false;
        }
    }
}
