/*
 * Part of the shop screen's view model that drives the AI camera product suggestion, picks the
 * kiosk background and language, and handles several kiosk, weighing-scale and warning actions.
 * For the camera, OnOpenAICameraSuggestion starts or queries the image recognition engine, and
 * detections flow through OpenAICameraSuggestionView. That method maps each detected class name to
 * a product with a cached code index, shows the suggestion panel, and may auto-add the first match
 * to the order. CloseAICameraSuggestion records whether a stream was running so that
 * ResumeAICameraSuggestionAfterSettingsAsync can restart it later. The code index, the auto-add
 * guard flags and the interrupted-stream flag are fields shared across these calls.
 */
using solbeto.DatabaseServices;
using solbeto.Events;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Interface;
using solbeto.Localization;
using solbeto.Model;
using solbeto.Properties;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Drawing;
using solbeto.Model.Enum;
using Microsoft.Win32;
using PelteVo.Models;

namespace solbeto.ViewModels
{
    public partial class ShopTabsViewModel : BindableBase, INavigationAware, IRegionMemberLifetime
    {
        /// <summary>
        /// Takes one of three paths. If no engine instance exists, it creates one and starts
        /// detection. If an engine exists but is not streaming, it starts detection. If it is
        /// already streaming, it runs a single detection and shows the result. The first two paths
        /// only put the panel into its scanning state, and later detections arrive by another
        /// route.
        /// </summary>
        private async Task OnOpenAICameraSuggestion()
        {
            // Read before the try block so the catch handler can put the camera id and name into
            // its error messages.
            int cameraId = GetClassifierCameraId();
            string cameraName = ClassifierSetting != null ? ClassifierSetting.name : "No Classifier Setting";
            try
            {
                if (PelteVo.ImageRecognitionEngine.Instance == null)
                {
                    // The panel is shown before initialization so the user sees the scanning state
                    // while the engine loads.
                    IsAICameraSuggestionPanelVisible = true;
                    notifier.ShowInformation("กำลังเตรียมระบบ AI Camera...");
                    await Task.Delay(500);
                    // Initialization runs on a thread-pool thread so the UI thread stays
                    // responsive. The null-conditional on the next line skips StartDetection if no
                    // instance was created.
                    await Task.Run(() => PelteVo.ImageRecognitionEngine.Initialize(_ea));
                    PelteVo.ImageRecognitionEngine.Instance?.StartDetection(cameraId);
                    AICameraSuggestionVM.ResetToScanning();
                    return;
                }

                if (!PelteVo.ImageRecognitionEngine.Instance.IsStreamPredicting())
                {
                    PelteVo.ImageRecognitionEngine.Instance?.StartDetection(cameraId);
                    IsAICameraSuggestionPanelVisible = true;
                    AICameraSuggestionVM.ResetToScanning();
                    return;
                }

                var engine = PelteVo.ImageRecognitionEngine.Instance;
                // DetectOnce runs off the UI thread. A null result is treated as "no camera" and
                // gets the warning in the else branch.
                var results = await Task.Run(() => engine?.DetectOnce(cameraId));
                if (results != null)
                {
                    // Only the first result is checked for the background class. If the top result
                    // is background, the view resets to scanning and warns that no product was
                    // found.
                    if (results[0].ClassName == "__background__")
                    {
                        AICameraSuggestionVM.ResetToScanning();
                        notifier.ShowWarning("ไม่พบสินค้าในกล้อง");
                        return;
                    }

                    OpenAICameraSuggestionView(results);
                    return;
                }
                else
                {
                    notifier.ShowWarning("ไม่พบกล้องสำหรับ AI Camera");
                }
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Error in OnOpenAICameraSuggestion");
                // Any failure in the three paths ends up here. The error is logged, shown to the
                // user, and sent to a Telegram debug channel with the camera, shop name, shop
                // email and app version.
                notifier.ShowError($"เกิดข้อผิดพลาดในการเริ่มต้นกล้อง AI Camera" + $"{cameraId}, {cameraName}");
                string error = $"Error in OnOpenAICameraSuggestion: {ex.Message}\nCamera: {cameraName}({cameraId})\nShop: {(ShopSetting != null ? ShopSetting.name : "Unknown")}\nEmail: {(ShopSetting != null ? ShopSetting.email : "Unknown")}\nPlatform: Windows\nVer: {Version}";
                Utility.Instance.NotifyTelegramValneLix(error, TelegramChannel.OBLAREX_DEBUG);
            }
        }

