/*
 * Mirrors localStorage from a CefSharp WPF browser into a per-database file and restores it. A
 * timer and the main window's closing event capture values. Restore scripts are run at main-frame
 * start, registered through DevTools for new documents, and run again after load. A generation
 * gate is read by each capture and late restore and checked again before acting, so work begun
 * before a newer session is dropped. The database key is an override set by
 * InstallRestoreScriptAsync, falling back to the app settings. ClearOnLogout wipes the stored
 * values, removes the registered script and deletes chosen keys from the live page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;

namespace solbeto.Helper
{
    public static class WebStorageMirrorService
    {
        /// <summary>
        /// Once Attach runs, a capture fires every 30 s; the first tick also waits 30 s.
        /// </summary>
        private const int CapturePeriodMs = 30000;
        private const int CloseCaptureTimeoutMs = 2000;

        private static readonly WebStorageMirrorFile Store = new WebStorageMirrorFile(WebStorageMirrorFile.DefaultPath());
        /// <summary>
        /// Serializes DevTools script install and removal, so _scriptId is never read and replaced
        /// at the same time.
        /// </summary>
        private static readonly SemaphoreSlim ScriptGate = new SemaphoreSlim(1, 1);
        private static readonly WebStorageMirrorGate Gate = new WebStorageMirrorGate();
        private static IWpfWebBrowser _browser;
        private static Timer _timer;
        private static bool _closeHooked;
        /// <summary>
        /// DevTools identifier of the registered restore script, or null when none is registered.
        /// </summary>
        private static string _scriptId;
        /// <summary>
        /// When set, takes priority over the database name from settings.
        /// </summary>
        private static string _activeDbOverride;

        /// <summary>
        /// The timer is created only once. A later Attach only swaps the browser and retries the
        /// close hook. The timer drops the returned task; CaptureAsync catches its own errors.
        /// </summary>
        public static void Attach(IWpfWebBrowser browser)
        {
            _browser = browser;
            if (_timer == null)
            {
                _timer = new Timer(_ => { var _t = CaptureAsync(); }, null, CapturePeriodMs, CapturePeriodMs);
            }
            HookWindowClose();
        }

        // Synchronous and fast: the restore script must be injected at document start, before the
        // page's own code reads localStorage.
        public static void OnMainFrameStart(IFrame frame)
        {
            // Retried here because HookWindowClose gives up while MainWindow is still null.
            HookWindowClose();
            try
            {
                var db = CurrentDb();
                var values = Store.LoadForShop(db);
                var js = WebStorageMirror.BuildRestoreScript(values);
                // A null script means there is nothing to restore, and nothing is run.
                if (js != null && frame != null)
                {
                    frame.ExecuteJavaScriptAsync(js);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.OnMainFrameStart error");
            }
        }

        public static void OnMainFrameEnd(IFrame frame)
        {
            // The generation is read once so that every retry belongs to this load. A session
            // change in between stops the chain.
            var generation = Gate.Generation;
            RunLateRestore(frame, generation);
            Task.Run(async () =>
            {
                // The delays add up, so retries run about 1.5 s, 5 s and 13 s after the load. Each
                // is skipped if the generation has moved on.
                var delays = new[] { 1500, 3500, 8000 };
                for (int i = 0; i < delays.Length; i++)
                {
                    await Task.Delay(delays[i]);
                    if (!Gate.IsCurrent(generation))
                    {
                        return;
                    }
                    RunLateRestore(null, generation);
                }
            });
        }

        private static void RunLateRestore(IFrame frame, int generation)
        {
            try
            {
                if (!Gate.IsCurrent(generation))
                {
                    return;
                }
                var values = Store.LoadForShop(CurrentDb());
                var js = WebStorageMirror.BuildLateRestoreScript(values);
                if (js == null)
                {
                    return;
                }
                // Retries pass a null frame and fetch the browser's main frame at that moment.
                if (frame == null && BrowserReady())
                {
                    frame = _browser.GetMainFrame();
                }
                // The generation is checked again just before running, because it can change while
                // the values are loaded.
                if (frame != null && frame.IsValid && Gate.IsCurrent(generation))
                {
                    frame.ExecuteJavaScriptAsync(js);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.RunLateRestore error");
            }
        }

        private static string CurrentDb()
        {
            // The override wins. Otherwise the settings name is used, and null is returned if
            // reading it throws.
            if (!string.IsNullOrWhiteSpace(_activeDbOverride))
            {
                return _activeDbOverride;
            }
            try
            {
                return Utility.Instance.SolveNorettings?.DBName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool BrowserReady()
        {
            var browser = _browser;
            return browser != null && browser.IsBrowserInitialized;
        }

        public static async Task InstallRestoreScriptAsync(string dbNameOverride = null)
        {
            // The override and the new generation are set before the readiness check. Even with no
            // browser ready, the old session's pending captures and late restores are cancelled.
            _activeDbOverride = string.IsNullOrWhiteSpace(dbNameOverride) ? null : dbNameOverride;
            Gate.NewSessionStarted();
            if (!BrowserReady())
            {
                return;
            }

            await ScriptGate.WaitAsync();
            try
            {
                var devTools = _browser.GetDevToolsClient();
                // The previous registration is removed first, so at most one restore script is
                // registered through this service.
                if (_scriptId != null)
                {
                    await devTools.ExecuteDevToolsMethodAsync(
                        "Page.removeScriptToEvaluateOnNewDocument",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "identifier", _scriptId }
                        });
                    _scriptId = null;
                }

                var values = Store.LoadForShop(CurrentDb());
                var js = WebStorageMirror.BuildRestoreScript(values);
                // The old script has already been removed at this point, so this session runs with
                // none registered.
                if (js == null)
                {
                    // ยังไม่มีค่าที่ capture ไว้: ยังไม่ install script
                    return;
                }

                var response = await devTools.ExecuteDevToolsMethodAsync(
                    "Page.addScriptToEvaluateOnNewDocument",
                    new System.Collections.Generic.Dictionary<string, object>
                    {
                        { "source", js }
                    });
                // The identifier from the JSON response is kept for later removal. A failed
                // response leaves _scriptId null.
                if (response.Success)
                {
                    var data = Newtonsoft.Json.Linq.JObject.Parse(response.ResponseAsJsonString);
                    var identifier = data["identifier"];
                    _scriptId = identifier == null ? null : (string)identifier;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.InstallRestoreScriptAsync error");
            }
            finally
            {
                ScriptGate.Release();
            }
        }

        public static async Task CaptureAsync()
        {
            try
            {
                var generation = Gate.Generation;
                if (!Gate.IsCurrent(generation) || !BrowserReady() || !_browser.CanExecuteJavascriptInMainFrame)
                {
                    return;
                }
                var db = CurrentDb();
                // The database name is taken before the evaluation, which times out after 3 s.
                var response = await _browser.EvaluateScriptAsync(WebStorageMirror.BuildCaptureScript(), TimeSpan.FromSeconds(3));
                if (response == null || !response.Success)
                {
                    return;
                }
                // A result that is not a string reaches the parser as null.
                var values = WebStorageMirror.ParseCaptureResult(response.Result as string);
                // Both the generation and the database name are checked again after the await. If
                // either changed, the values are dropped rather than saved under another session's
                // key.
                if (!Gate.IsCurrent(generation) || db != CurrentDb())
                {
                    return;
                }
                Store.Save(db, values);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.CaptureAsync error");
            }
        }

        public static void ClearOnLogout()
        {
            try
            {
                Gate.BeginClear();
                Store.ClearOnLogout(CurrentDb());
                // The returned task is dropped, and RemoveRestoreScriptAsync logs its own errors.
                var _r = RemoveRestoreScriptAsync();
                if (BrowserReady() && _browser.CanExecuteJavascriptInMainFrame)
                {
                    // Builds try{localStorage.removeItem(...);...}catch(e){}, with each key
                    // JSON-encoded so quotes and backslashes stay inside string literals. For
                    // example, the key a gives try{localStorage.removeItem("a");}catch(e){}.
                    var script = new System.Text.StringBuilder("try{");
                    var keys = WebStorageMirror.KeysToClearOnLogout();
                    for (int i = 0; i < keys.Length; i++)
                    {
                        script.Append("localStorage.removeItem(").Append(Newtonsoft.Json.JsonConvert.ToString(keys[i])).Append(");");
                    }
                    script.Append("}catch(e){}");
                    // Not awaited; the page removes the keys on its own schedule.
                    _browser.ExecuteScriptAsync(script.ToString());
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.ClearOnLogout error");
            }
        }

        private static async Task RemoveRestoreScriptAsync()
        {
            if (!BrowserReady())
            {
                return;
            }
            // Uses the same semaphore as install, so removal cannot interleave with a registration
            // in progress.
            await ScriptGate.WaitAsync();
            try
            {
                if (_scriptId != null)
                {
                    await _browser.GetDevToolsClient().ExecuteDevToolsMethodAsync(
                        "Page.removeScriptToEvaluateOnNewDocument",
                        new System.Collections.Generic.Dictionary<string, object>
                        {
                            { "identifier", _scriptId }
                        });
                    _scriptId = null;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.RemoveRestoreScriptAsync error");
            }
            finally
            {
                ScriptGate.Release();
            }
        }

        // Best-effort: capture ครั้งสุดท้ายตอนปิดหน้าต่าง รอไม่เกิน CloseCaptureTimeoutMs
        public static void CaptureBlocking()
        {
            try
            {
                // Task.Run keeps CaptureAsync's awaits off the blocked calling thread. Wait gives
                // up after 2 s, and a timeout is ignored while the capture may still finish later.
                Task.Run(() => CaptureAsync()).Wait(CloseCaptureTimeoutMs);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.CaptureBlocking error");
            }
        }

        private static void HookWindowClose()
        {
            // Checked here and again inside the dispatcher callback, because several BeginInvoke
            // calls can be queued before the first one sets the flag.
            if (_closeHooked)
            {
                return;
            }
            try
            {
                var app = Application.Current;
                if (app == null)
                {
                    return;
                }
                // Queued on the UI thread, which owns MainWindow and its events.
                app.Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (_closeHooked)
                    {
                        return;
                    }
                    var window = app.MainWindow;
                    if (window == null)
                    {
                        return; // ยังไม่มี MainWindow (ระหว่าง app startup) -> ลองใหม่ครั้งถัดไป
                    }
                    // Every window close now waits up to 2 s for a final capture.
                    window.Closing += (s, e) => CaptureBlocking();
                    _closeHooked = true;
                }));
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "WebStorageMirror.HookWindowClose error");
            }
        }
    }
}
