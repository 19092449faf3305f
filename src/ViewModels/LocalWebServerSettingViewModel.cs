/*
 * Backs a Prism dialog that edits the local web server entries kept in
 * Utility.Instance.SolveNorettings.ExtraSettingsObj. OnDialogOpened copies the enable flag and
 * retention hours into backing fields without saving anything. Later edits through the enable
 * property or the retention radio properties write the value back and persist the whole settings
 * object with SQLiteHelper. Turning the server on, or the download command, starts
 * RunDownloadAsync, which reports percent progress and shows a toast. The constructor sets
 * isInactivityPolicyTemporarilyDisabled and OnDialogClosed clears it; a separate command writes a
 * cache-clear flag file and offers a restart.
 */
using System;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using solbeto.DatabaseServices;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Services;
using solbeto.Extensions;
using Serilog;

namespace solbeto.ViewModels
{
    /// <summary>
    /// ViewModel สำหรับตั้งค่า Local Web Server (ฝั่ง Windows)
    /// </summary>
    public class LocalWebServerSettingViewModel : BindableBase, IDialogAware
    {
        /// <summary>
        /// Host name passed to every confirm and alert dialog this view model opens.
        /// </summary>
        private const string DIALOG_HOST = "LocalWebServerSettingViewHost";

        private readonly IEventAggregator _ea;
        private readonly IShopsRepository _repository;

        /// <summary>สถานะเปิด/ปิด Enable Local Webserver</summary>
        private bool _isEnableLocalWebserver;
        /// <summary>
        /// The setter saves and, for true, starts a download on every assignment, even when
        /// SetProperty finds the value unchanged. Assigning true twice therefore calls
        /// RunDownloadAsync twice, and its isDownloadingLocalWebview guard drops the second call.
        /// </summary>
        public bool isEnableLocalWebserver
        {
            get { return _isEnableLocalWebserver; }
            set
            {
                SetProperty(ref _isEnableLocalWebserver, value);
                var settings = Utility.Instance.SolveNorettings;
                if (settings != null)
                {
                    // Read-modify-write: the changed extra object is assigned back to
                    // ExtraSettingsObj, and settings back to Utility.Instance, before Update.
                    // SetRetentionHours uses the same sequence.
                    var extra = settings.ExtraSettingsObj;
                    extra.isEnableLocalWebserver = value;
                    settings.ExtraSettingsObj = extra;
                    Utility.Instance.SolveNorettings = settings;
                    SQLiteHelper.Instance.Update(settings);
                }

                // RunDownloadAsync is async void and not awaited, so the setter returns before the
                // download finishes.
                if (value)
                {
                    // ดาวน์โหลดทันทีเมื่อเปิดใช้งาน
                    RunDownloadAsync();
                }
            }
        }

        /// <summary>ระยะเวลาเก็บข้อมูล Local Web Server (0=ทันที, 3, 24, 72 หรือ -1=ไม่อัพเดต) สำหรับ RadioButton selection</summary>
        private int _retentionHours;

        /// <summary>
        /// Each retention radio property reads true when _retentionHours equals its value.
        /// Assigning false is ignored, so only selecting a button changes the stored hours.
        /// </summary>
        public bool isRetentionImmediate
        {
            get { return _retentionHours == 0; }
            set
            {
                if (value) SetRetentionHours(0);
            }
        }

        public bool isRetention3Hours
        {
            get { return _retentionHours == 3; }
            set
            {
                if (value) SetRetentionHours(3);
            }
        }

        public bool isRetention24Hours
        {
            get { return _retentionHours == 24; }
            set
            {
                if (value) SetRetentionHours(24);
            }
        }

        public bool isRetention72Hours
        {
            get { return _retentionHours == 72; }
            set
            {
                if (value) SetRetentionHours(72);
            }
        }

        /// <summary>Never option is disabled until Update Never feature is fully ready.</summary>
        public static bool IsNeverUpdateAvailable => false;

        /// <summary>Hide Never radio until Update Never is fully ready.</summary>
        public bool IsNeverUpdateOptionVisible => IsNeverUpdateAvailable;

        /// <summary>ระยะเวลาเก็บข้อมูล - ไม่อัพเดต</summary>
        public bool isRetentionNever
        {
            // Any negative value counts as "never", not only -1.
            get { return _retentionHours < 0; }
            set
            {
                if (value) SetRetentionHours(-1);
            }
        }

        /// <summary>ตั้งค่าระยะเวลาเก็บข้อมูลและบันทึกออก DB</summary>
        private void SetRetentionHours(int hours)
        {
            // Re-selecting the current value returns here, with no notifications and no database
            // write.
            if (_retentionHours == hours) return;
            _retentionHours = hours;
            // All five flags are raised because one change flips two getters. For example, going
            // from 3 to 24 turns isRetention3Hours false and isRetention24Hours true.
            RaisePropertyChanged(nameof(isRetentionImmediate));
            RaisePropertyChanged(nameof(isRetention3Hours));
            RaisePropertyChanged(nameof(isRetention24Hours));
            RaisePropertyChanged(nameof(isRetention72Hours));
            RaisePropertyChanged(nameof(isRetentionNever));

            var settings = Utility.Instance.SolveNorettings;
            // Without a settings object the selection changes in memory only and nothing is
            // persisted.
            if (settings == null) return;
            var extra = settings.ExtraSettingsObj;
            extra.localWebserverRetentionHours = hours;
            settings.ExtraSettingsObj = extra;
            Utility.Instance.SolveNorettings = settings;
            SQLiteHelper.Instance.Update(settings);
        }