        /// <summary>
        /// The method is async void, so its caller does not wait for it. Auto-start happens only
        /// when the classifier setting is enabled and autoInit is set.
        /// </summary>
        private async void InitializeAICameraSuggestion()
        {
            LoadClassifierSettings();

            if (ClassifierSetting != null && ClassifierSetting.isEnable && ClassifierSetting.autoInit)
            {
                // รอให้ timerLastUpdate พร้อม
                int waitedMs = 0;
                // Polls in 50 ms steps until timerLastUpdate exists, waiting at most
                // 5000 ms in total. If the limit is used up, the camera is not
                // auto-started.
                while (timerLastUpdate == null && waitedMs < 5000)
                {
                    await Task.Delay(50);
                    waitedMs += 50;
                }
                // Reaching 5000 ms means the timer never appeared within the limit, so the camera
                // is not auto-started. An earlier appearance proceeds to open the camera.
                if (waitedMs >= 5000) return;

                await OnOpenAICameraSuggestion();

                // Its return value is discarded here.
                AICameraSuggestionViewModel.IsAiSetupIncomplete();
            }
        }

        /// <summary>
        /// Stop AI camera stream and release camera resource.
        /// </summary>
        private void CloseAICameraSuggestion()
        {
            // Also records whether a stream was running, so a later resume knows whether to
            // restart it.
            try
            {
                var engine = PelteVo.ImageRecognitionEngine.Instance;
                if (engine == null)
                {
                    // With no engine there was nothing to interrupt, so the resume flag is
                    // cleared.
                    _aiCameraStreamInterruptedByClose = false;
                    return;
                }

                // Read before stopping, because after StopStreamAndReleaseCamera the stream would
                // no longer report as predicting.
                _aiCameraStreamInterruptedByClose = engine.IsStreamPredicting();
                engine.StopStreamAndReleaseCamera();
                IsAICameraSuggestionPanelVisible = false;
                AICameraSuggestionVM?.ResetToScanning();
            }
            catch (Exception ex)
            {
                // On failure the flag is cleared so a resume does not restart a stream whose state
                // is unknown.
                _aiCameraStreamInterruptedByClose = false;
                _logError.Error(ex, "Failed to close AI camera");
            }
        }

        /// <summary>
        /// Restarts the camera only if CloseAICameraSuggestion stopped a running stream. Settings
        /// are reloaded first so that a classifier disabled in settings is respected.
        /// </summary>
        private async Task ResumeAICameraSuggestionAfterSettingsAsync()
        {
            try
            {
                LoadClassifierSettings();
                if (!_aiCameraStreamInterruptedByClose) return;

                // The flag is cleared before the remaining checks, so one close leads to at most
                // one resume attempt, even when the checks below return early.
                _aiCameraStreamInterruptedByClose = false;
                if (ClassifierSetting == null || !ClassifierSetting.isEnable) return;

                var engine = PelteVo.ImageRecognitionEngine.Instance;
                // If the stream is already running again, opening would run a one-off detection
                // instead of starting it, so the method returns.
                if (engine != null && engine.IsStreamPredicting()) return;

                await OnOpenAICameraSuggestion();
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Failed to resume AI camera after settings");
            }
        }

        /// <summary>
        /// Drops the cached code index so the next lookup rebuilds it. Call this when products are
        /// edited in place, because the cache only notices a different list instance or a changed
        /// count.
        /// </summary>
        private void InvalidateBaseProductCodeIndex()
        {
            _baseProductCodeIndex = null;
            _baseProductCodeIndexSource = null;
            _baseProductCodeIndexCount = 0;
        }

        /// <summary>
        /// Returns the position in BaseProductList of the product whose code or typed barcode
        /// matches, or -1. The lookup key is not normalized here, so callers must pass it
        /// lowercased and trimmed or without spaces. An empty code or a null list gives -1.
        /// </summary>
        private int FindBaseProductIndexByCode(string code)
        {
            var products = BaseProductList;
            if (products == null || string.IsNullOrEmpty(code)) return -1;

            var index = _baseProductCodeIndex;
            // The cache is rebuilt when it is missing, when BaseProductList now refers to a
            // different list object, or when the item count changed since the last build.
            if (index == null || !ReferenceEquals(_baseProductCodeIndexSource, products) || _baseProductCodeIndexCount != products.Count)
            {
                // Ordinal comparison is used because keys are already lowercased when they are
                // added.
                index = new Dictionary<string, int>(products.Count, StringComparer.Ordinal);
                for (int i = 0; i < products.Count; i++)
                {
                    var product = products[i];
                    if (product == null) continue;

                    if (!string.IsNullOrEmpty(product.code))
                    {
                        // Codes are trimmed and lowercased. For example, " AB12 " is stored under
                        // "ab12".
                        var normalizedCode = product.code.Trim().ToLower();
                        // If two products share a key, the one earlier in the list keeps it, and
                        // later duplicates are ignored.
                        if (!index.ContainsKey(normalizedCode)) index.Add(normalizedCode, i);
                    }

                    // Barcodes are indexed only for products whose barcode_input_type is 2. All
                    // spaces are removed, so "12 34 56" is stored as "123456".
                    if (product.barcode_input_type == 2 && !string.IsNullOrWhiteSpace(product.barcode_code))
                    {
                        var normalizedBarcode = product.barcode_code.Replace(" ", "").ToLower();
                        if (!index.ContainsKey(normalizedBarcode)) index.Add(normalizedBarcode, i);
                    }
                }

                // The three fields are written together so the staleness check above compares
                // against the list this index was built from.
                _baseProductCodeIndex = index;
                _baseProductCodeIndexSource = products;
                _baseProductCodeIndexCount = products.Count;
            }

            return index.TryGetValue(code, out var foundIndex) ? foundIndex : -1;
        }

        /// <summary>
        /// Handles a single detection. A background result clears the auto-add memory and schedules
        /// a reset. A recognised product is shown and may be auto-added. An unknown class leaves
        /// the panel visible without a product.
        /// </summary>
        private void OpenAICameraSuggestionView(DetectionResult result)
        {
            // Records the delay, in milliseconds, between the engine publishing a result and this
            // handler running.
            AICameraDiagnostics.Sample("ui.publishToDispatch", AICameraDiagnostics.ToMs(AICameraDiagnostics.Ticks - AICameraDiagnostics.LastPublishTicks));
            bool isBackground = result.ClassName == "__background__";
            // While the digital scale view is open, product detections are ignored. Background
            // results still pass, so the panel can reset.
            if (_isDigitalScaleViewOpen && !isBackground) return;

            IsAICameraSuggestionPanelVisible = true;
            if (isBackground)
            {
                // Clearing the last auto-added class lets the same product be auto-added again
                // once the camera has seen an empty scene.
                _lastAutoAddedClassName = null;
                AICameraSuggestionVM.ScheduleResetToScanning();
                return;
            }

            // ค้นหาสินค้าจาก barcode ที่ตรวจพบ
            var findStarted = AICameraDiagnostics.Ticks;
            // The class name is lowercased to match the index keys, since the detected class name
            // is used as a product code or barcode.
            int productIndex = FindBaseProductIndexByCode(result.ClassName.ToLower());
            AICameraDiagnostics.SampleSince("ui.findIndex", findStarted);
            AICameraDiagnostics.Sample("ui.baseProductCount", BaseProductList == null ? 0 : BaseProductList.Count);
            if (productIndex != -1)
            {
                var product = BaseProductList[productIndex];
                AICameraSuggestionVM.ShowSingle(product, result);
                TryAutoAddDetectedProduct(product, result.ClassName);
            }
        }

        /// <summary>
        /// Multi-result version of the same flow. The first result decides whether the scene is
        /// background and whether anything is shown at all.
        /// </summary>
        private void OpenAICameraSuggestionView(List<DetectionResult> results)
        {
            AICameraDiagnostics.Sample("ui.publishToDispatch", AICameraDiagnostics.ToMs(AICameraDiagnostics.Ticks - AICameraDiagnostics.LastPublishTicks));
            bool isBackground = results[0].ClassName == "__background__";
            if (_isDigitalScaleViewOpen && !isBackground) return;

            IsAICameraSuggestionPanelVisible = true;
            if (isBackground)
            {
                _lastAutoAddedClassName = null;
                AICameraSuggestionVM.ScheduleResetToScanning();
                return;
            }

            // ค้นหาสินค้าจาก barcode แรกก่อนเพื่อยืนยันว่ามีสินค้าในคลัง
            var findStarted = AICameraDiagnostics.Ticks;
            // If the top result is not a known product, nothing is shown, even if lower-ranked
            // results would match.
            int productIndex = FindBaseProductIndexByCode(results[0].ClassName.ToLower());
            AICameraDiagnostics.SampleSince("ui.findIndex", findStarted);
            AICameraDiagnostics.Sample("ui.baseProductCount", BaseProductList == null ? 0 : BaseProductList.Count);
            if (productIndex != -1)
            {
                var foundProducts = new List<Product>();
                var foundResults = new List<DetectionResult>();
                
                // รวบรวมเฉพาะสินค้าที่พบในฐานข้อมูลท้องถิ่น
                foreach (var result in results)
                {
                    // Background entries further down the list are skipped. The two lists stay
                    // aligned by position, so foundProducts[i] belongs to foundResults[i].
                    if (result.ClassName == "__background__") continue;
                    
                    var localSearchStarted = AICameraDiagnostics.Ticks;
                    int localProductIndex = FindBaseProductIndexByCode(result.ClassName.ToLower());
                    AICameraDiagnostics.SampleSince("ui.findIndex", localSearchStarted);
                    if (localProductIndex != -1)
                    {
                        foundProducts.Add(BaseProductList[localProductIndex]);
                        foundResults.Add(result);
                    }
                }
                
                // ส่งข้อมูลให้ ViewModel เดียว
                AICameraSuggestionVM.ShowMulti(foundProducts, foundResults);
                // Because results[0] matched above, the first found product belongs to results[0],
                // so the product and class name passed here refer to the same detection.
                TryAutoAddDetectedProduct(foundProducts.FirstOrDefault(), results[0].ClassName);
            }
        }