        /// <summary>เปิด/ปิด local webview: ทำงานได้เมื่อ isEnablePrivateConnect เป็น false เท่านั้น เมื่อ isEnablePrivateConnect เป็น true จะปิดให้กด</summary>
        public bool isLocalWebviewToggleEnabled
        {
            get
            {
                var settings = Utility.Instance.SolveNorettings;
                // Missing settings count as private connect being off, so the toggle stays usable.
                return settings == null || !settings.isEnablePrivateConnect;
            }
        }

        /// <summary>เมื่อ isPrivateConnectEnabled เป็น true ไม่สามารถปิด Enable Local Webserver ได้</summary>
        public bool isPrivateConnectEnabled
        {
            // Always the inverse of isLocalWebviewToggleEnabled.
            get { return !isLocalWebviewToggleEnabled; }
        }

        /// <summary>กำลังดาวน์โหลด local webview</summary>
        private bool _isDownloadingLocalWebview;
        /// <summary>
        /// True while RunDownloadAsync is between its guard check and its finally block.
        /// </summary>
        public bool isDownloadingLocalWebview
        {
            get { return _isDownloadingLocalWebview; }
            set { SetProperty(ref _isDownloadingLocalWebview, value); }
        }

        /// <summary>ข้อความ % ความคืบหน้าดาวน์โหลด</summary>
        private string _downloadLocalWebviewProgressText;
        /// <summary>
        /// Set to "0%" at start, to "N%" on each progress report, and to empty on success or
        /// failure.
        /// </summary>
        public string downloadLocalWebviewProgressText
        {
            get { return _downloadLocalWebviewProgressText; }
            set { SetProperty(ref _downloadLocalWebviewProgressText, value); }
        }

        /// <summary>ข้อความ error เมื่อดาวน์โหลดหรือแตก zip ไม่สำเร็จ</summary>
        private string _errorMessage;
        /// <summary>
        /// Cleared at the start of each download and set to the translated failure text when it
        /// fails.
        /// </summary>
        public string errorMessage
        {
            get { return _errorMessage; }
            set { SetProperty(ref _errorMessage, value); }
        }

        #region IDialogAware
        private string _title = "Local Web Server Settings";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }
        /// <summary>
        /// Raised only by OnClose in this class.
        /// </summary>
        public event Action<IDialogResult> RequestClose;

        public LocalWebServerSettingViewModel(IEventAggregator ea, IShopsRepository repository)
        {
            _ea = ea;
            _repository = repository;
            // Paired with OnDialogClosed, which sets the flag back to false.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = true;
        }

        /// <summary>
        /// Created on first access and cached in the backing field; the other commands follow the
        /// same pattern.
        /// </summary>
        public DelegateCommand ToggleEnableLocalWebviewCommand => _toggleEnableLocalWebviewCommand ?? (_toggleEnableLocalWebviewCommand = new DelegateCommand(OnToggleEnableLocalWebview));

        private DelegateCommand _toggleEnableLocalWebviewCommand;

        void OnToggleEnableLocalWebview()
        {
            // Goes through the property setter rather than the field, so the toggle also persists
            // and may start a download.
            isEnableLocalWebserver = !isEnableLocalWebserver;
        }

        public DelegateCommand DownloadLocalWebviewCommand => _downloadLocalWebviewCommand ?? (_downloadLocalWebviewCommand = new DelegateCommand(OnDownloadLocalWebview));

        private DelegateCommand _downloadLocalWebviewCommand;

        void OnDownloadLocalWebview()
        {
            RunDownloadAsync();
        }

        private async void RunDownloadAsync()
        {
            // The check and set happen before the first await, on the calling thread, so a second
            // call made while one is running returns here.
            if (isDownloadingLocalWebview) return;
            isDownloadingLocalWebview = true;
            downloadLocalWebviewProgressText = "0%";
            errorMessage = "";

            try
            {
                // Progress<T> captures the synchronization context where it is created. Created on
                // the UI thread, its callbacks update the bound text there.
                var progress = new Progress<int>(percent =>
                {
                    downloadLocalWebviewProgressText = percent + "%";
                });
                // Task.Run moves the download off the calling thread; after the await, execution
                // continues in the captured context.
                await Task.Run(async () =>
                {
                    await LocalWebviewServer.Instance.DownloadAndExtractAsync(progress);
                });
                downloadLocalWebviewProgressText = "";
                // Translate's result is cast with as. If it is null or not a string, the English
                // fallback text is used.
                var successMessage = Localization.TranslationManager.Instance.Translate("DownloadLocalWebviewSuccess") as string ?? "Download completed";
                Utility.Instance.ShowToast(successMessage, ToastMessageType.Success);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to download local webview content");
                downloadLocalWebviewProgressText = "";
                errorMessage = Localization.TranslationManager.Instance.Translate("DownloadLocalWebviewFailed") as string ?? "Download failed";
                Utility.Instance.ShowToast(errorMessage, ToastMessageType.Error);
            }
            finally
            {
                // Runs after both success and failure, so a later attempt is allowed.
                isDownloadingLocalWebview = false;
            }
        }