        private void TryAutoAddDetectedProduct(Product product, string className)
        {
            // Fire-and-forget. The async method catches its own exceptions from the add.
            _ = TryAutoAddDetectedProductAsync(product, className);
        }

        /// <summary>
        /// Adds the detected product to the order at most once per continuous sighting. It skips
        /// when the setting is off, when another auto-add is still running, when this class was the
        /// last one auto-added (case-insensitive), or, if configured, when the product is already
        /// in the order.
        /// </summary>
        private async Task TryAutoAddDetectedProductAsync(Product product, string className)
        {
            if (product == null) return;
            if (ClassifierSetting == null || !ClassifierSetting.autoAddDetectedProduct) return;
            if (_autoAddInProgress) return;
            if (!string.IsNullOrEmpty(className) &&
                string.Equals(_lastAutoAddedClassName, className, StringComparison.OrdinalIgnoreCase))
                return;
            if (ClassifierSetting.autoAddSkipIfAlreadyInOrder && IsProductInOrderList(product))
                return;

            // Set before the await, so detections that arrive while the add is running are dropped
            // instead of adding the product twice.
            _autoAddInProgress = true;
            try
            {
                // Recorded before the add, so repeats of this class stay suppressed even if the
                // add throws. Only a background detection clears it.
                _lastAutoAddedClassName = className;
                await OnScanBarcodeAddProductToOrderListAsync(product.code);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Error auto-adding AI-detected product");
            }
            finally
            {
                _autoAddInProgress = false;
            }
        }

        /// <summary>
        /// A product counts as already ordered if any order line has the same _id or the same code,
        /// compared case-insensitively. Empty values on either side never match.
        /// </summary>
        private bool IsProductInOrderList(Product product)
        {
            if (product == null || OrderProductList == null) return false;
            return OrderProductList.Any(p => p != null && (
                (!string.IsNullOrEmpty(product._id) && !string.IsNullOrEmpty(p._id) &&
                 p._id.Equals(product._id, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(product.code) && !string.IsNullOrEmpty(p.code) &&
                    p.code.Equals(product.code, StringComparison.OrdinalIgnoreCase))));
        }

        private void OnAITrainingFromOrderLine(Product product)
        {
            // Fire-and-forget. Training runs in the background while the caller continues.
            _ = RunAITrainingAsync(product);
        }

        private async Task RunAITrainingAsync(Product product)
        {
            // Training does nothing unless the AI classifier is enabled.
            if (!isAIClassifierEnabled) return;

            // The runner gets callbacks to show toasts, to open the camera, and to refresh the
            // suggestion after training.
            await AITrainingRunner.RunAsync(
                product,
                SHOP_DIALOG_HOST,
                (message, type) => ToastMessage(message, true, type),
                OnOpenAICameraSuggestion,
                RefreshAISuggestionAfterTrainingAsync,
                _logError);
        }

        /// <summary>
        /// After training, runs one detection with the given engine so the panel reflects the
        /// updated model. It only does this while the engine is streaming, and skips empty or null
        /// results.
        /// </summary>
        private async Task RefreshAISuggestionAfterTrainingAsync(PelteVo.ImageRecognitionEngine engine)
        {
            try
            {
                if (engine == null || !engine.IsStreamPredicting()) return;
                int cameraId = GetClassifierCameraId();
                var results = await Task.Run(() => engine.DetectOnce(cameraId));
                if (results != null && results.Count > 0)
                    OpenAICameraSuggestionView(results);
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Error refreshing AI suggestion after training");
            }
        }

        /// <summary>
        /// Load Image Classifier settings and store in ViewModel
        /// </summary>
        private void LoadClassifierSettings()
        {
            // A null load leaves the previous ClassifierSetting in place. Exceptions are
            // swallowed, so a failed load also keeps the old settings.
            try
            {
                var settings = PelteVo.Services.ImageClassifierConfigPersistence.Load();
                if (settings != null)
                {
                    ClassifierSetting = settings;
                    // View preferences are reloaded together with the new settings.
                    AICameraSuggestionVM?.LoadViewPreferences();
                    // A continuation raises a second change notification for ClassifierSetting
                    // after 3000 ms, separate from the one raised when the property is assigned.
                    _ = Task.Delay(3000).ContinueWith(_ =>
                    {
                        RaisePropertyChanged(nameof(ClassifierSetting));
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Get camera ID from classifier settings
        /// </summary>
        private int GetClassifierCameraId()
        {
            // The camera id resolution is shared with the training runner, so both use the same
            // camera.
            return AITrainingRunner.ResolveCameraId(ClassifierSetting);
        }

        /// <summary>
        /// async void, so it runs on after its caller returns. SetBanner is called on every path,
        /// including after a database error.
        /// </summary>
        private async void LoadBannerSettings()
        {
            try
            {
                // Cleared first, so a custom background path from earlier does not survive if the
                // new settings do not provide an existing file.
                BgPath = "";
                var bannerSettings = await SQLiteHelper.Instance.GetBannerList();

                if (bannerSettings != null && bannerSettings.Count > 0)
                {
                    // Only the first stored banner setting is used.
                    BannerSettings = bannerSettings[0];
                }
                else
                {
                    BannerSettings = new BannerSetting()
                    {

                    };
                }
            }
            catch (Exception)
            {
                BannerSettings = new BannerSetting();
            }

            SetBanner();
        }



        private void SetBanner()
        {

            // The custom background is used only when it is enabled and the file exists on disk.
            // Otherwise BgPath stays empty.
            if (BannerSettings.isEnableCustomKioskBg)
            {
                if (File.Exists(BannerSettings.CustomKioskBgPath))
                {
                    BgPath = BannerSettings.CustomKioskBgPath;
                }
            }
            SetKioskBackgroundVideo();
        }

        /// <summary>
        /// Chooses the kiosk background video and, if the file exists, enables it and starts
        /// playback. If no usable file is found, or on any error, video is disabled.
        /// </summary>
        private void SetKioskBackgroundVideo()
        {
            try
            {
                string videoPath = null;
                if (BannerSettings != null && BannerSettings.isEnableVideoKioskBg && !string.IsNullOrWhiteSpace(BannerSettings.VideoKioskBgPath))
                {
                    videoPath = BannerSettings.VideoKioskBgPath;
                }
                else
                {
                    // When no custom video is enabled, a default file is tried:
                    // kiosk_background.mp4 under LocalApplicationData\OBLAREX\Videos. Video is
                    // turned off if that file does not exist either.
                    videoPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX", "Videos", "kiosk_background.mp4");
                }

                if (!string.IsNullOrWhiteSpace(videoPath) && File.Exists(videoPath))
                {
                    KioskBackgroundVideoPath = videoPath;
                    IsKioskBackgroundVideoEnabled = true;

                    // Playback is queued on the UI dispatcher at Background priority, so it runs
                    // after pending layout work. Only a MediaElement that is currently visible is
                    // played.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            UserControl shopView = _ShopView;
                            if (shopView != null)
                            {
                                var backgroundVideo = shopView.FindName("KioskBackgroundVideo") as MediaElement;
                                if (backgroundVideo != null && backgroundVideo.Visibility == Visibility.Visible)
                                {
                                    backgroundVideo.Play();
                                }
                            }
                        }
                        catch
                        {
                        }
                    }), DispatcherPriority.Background);
                    return;
                }

                IsKioskBackgroundVideoEnabled = false;
            }
            catch
            {
                IsKioskBackgroundVideoEnabled = false;
            }
        }

        /// <summary>
        /// Plays the background video only while the kiosk is in kiosk mode and not yet ready for
        /// sale, meaning on the home screen, and pauses it otherwise. It does nothing when video is
        /// disabled or the element cannot be found.
        /// </summary>
        private void ControlKioskBackgroundVideo()
        {
            try
            {
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        UserControl shopView = _ShopView;
                        if (shopView != null)
                        {
                            var backgroundVideo = shopView.FindName("KioskBackgroundVideo") as MediaElement;
                            if (backgroundVideo != null && IsKioskBackgroundVideoEnabled)
                            {
                                if (!isSaleReadyForKiosk && isKioskMode)
                                {
                                    // Play is skipped when the element has no source yet.
                                    if (backgroundVideo.Source != null)
                                    {
                                        backgroundVideo.Play();
                                    }
                                }
                                else
                                {
                                    backgroundVideo.Pause();
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }), DispatcherPriority.Background);
            }
            catch
            {
            }
        }

        private void OnSetCurrentLanguage(string cultureInfo)
        {

            // Only "th-TH" maps to "th". Every other culture, for example "ja-JP", becomes "en".
            string lang = cultureInfo.Equals("th-TH") ? "th" : "en";
            CurrentLanguage = lang;
            ResetKioskExitButton();


            // Invoke runs synchronously on the UI thread. Errors while switching culture or saving
            // settings are swallowed.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo(cultureInfo);
                    Settings.Default.LanguageTag = cultureInfo;
                    Settings.Default.Save();

                }
                catch (Exception)
                {

                }
            });
        }