        public DelegateCommand ClearWebviewCacheCommand => _clearWebviewCacheCommand ?? (_clearWebviewCacheCommand = new DelegateCommand(OnClearWebviewCache));

        private DelegateCommand _clearWebviewCacheCommand;

        void OnClearWebviewCache()
        {
            Utility.Instance.ShowConfirmDialog(
                solbeto.Extensions.StringExtenstions.Translate("ClearWebviewCache"),
                solbeto.Extensions.StringExtenstions.Translate("ConfirmClearWebviewCache"),
                solbeto.Extensions.StringExtenstions.Translate("Confirm"),
                solbeto.Extensions.StringExtenstions.Translate("Cancel"),
                DIALOG_HOST,
                (result) =>
                {
                    if (result)
                    {
                        // CefSharp locks Cache files while running; delete after app closes
                        try
                        {
                            var cefDataPath = System.IO.Path.Combine(
                                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "OBLAREX", "clear_cache_flag");
                            // The file is empty and is written before the restart prompt, so it
                            // stays in place even if the user declines to restart. If the OBLAREX
                            // folder does not exist, this throws, and the error dialog below shows
                            // the message.
                            System.IO.File.WriteAllText(cefDataPath, "");
                            // The restart prompt is shown only after the flag file has been
                            // written.
                            Utility.Instance.ShowConfirmDialog(
                                solbeto.Extensions.StringExtenstions.Translate("ClearWebviewCacheSuccess"),
                                solbeto.Extensions.StringExtenstions.Translate("RestartNowQuestion"),
                                solbeto.Extensions.StringExtenstions.Translate("Restart"),
                                solbeto.Extensions.StringExtenstions.Translate("Cancel"),
                                DIALOG_HOST,
                                (restartResult) =>
                                {
                                    if (restartResult)
                                    {
                                        // Starts a new process from the entry assembly's file
                                        // before shutting the current application down.
                                        System.Diagnostics.Process.Start(System.Reflection.Assembly.GetEntryAssembly().Location);
                                        System.Windows.Application.Current.Shutdown();
                                    }
                                });
                        }
                        catch (Exception ex)
                        {
                            // Shows the exception text for failures in writing the flag file or in
                            // opening the restart prompt. A failure inside the restart callback is
                            // raised later, outside this try block, and is not handled here.
                            Utility.Instance.ShowAlertDialogAsync(
                                Extensions.StringExtenstions.Translate("DialogConfirmErrorCommonTitle"),
                                ex.Message, "", DIALOG_HOST, null);
                        }
                    }
                });
        }

        public DelegateCommand CloseCommand => _closeCommand ?? (_closeCommand = new DelegateCommand(OnClose));

        private DelegateCommand _closeCommand;

        void OnClose()
        {
            // Always closes with OK; every change has already been persisted as it was made.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            var settings = Utility.Instance.SolveNorettings;
            if (settings != null && settings.ExtraSettingsObj != null)
            {
                // Writes the backing field directly, bypassing the setter, so opening the dialog
                // neither saves nor starts a download.
                _isEnableLocalWebserver = settings.ExtraSettingsObj.isEnableLocalWebserver;
                RaisePropertyChanged(nameof(isEnableLocalWebserver));
                int h = settings.ExtraSettingsObj.localWebserverRetentionHours;
                // Stored values other than 0, 3, 24 and 72 fall back to 0. Since
                // IsNeverUpdateAvailable is false, a negative value also maps to 0. For example,
                // h=24 gives 24, h=5 gives 0 and h=-1 gives 0. The stored value is not rewritten
                // until the user picks an option.
                _retentionHours = (h == 0 || h == 3 || h == 24 || h == 72) ? h : (h < 0 && IsNeverUpdateAvailable ? -1 : 0);
                RaisePropertyChanged(nameof(isRetentionNever));
                RaisePropertyChanged(nameof(isRetentionImmediate));
                RaisePropertyChanged(nameof(isRetention3Hours));
                RaisePropertyChanged(nameof(isRetention24Hours));
                RaisePropertyChanged(nameof(isRetention72Hours));
            }
        }

        public bool CanCloseDialog()
        {
            // Closing is never blocked.
            return true;
        }

        public void OnDialogClosed()
        {
            // Restores the inactivity policy that the constructor suspended.
            Utility.Instance.isInactivityPolicyTemporarilyDisabled = false;
        }
        #endregion
    }
}