        /// <summary>
        /// Switches the UI to the chosen language option. The option's code is mapped to a culture
        /// and stored lowercased as CurrentLanguage, and the culture is saved as the persisted
        /// language tag.
        /// </summary>
        private void OnLanguageSelected(LanguageOption languageOption)
        {
            if (languageOption == null) return;

            string cultureInfo = Utility.Instance.GetCultureInfoBy(languageOption.Code);
            CurrentLanguage = languageOption.Code.ToLower();

            // Indexes and categories are refreshed before the culture switch below.
            UpdateLanguageIndexes(languageOption.Code);
            RefreshCategoryList();
            ResetKioskExitButton();

            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    TranslationManager.Instance.CurrentLanguage = new System.Globalization.CultureInfo(cultureInfo);
                    Settings.Default.LanguageTag = cultureInfo;
                    Settings.Default.Save();

                    Utility.Instance.CurrentLanguageCode = CurrentLanguage;

                    // The payment success sound is reloaded after the language change, inside the
                    // same UI-thread block.
                    LoadPaymentSuccessSound();
                }
                catch (Exception)
                {

                }
            });
        }


        /// <summary>
        /// The backing field is set directly and the change is raised by hand. Options use
        /// uppercase codes while CurrentLanguage is compared after ToUpper, so "th" matches an
        /// option with code "TH".
        /// </summary>
        private void InitializeLanguageOptions()
        {
            LanguageOptions = Utility.Instance.GetFilteredLanguageOptions();
            CurrentLanguage = Utility.Instance.GetLangCodeByCultureInfo(TranslationManager.Instance.CurrentLanguage.Name);

            _selectedLanguage = LanguageOptions.FirstOrDefault(x => x.Code == CurrentLanguage.ToUpper());
            UpdateLanguageIndexes(CurrentLanguage);
            RaisePropertyChanged(nameof(SelectedLanguage));

        }

        /// <summary>
        /// After the offered languages change, the current selection is kept if it is still
        /// offered. Otherwise the first option is selected and becomes the current language. If the
        /// list is empty, the current language is left as it was.
        /// </summary>
        private void OnLanguageSettingsChanged()
        {
            LanguageOptions = Utility.Instance.GetFilteredLanguageOptions();
            var previous = LanguageOptions.FirstOrDefault(x => x.Code == CurrentLanguage.ToUpper());

            if (previous != null)
            {
                _selectedLanguage = previous;
            }
            else if (LanguageOptions.Count > 0)
            {
                _selectedLanguage = LanguageOptions.First();
                CurrentLanguage = _selectedLanguage.Code;
            }

            RaisePropertyChanged(nameof(SelectedLanguage));

            UpdateLanguageIndexes(CurrentLanguage);
            ReloadProductListCollectionView();
        }





        /// <summary>
        /// Resets the exit button to its translated title and restarts its countdown at 7.
        /// </summary>
        private void ResetKioskExitButton()
        {
            KioskExitButtonTitle = "Exit".Translate();
            _kioskExitCountDown = 7;
        }

        private void UpdateSaleReadyForKioskStatus(bool value)
        {
            // When the kiosk home screen is hidden, the sale is treated as ready regardless of the
            // value passed in.
            if (SolveNorettings.hideKioskHomeScreen)
            {
                isSaleReadyForKiosk = true;
            }
            else
            {
                isSaleReadyForKiosk = value;
            }

            OnResetCategory();
        }

        /// <summary>
        /// Called when the customer picks eat-in or take-away. The work is debounced by 200 ms, so
        /// repeated taps within that time trigger it only once.
        /// </summary>
        private void OnSetNoteKiosk(string note)
        {
            // Clear category stack when user selects at_store or take_away
            ClearCategoryStack();

            openSOLVENORhowDT.Debounce(() =>
            {
                if (isKioskMode && SolveNorettings.enableAutoReloadProductsInKiosk)
                {
                    OnRefreshData();
                }

                UpdateSaleReadyForKioskStatus(true);
                ResetKioskExitButton();
                SelectedCategory = CategoryList.FirstOrDefault();
                AutoSelectFirstCategoryInKioskWhenHideShowAllCategoryMenu();

                // If the choice between take-away and eat-in is hidden, the second quick note and
                // type 2 are used whatever note was passed. Otherwise "at_store" gives type 1,
                // "take_away" gives type 2, and any other value leaves the receipt comment
                // unchanged.
                if (SolveNorettings.hideOptionTakeAwayOrAtShop)
                {
                    ReceiptComment = TemplatePauseSale.quick_note_two.value;
                    NoteRestaurantType = 2;
                }
                else if (note.Equals("at_store"))
                {
                    ReceiptComment = TemplatePauseSale.quick_note_one.value;
                    NoteRestaurantType = 1;
                }
                else if (note.Equals("take_away"))
                {
                    ReceiptComment = TemplatePauseSale.quick_note_two.value;
                    NoteRestaurantType = 2;
                }

                ScrollProductListViewToTop();
            }, TimeSpan.FromMilliseconds(200));

        }

        private void ScrollProductListViewToTop()
        {
            RequestProductListViewScrollToTop?.Invoke();
        }

        /// <summary>
        /// Returns the kiosk to its home screen. If the order has items, a confirmation is required
        /// first, and the order is cleared only when the user confirms.
        /// </summary>
        private void OnGotoKioskHome()
        {
            _lastSelectedCategoryId = "";

            ClearCategoryStack();

            if (OrderProductList.Count > 0)
            {
                Utility.Instance.ShowConfirmDialog("", "ResetConfirmMessage".Translate(), "Yes".Translate(), "No".Translate(), SHOP_DIALOG_HOST, (result) =>
                {
                    if (result)
                    {
                        OnClearOrderAllInKioskMode();
                        UpdateSaleReadyForKioskStatus(false);
                    }
                });
                return;
            }

            UpdateSaleReadyForKioskStatus(false);

        }

        private void OnOpenEDCSetting()
        {
            // The flag stays true until the dialog's callback runs when the dialog closes.
            isOpenEDCSettingsView = true;
            _dialogService.ShowDialogSafe("EDCSettingsView", new DialogParameters(), (r) =>
            {
                isOpenEDCSettingsView = false;
            });
        }

        private void OnOpenDigitalScaleSetting()
        {
            _dialogService.ShowDialogSafe("DigitalScaleSettingsView", new DialogParameters(), (r) =>
            {
            });
        }

        /// <summary>
        /// Toggles truck mode in the shared Utility settings, copies it into this view model, saves
        /// it, and publishes an event so scale listeners pick up the change.
        /// </summary>
        private async void OnOpenSwitchWeightScaleMode()
        {
            Utility.Instance.SolveNorettings.isEnableTruckMode = !Utility.Instance.SolveNorettings.isEnableTruckMode;
            SolveNorettings.isEnableTruckMode = Utility.Instance.SolveNorettings.isEnableTruckMode;
            isEnableTruckMode = SolveNorettings.isEnableTruckMode;
            await SQLiteHelper.Instance.UpdateField("isEnableTruckMode", isEnableTruckMode);
            _ea.GetEvent<DigitalScaleSettingsSentEvent>().Publish();
        }

        private async void OnOpenWeightReceiptPageAsync()
        {
            HidePopup();
            HideLoading();
            SelectedTabIndex = 1;

            // A real scale needs DigitalScale mode and a COM port. Any other mode counts as
            // simulated. For example, with mode "DigitalScale" and an empty port, neither is true,
            // so the scale flag is left out of the page address.
            bool hasActualScale = SolveNorettings.DigitalScaleModeType.Equals("DigitalScale") && !string.IsNullOrWhiteSpace(SolveNorettings.PortCOMDigitalScale);
            bool hasSimulateScale = !SolveNorettings.DigitalScaleModeType.Equals("DigitalScale");

            bool settingDigitalScaleEnable = SolveNorettings.isEnableDigitalScale && (hasActualScale || hasSimulateScale);

            string digitalScaleParam = settingDigitalScaleEnable ? "&settingDigitalScaleEnable=true" : "";
            string Address = await Utility.Instance.GetBaseAddressWebview($"&page=core/doc/create-weighting-receipt{digitalScaleParam}");

            StringData _data = new StringData() { name = "Address", value = Address };

            // The page address is sent out as a named "Address" value through the event
            // aggregator.
            _ea.GetEvent<ShopSentEvent>().Publish(_data);
            SendTrackAnlytics("ViewPackage", "HeaderView");
        }

        private void OnLoadWeightInfoFromPauseHistory()
        {
            HidePopup();

            // On OK, the paused weighing is matched to a base product by _id. A warning is shown
            // if no match is found.
            _dialogService.ShowDialogSafe("TruckWeightHistoryView", new DialogParameters(), (r) =>
            {
                if (r.Result == ButtonResult.OK)
                {
                    var parameters = r.Parameters;

                    if (parameters != null)
                    {
                        if (parameters.ContainsKey("TruckWeightingPause"))
                        {
                            var data = parameters.GetValue<TruckWeightingPause>("TruckWeightingPause");
                            if (data != null)
                            {
                                var item = BaseProductList.FirstOrDefault(p => p._id.Equals(data.productId));
                                if (item == null)
                                {
                                    Utility.Instance.ShowAlertDialogAsync("", "ไม่พบสินค้าที่ต้องการ", "", SHOP_DIALOG_HOST);
                                    return;
                                }

                                // A clone is added, so changes on the order line do not alter the
                                // shared base product.
                                var product = ObjectCopier.Clone<Product>(item);
                                OnAddProductDigitalScaleToOrder(product, weightingPause: data);
                            }
                        }

                    }

                }
            });
        }


        private void OnUnLoaded()
        {
            OnCancelRecordCamera();
        }


        /// <summary>
        /// The force-close flag keeps the expiring-promotion notice from coming back after the user
        /// dismisses it.
        /// </summary>
        private void OnPromotionExpireSoon()
        {
            isForceClosePromotionExpireSoon = true;
            isPromotionExpireSoon = false;
        }


        private void OnCloseWarningPackageExpired()
        {
            // Closing the warning also stores when it was closed, which starts the 6-hour
            // suppression window.
            isWarningExpiredDate = false;
            RecordExpiredAlertClosed();
        }

        /// <summary>
        /// Toggles the expired-package warning on and off.
        /// </summary>
        private void OnOpenExpiredWarning()
        {
            isWarningExpiredDate = !isWarningExpiredDate;
        }

        /// <summary>
        /// Persist the UTC timestamp at which the user closed the EXPIRED package warning.
        /// </summary>
        private async void RecordExpiredAlertClosed()
        {
            try
            {
                // If no extra-settings object exists yet, a new one is created. The timestamp is
                // stored as UTC ticks.
                ExtraSettings extraSettings = SolveNorettings.ExtraSettingsObj ?? new ExtraSettings();
                extraSettings.expiredPackageAlertClosedAtTicks = System.DateTime.UtcNow.Ticks;
                SolveNorettings.ExtraSettingsObj = extraSettings;

                // The serialized extraSettings field is written, not the object, and then the
                // shared Utility settings are updated to this instance.
                await SQLiteHelper.Instance.UpdateField("extraSettings", SolveNorettings.extraSettings);
                Utility.Instance.SolveNorettings = SolveNorettings;
            }
            catch (Exception ex)
            {
                _logError.Error(ex, "Error saving expired package alert closed timestamp: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when the cashier already acknowledged the EXPIRED warning within the last 6 hours.
        /// </summary>
        private bool IsWithinExpiredAlertSuppressionWindow()
        {
            // Missing settings or a zero or negative tick value mean the warning was never closed,
            // so nothing is suppressed.
            long closedAtTicks = SolveNorettings?.ExtraSettingsObj?.expiredPackageAlertClosedAtTicks ?? 0L;
            if (closedAtTicks <= 0)
            {
                return false;
            }

            try
            {
                DateTime closedAtUtc = new DateTime(closedAtTicks, DateTimeKind.Utc);
                // For example, a close 5 hours ago returns true and one 7 hours ago returns false.
                // The catch returns false for tick values outside DateTime's range.
                return DateTime.UtcNow - closedAtUtc < TimeSpan.FromHours(6);
            }
            catch
            {
                return false;
            }
        }

        private void OnCloseWarningOverDataSize()
        {
            isOverDataSize = false;
        }

        /// <summary>
        /// Handles exceptions raised through the instance's exception event. It logs the exception,
        /// then marks the EDC as disconnected on the UI thread so bound views update safely.
        /// </summary>
        private void Instance_ExceptionEvent(Exception ex)
        {
            _logError.Error(ex, ex.Message);

            Application.Current.Dispatcher.Invoke(() =>
            {
                isEDCConnected = false;
            });

        }
    }
}
