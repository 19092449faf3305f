/*
 * Runs the "check for update" dialog: it loads the newest published version and its release note
 * from the shops repository and lets the user download that installer, a specific version unlocked
 * by a short one-time code, or a Visual C++ redistributable. Each installer download first sends
 * an HTTP HEAD request to confirm the file exists. The installer is then either saved to the
 * Documents folder and run through a temporary batch script after the app shuts down, or opened in
 * the browser. FinalVersion carries the chosen version from the download step to the install step,
 * and isStartDownload and isStandaloanMode gate which commands still act. State changes reach the
 * view through Prism's SetProperty notifications.
 */
using MaterialDesignThemes.Wpf;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using solbeto.DatabaseServices;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Model;
using solbeto.Model.Enum;
using solbeto.Services;
using solbeto.Views;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

using System.Windows.Controls;

namespace solbeto.ViewModels
{
    /// <summary>
    /// Prism dialog view model: the dialog service calls OnDialogOpened, and the dialog closes when
    /// RequestClose is raised (only OnCancel raises it here).
    /// </summary>
    public class CheckVersionUpdateViewModel : BindableBase, IDialogAware
    {
        private readonly IEventAggregator _ea;
        public event Action<IDialogResult> RequestClose;
        private const string CHECK_VERSION_UPDATE_DIALOG_HOST = "CheckVersionUpdateDialogHost";
        /// <summary>
        /// Identifier passed to DialogHost.Show for every confirm and error popup, so a DialogHost
        /// with this identifier has to be loaded in the visual tree or Show throws, which the catch
        /// in ShowConfirmDialog then swallows.
        /// </summary>
        private const string CONFIRM_DIALOG_HOST = "ConfirmDialogHost";
        private bool _isLoading;
        private bool _isError;
        /// <summary>
        /// True from the moment an installer check starts until its download ends or fails; while
        /// set, OnOpenDownloadOptions refuses to open the options popup.
        /// </summary>
        private bool _isStartDownload;
        private bool _isStartVCDownload;
        private int _prograssValue;
        private int _vcPrograssValue;
        private string _stateDownload;
        private string _versionCurrent;
        private string _dateUpdateCurrent;
        private string _versionNew;
        private string _dateUpdateNew;
        /// <summary>
        /// When true, OnDownload and OnDownloadInstallerOnly return without doing anything, and
        /// OnDialogOpened shows a contact-staff label instead of the download label.
        /// </summary>
        private bool _isStandaloanMode;
        private string _specificVersionNumber;
        private string _specificVersionOTP;
        private bool _isSpecificVersionDialogOpen;
        /// <summary>
        /// One-time code created by OnOpenDownloadSpecificVersionDialog; OnDownloadSpecificVersion
        /// compares the trimmed user entry against it as an exact string.
        /// </summary>
        private string _generatedOTP;
        private string _otpErrorMessage;
        private bool _enableNotificationForAppNewVersion;
        /// <summary>
        /// One cryptographic generator shared by all instances, used only by NextOtp.
        /// </summary>
        private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public bool isLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public bool isError
        {
            get => _isError;
            set => SetProperty(ref _isError, value);
        }

        public bool isStartDownload
        {
            get => _isStartDownload;
            set => SetProperty(ref _isStartDownload, value);
        }

        public bool isStartVCDownload
        {
            get => _isStartVCDownload;
            set => SetProperty(ref _isStartVCDownload, value);
        }

        public int ProgressValue
        {
            get => _prograssValue;
            set => SetProperty(ref _prograssValue, value);
        }

        public int VCProgressValue
        {
            get => _vcPrograssValue;
            set => SetProperty(ref _vcPrograssValue, value);
        }

        public string StateDownload
        {
            get => _stateDownload;
            set => SetProperty(ref _stateDownload, value);
        }

        public string VersionCurrent
        {
            get => _versionCurrent;
            set => SetProperty(ref _versionCurrent, value);
        }

        public string DateUpdateCurrent
        {
            get => _dateUpdateCurrent;
            set => SetProperty(ref _dateUpdateCurrent, value);
        }

        public string VersionNew
        {
            get => _versionNew;
            set => SetProperty(ref _versionNew, value);
        }
        public string DateUpdateNew
        {
            get => _dateUpdateNew;
            set => SetProperty(ref _dateUpdateNew, value);
        }

        public bool isStandaloanMode
        {
            get => _isStandaloanMode;
            set => SetProperty(ref _isStandaloanMode, value);
        }

        public string SpecificVersionNumber
        {
            get => _specificVersionNumber;
            set => SetProperty(ref _specificVersionNumber, value);
        }

        public string SpecificVersionOTP
        {
            get => _specificVersionOTP;
            set => SetProperty(ref _specificVersionOTP, value);
        }

        public bool IsSpecificVersionDialogOpen
        {
            get => _isSpecificVersionDialogOpen;
            set => SetProperty(ref _isSpecificVersionDialogOpen, value);
        }

        public string GeneratedOTP
        {
            get => _generatedOTP;
            set => SetProperty(ref _generatedOTP, value);
        }

        public string OTPErrorMessage
        {
            get => _otpErrorMessage;
            set => SetProperty(ref _otpErrorMessage, value);
        }

        public bool EnableNotificationForAppNewVersion
        {
            get => _enableNotificationForAppNewVersion;
            set => SetProperty(ref _enableNotificationForAppNewVersion, value);
        }

        private DelegateCommand? _cancelCommand;
        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

        /// <summary>
        /// Minimum gap in milliseconds between the options popup closing and a new open request
        /// being honoured.
        /// </summary>
        private const int DOWNLOAD_OPTIONS_REOPEN_GUARD_MS = 250;
        private bool _isDownloadOptionsOpen;
        /// <summary>
        /// Starts at DateTime.MinValue so the gap check in OnOpenDownloadOptions never blocks the
        /// first open.
        /// </summary>
        private DateTime _downloadOptionsClosedAt = DateTime.MinValue;

        public bool IsDownloadOptionsOpen
        {
            get => _isDownloadOptionsOpen;
            set
            {
                // SetProperty returns true only on a real change, so the close time is stamped
                // just when the popup goes from open to closed, not when false is assigned again.
                if (SetProperty(ref _isDownloadOptionsOpen, value) && !value)
                {
                    _downloadOptionsClosedAt = DateTime.UtcNow;
                }
            }
        }

        private DelegateCommand? _downloadCommand;
        public DelegateCommand DownloadCommand => _downloadCommand ?? (_downloadCommand = new DelegateCommand(OnOpenDownloadOptions));

        private DelegateCommand? _downloadAndInstallCommand;
        public DelegateCommand DownloadAndInstallCommand => _downloadAndInstallCommand ?? (_downloadAndInstallCommand = new DelegateCommand(OnDownloadAndInstall));

        private DelegateCommand? _downloadInstallerOnlyCommand;
        public DelegateCommand DownloadInstallerOnlyCommand => _downloadInstallerOnlyCommand ?? (_downloadInstallerOnlyCommand = new DelegateCommand(OnDownloadInstallerOnly));

        private DelegateCommand? _VCDownloadCommand;
        public DelegateCommand VCDownloadCommand => _VCDownloadCommand ?? (_VCDownloadCommand = new DelegateCommand(OnVCDownload));

        private DelegateCommand? _openNewReleaseNoteCommand;
        public DelegateCommand OpenNewReleaseNoteCommand => _openNewReleaseNoteCommand ?? (_openNewReleaseNoteCommand = new DelegateCommand(OnOpenNewReleaseNote));

        private DelegateCommand? _checkVersionUpdateCommand;
        /// <summary>
        /// Re-running the check reuses loadData, which clears isError first, so a retry after a
        /// failure hides the error state.
        /// </summary>
        public DelegateCommand CheckVersionUpdateCommand => _checkVersionUpdateCommand ?? (_checkVersionUpdateCommand = new DelegateCommand(loadData));

        private DelegateCommand? _openDownloadSpecificVersionDialogCommand;
        public DelegateCommand OpenDownloadSpecificVersionDialogCommand => _openDownloadSpecificVersionDialogCommand ?? (_openDownloadSpecificVersionDialogCommand = new DelegateCommand(OnOpenDownloadSpecificVersionDialog));

        private DelegateCommand? _downloadSpecificVersionCommand;
        public DelegateCommand DownloadSpecificVersionCommand => _downloadSpecificVersionCommand ?? (_downloadSpecificVersionCommand = new DelegateCommand(OnDownloadSpecificVersion));

        private DelegateCommand? _closeSpecificVersionDialogCommand;
        public DelegateCommand CloseSpecificVersionDialogCommand => _closeSpecificVersionDialogCommand ?? (_closeSpecificVersionDialogCommand = new DelegateCommand(OnCloseSpecificVersionDialog));

        private DelegateCommand? _toggleNotificationForAppNewVersionCommand;
        public DelegateCommand ToggleNotificationForAppNewVersionCommand => _toggleNotificationForAppNewVersionCommand ?? (_toggleNotificationForAppNewVersionCommand = new DelegateCommand(OnToggleNotificationForAppNewVersion));


        private string _title = "ตรวจสอบการอัปเดต";
        /// <summary>
        /// Set by OnDownload and read again by ShowConfirmDialog to rebuild the installer path, so
        /// it must not change between a download starting and its install confirmation.
        /// </summary>
        public string FinalVersion { get; set; }
        private readonly IShopsRepository _repository;
        private string _releaseNote;

        /// <summary>
        /// Only copies the current version and its date; the newest version is fetched later by
        /// loadData, called from OnDialogOpened.
        /// </summary>
        public CheckVersionUpdateViewModel(IShopsRepository repository, IEventAggregator ea)
        {
            _ea = ea;
            _repository = repository;
            VersionCurrent = Utility.Instance.Version;

            // Placeholder until loadData replaces it; it stays at this value if the repository
            // returns no entries.
            VersionNew = "0";
            // Convert DateUpdateVersion to Thai long date format
            if (DateTime.TryParseExact(Utility.Instance.DateUpdateVersion, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate))
            {
                // The th-TH culture formats with the Thai Buddhist calendar by default, so the
                // year shown is the Gregorian year plus 543 (2024 becomes 2567) and the month name
                // is in Thai.
                DateUpdateCurrent = parsedDate.ToString("dd MMMM yyyy", new CultureInfo("th-TH"));
            }
            else if (DateTime.TryParse(Utility.Instance.DateUpdateVersion, out parsedDate))
            {
                // Fallback for strings that are not in day/month/year form; this parse uses the
                // current culture, so the accepted formats depend on the machine settings.
                DateUpdateCurrent = parsedDate.ToString("dd MMMM yyyy", new CultureInfo("th-TH"));
            }
            else
            {
                // Keep original value if parsing fails
                DateUpdateCurrent = Utility.Instance.DateUpdateVersion;
            }
        }
        
        void ShopLoading()
        {
            isLoading = true;

        }
        void HideLoading()
        {
            isLoading = false;
        }
        public string ReleaseNote
        {
            get => _releaseNote;
            set => SetProperty(ref _releaseNote, value);
        }
        /// <summary>
        /// async void, so callers start it and do not wait. Any exception, including one from the
        /// repository or from reading the title, ends in the catch that sets isError and hides the
        /// loader.
        /// </summary>
        private async void loadData()
        {
            try
            {
                isError = false;
                ShopLoading();

                // Passes the current Status as the second argument; Status is filled from the
                // dialog parameters before OnDialogOpened calls this method.
                var model = await _repository.LoadVersionProgramAsync(null, Status);

                if (model != null)
                {
                    if (model.data?.Count > 0)
                    {

                        // Drops the first 15 characters of the first entry's title and keeps the
                        // rest; a 21-character title yields a 6-character version. A title shorter
                        // than 15 characters makes Substring throw, which lands in the catch and
                        // shows the error state.
                        VersionNew = model.data[0].title.Substring(15, model.data[0].title.Length - 15);
                        DateUpdateNew = model.data[0].timestamp;
                        ReleaseNote = model.data[0].content;
                    }

                }

                ApplyDebugNewVersionSimulation();
                // The loader is hidden on both paths, so a failed load never leaves the spinner
                // running.
                HideLoading();
            }
            catch (Exception)
            {
                isError = true;
                HideLoading();
            }
        }

        /// <summary>
        /// Version used by the installer-only path and by the plain download: the current version
        /// while _isSimulatedNewVersion is set, otherwise the newest version from loadData.
        /// </summary>
        private string DownloadVersion => _isSimulatedNewVersion ? VersionCurrent : VersionNew;

        private bool _isSimulatedNewVersion;

        private void ApplyDebugNewVersionSimulation()
        {
        }

        private string _status;

        /// <summary>
        /// Draws four random bytes as an unsigned integer and maps it into [minValue, maxValue) by
        /// remainder. With (10, 100) the span is 90, so a draw of 200 gives 10 + 200 % 90 = 30. The
        /// result is always two digits here.
        /// </summary>
        private static int NextOtp(int minValue, int maxValue)
        {
            var bytes = new byte[4];
            _random.GetBytes(bytes);
            return minValue + (int)(BitConverter.ToUInt32(bytes, 0) % (uint)(maxValue - minValue));
        }

        /// <summary>
        /// Opens the fixed release-notes page in the default browser and records the action in App
        /// Center Analytics.
        /// </summary>
        private void OnOpenNewReleaseNote()
        {
            Utility.OpenUrl("https://www.updates.example/release/native/list");
            SendTrackAnlytics("NewReleaseNote");
        }

        /// <summary>
        /// Each opening clears the earlier entries and error, then creates a fresh code, so a code
        /// from an earlier opening no longer matches.
        /// </summary>
        private void OnOpenDownloadSpecificVersionDialog()
        {
            // Reset dialog state
            SpecificVersionNumber = string.Empty;
            SpecificVersionOTP = string.Empty;
            OTPErrorMessage = string.Empty;

            // Generate random 2-digit OTP and send to Telegram
            GeneratedOTP = NextOtp(10, 100).ToString();
            // Used in the notification text and passed as the sender context; falls back to a
            // fixed label when no shop info is loaded.
            var shopInfo = Utility.Instance.ShopInfo ?? "Unknown Shop";
            var otpMessage = StringExtenstions.Translate("OTPRequestTitle") + "\n\n" +
                             string.Format(StringExtenstions.Translate("OTPShop"), shopInfo) + "\n" +
                             string.Format(StringExtenstions.Translate("OTPCode"), GeneratedOTP) + "\n" +
                             string.Format(StringExtenstions.Translate("OTPTime"), DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")) + "\n" +
                             string.Format(StringExtenstions.Translate("OTPCurrentVersion"), VersionCurrent);

            // Send OTP to Telegram channel
            Utility.Instance.NotifyTelegramCodeMobiles(otpMessage, TelegramChannel.OTP, shopInfo);
            // Only the fact that a code was sent is logged; the code itself stays out of the log.
            Serilog.Log.Information("OTP generated and sent via Telegram");

            // Show dialog
            IsSpecificVersionDialogOpen = true;
        }

        /// <summary>
        /// Checks in a fixed order: version number present, code present, code matches. The first
        /// failure sets OTPErrorMessage, which the dialog shows, and returns with the dialog still
        /// open.
        /// </summary>
        private void OnDownloadSpecificVersion()
        {
            OTPErrorMessage = string.Empty;

            // Validate version number
            if (string.IsNullOrWhiteSpace(SpecificVersionNumber))
            {
                OTPErrorMessage = StringExtenstions.Translate("VersionNumberRequired");
                return;
            }

            // Validate OTP
            if (string.IsNullOrWhiteSpace(SpecificVersionOTP))
            {
                OTPErrorMessage = StringExtenstions.Translate("OTPRequired");
                return;
            }

            // Check if OTP matches
            if (SpecificVersionOTP.Trim() != GeneratedOTP)
            {
                // A wrong entry keeps the same GeneratedOTP, so the user can retry with the code
                // already sent until the dialog is reopened.
                OTPErrorMessage = StringExtenstions.Translate("InvalidOTP");
                Serilog.Log.Warning("Invalid OTP entered.");
                return;
            }

            Serilog.Log.Information("OTP verified successfully. Downloading version: " + SpecificVersionNumber);

            // Close dialog and start download
            OnDownload(SpecificVersionNumber);
            // OnDownload is async void and runs until its first await, the HEAD check, so by this
            // line the check has started and isStartDownload is already true.
            IsSpecificVersionDialogOpen = false;
            Serilog.Log.Information("Download specific version requested: Version=" + SpecificVersionNumber);
        }

        private void OnCloseSpecificVersionDialog()
        {
            IsSpecificVersionDialogOpen = false;
        }

        /// <summary>
        /// Builds the installer address from a fixed prefix, the version and ".exe"; version
        /// "1.2.3" ends the address in "1.2.3.exe". The version is inserted unescaped, so it has to
        /// be valid in a URI or the Uri constructor throws.
        /// </summary>
        private static Uri GetInstallerUri(string version)
        {
            return new Uri(string.Format("{0}{1}.exe", "https://updates.example/OBLAREX-Setup-v", version));
        }

        /// <summary>
        /// Opens the popup that offers download-and-install or installer-only. It does nothing in
        /// standalone mode, while a download is running, or within the guard window after the popup
        /// closed.
        /// </summary>
        private void OnOpenDownloadOptions()
        {
            if (isStandaloanMode || isStartDownload)
            {
                return;
            }

            // Example: popup closed at t=0 ms, a click at t=100 ms is ignored, a click at t=300 ms
            // opens it again.
            if ((DateTime.UtcNow - _downloadOptionsClosedAt).TotalMilliseconds < DOWNLOAD_OPTIONS_REOPEN_GUARD_MS)
            {
                return;
            }

            IsDownloadOptionsOpen = true;
        }

        /// <summary>
        /// The popup is closed first, which also stamps its close time, before the download starts.
        /// </summary>
        private void OnDownloadAndInstall()
        {
            IsDownloadOptionsOpen = false;
            OnDownload();
        }

        /// <summary>
        /// Instead of saving the file itself, confirms with the user, checks that the installer
        /// exists and then hands its address to the browser.
        /// </summary>
        private void OnDownloadInstallerOnly()
        {
            IsDownloadOptionsOpen = false;

            if (isStandaloanMode)
            {
                return;
            }

            // The version is captured before the dialog opens, so the confirmed download uses the
            // version the message showed.
            var version = DownloadVersion;

            var message = string.Format(StringExtenstions.Translate("DownloadInstallerOnlyMessage"), version);
            // The lambda is async and runs after the user answers; a cancel or a closed dialog
            // passes false and nothing else happens.
            ShowConfirmDialog(StringExtenstions.Translate("DownloadInstallerOnlyTitle"), message, StringExtenstions.Translate("OK"), async (result) =>
            {
                if (!result)
                {
                    return;
                }

                // Shows the checking state during the HEAD request and blocks the options popup
                // from reopening.
                isStartDownload = true;
                StateDownload = StringExtenstions.Translate("Checking");

                var requestUri = GetInstallerUri(version);
                var fileExists = await CheckInstallerExistsAsync(requestUri, version);

                // The busy state is reset whether or not the file exists; on failure
                // CheckInstallerExistsAsync has already shown its own message.
                isStartDownload = false;
                StateDownload = StringExtenstions.Translate("Download");

                if (!fileExists)
                {
                    return;
                }

                Serilog.Log.Information(string.Format("Open installer URL in browser: {0}", requestUri));
                // Opens the installer address in the default browser, which then handles the
                // download itself.
                Utility.OpenUrl(requestUri.ToString());
                SendTrackAnlytics("DownloadInstallerOnly");
            });
        }

        /// <summary>
        /// Returns true only when a HEAD request answers 200 with content type exactly
        /// "application/octet-stream". Every false result first shows a not-found popup that names
        /// the version. Exceptions other than WebException reach the caller.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckInstallerExistsAsync(Uri uri, string version)
        {
            try
            {
                // HEAD fetches only headers, so existence is checked without transferring the
                // installer.
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "HEAD";
                // Timeout is in milliseconds: 10 seconds before the request fails with a
                // WebException.
                request.Timeout = 10000;

                // GetResponse blocks, so it runs on a thread-pool thread to keep the UI thread
                // responsive; the using disposes the response once the headers are checked.
                using (var response = (HttpWebResponse)await System.Threading.Tasks.Task.Run(() => request.GetResponse()))
                {
                    // The content-type comparison is exact and case-sensitive, so a type with
                    // extra parameters such as a charset counts as missing.
                    if (response.StatusCode != HttpStatusCode.OK ||
                        !response.ContentType.Equals("application/octet-stream"))
                    {
                        ShowConfirmDialog(StringExtenstions.Translate("FileNotFound"), string.Format(StringExtenstions.Translate("FileVersionNotFoundOnServer"), version), StringExtenstions.Translate("OK"), (result) => { });
                        return false;
                    }
                }
                return true;
            }
            catch (WebException ex)
            {
                // GetResponse throws WebException for HTTP error codes such as 404 as well as for
                // timeouts and network failures, so all of these end here with the
                // connection-error message.
                Serilog.Log.Error("File not found or network error: " + ex.Message);
                ShowConfirmDialog(StringExtenstions.Translate("FileNotFound"), string.Format(StringExtenstions.Translate("FileVersionNotFoundOrConnectionError"), version), StringExtenstions.Translate("OK"), (result) => { });
                return false;
            }
        }

        /// <summary>
        /// With an empty argument it downloads DownloadVersion; OnDownloadSpecificVersion passes
        /// the version the user typed. The file is saved to Documents, and completion goes through
        /// WebClient_DownloadFileCompleted to the install prompt.
        /// </summary>
        private async void OnDownload(string specificVersionNumber = "")
        {
            if (isStandaloanMode)
            {
                return;
            }

            // A blank or whitespace-only argument counts as none, so the default version is used.
            FinalVersion = !string.IsNullOrWhiteSpace(specificVersionNumber) ? specificVersionNumber : DownloadVersion;
            var url = GetInstallerUri(FinalVersion);

            // Set before the await so the options popup cannot reopen while the check runs.
            isStartDownload = true;
            StateDownload = StringExtenstions.Translate("Checking");

            // When the file is missing, the busy state and label are restored here because no
            // completion handler will run.
            var fileExists = await CheckInstallerExistsAsync(url, FinalVersion);
            if (!fileExists)
            {
                isStartDownload = false;
                StateDownload = StringExtenstions.Translate("Download");
                return;
            }

            using (WebClient webClient = new WebClient())
            {
                // Personal maps to the user's Documents folder on Windows; the empty-string
                // fallback would make the file name relative to the working directory.
                string documentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) ?? "";
                // The file name has to match the one ShowConfirmDialog rebuilds from FinalVersion,
                // or the install step points at a file that does not exist.
                string filePath = Path.Combine(documentPath, "OBLAREX-Setup-v" + FinalVersion + ".exe");
                StateDownload = StringExtenstions.Translate("Downloading");
                webClient.DownloadProgressChanged += WebClient_DownloadProgressChanged;
                webClient.DownloadFileCompleted += WebClient_DownloadFileCompleted;
                // Returns at once; the progress and completion handlers report back on the thread
                // that started the download.
                webClient.DownloadFileAsync(url, filePath);

            }
        }

        /// <summary>
        /// ProgressPercentage runs from 0 to 100 and drives the main progress bar.
        /// </summary>
        private void WebClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            ProgressValue = e.ProgressPercentage;
        }
        /// <summary>
        /// Resets the busy flag, the progress and the label on every outcome before deciding
        /// whether to offer the install.
        /// </summary>
        private void WebClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            isStartDownload = false;
            ProgressValue = 0;
            StateDownload = StringExtenstions.Translate("Download");
            // A cancelled or failed download only logs the reason and offers no install, since the
            // file may be partial or missing.
            if (e.Cancelled || e.Error != null)
            {
                Serilog.Log.Error("Installer download did not complete: " + (e.Error?.Message ?? "cancelled"));
                return;
            }
            // The parameterless overload asks whether to close the app and run the just-downloaded
            // installer.
            ShowConfirmDialog();
        }

        /// <summary>
        /// Downloads the 64-bit Visual C++ redistributable to Documents with its own progress bar
        /// and flag, independent of the installer download state, and shows the file in Explorer
        /// when done.
        /// </summary>
        private void OnVCDownload()
        {
            using (WebClient webClient = new WebClient())
            {
                var url = new Uri("https://aka.ms/vs/17/release/vc_redist.x64.exe");
                string documentPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) ?? "";
                // Uses a fixed file name, so a later download overwrites an earlier one.
                string filePath = Path.Combine(documentPath, "vc_redist.x64.exe");
                isStartVCDownload = true;
                webClient.DownloadProgressChanged += WebClient_VCDownloadProgressChanged;
                webClient.DownloadFileCompleted += WebClient_VCDownloadFileCompleted;
                webClient.DownloadFileAsync(url, filePath);

            }
        }

        private void WebClient_VCDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            VCProgressValue = e.ProgressPercentage;
        }
        /// <summary>
        /// Like the installer handler, it resets the VC progress state first and on error or cancel
        /// only logs.
        /// </summary>
        private void WebClient_VCDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            isStartVCDownload = false;
            VCProgressValue = 0;
            if (e.Cancelled || e.Error != null)
            {
                Serilog.Log.Error("VC++ download did not complete: " + (e.Error?.Message ?? "cancelled"));
                return;
            }
            // The "/select," argument makes Explorer open the folder with the downloaded file
            // highlighted.
            var pathSetup = @"/select, " + "\"" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\vc_redist.x64.exe";
            Process.Start("explorer.exe", pathSetup);
        }
        /// <summary>
        /// Runs only after a completed download; a yes answer writes and starts the update script,
        /// then shuts the app down so the installer can replace its files.
        /// </summary>
        private void ShowConfirmDialog()
        {
            ShowConfirmDialog(StringExtenstions.Translate("InstallNewVersion"), StringExtenstions.Translate("ConfirmCloseToInstall"), StringExtenstions.Translate("Confirm"), (result) =>
            {
                if (result)
                {
                    try
                    {
                        // Define the path to the OBLAREX setup executable which was just downloaded
                        // Note: OnDownload saves it with filename "OBLAREX-Setup-v" + FinalVersion
                        string installerPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + "OBLAREX-Setup-v" + FinalVersion + ".exe";
                        
                        // The script waits two seconds before acting, which gives the Shutdown
                        // call below time to start closing the app.
                        CreateAndRunBatchFile(installerPath);
                        
                        // Reached only when the script was written and started; if
                        // CreateAndRunBatchFile throws, the app keeps running and the catch below
                        // shows the file instead.
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        // Fallback when the script cannot be written or started: the app stays
                        // open and Explorer highlights the downloaded installer so the user can
                        // run it by hand.
                        Serilog.Log.Error("Error creating batch file: " + ex.Message);
                        // Fallback to just opening the explorer
                        var pathSetup = @"/select, " + "\"" + Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" + string.Format("{0}{1}", "OBLAREX-Setup-v", FinalVersion)+".exe\"";
                        Process.Start("explorer.exe", pathSetup);
                    }
                }
            });
        }

        /// <summary>
        /// Writes a script that waits, force-kills the app's process trees and the browser
        /// subprocesses by image name, starts the installer and deletes itself, then runs it
        /// without a window. Failures are logged and rethrown so the caller can fall back.
        /// </summary>
        private void CreateAndRunBatchFile(string installerPath)
        {
            try
            {
                // The script uses a fixed name in the temp folder, so each run overwrites the one
                // before.
                string batPath = Path.Combine(Path.GetTempPath(), "oblarex_update_temp.bat");
                
                // Create a batch script that:
                // 1. Waits a tiny bit for main process to finish releasing files/locks
                // 2. Forces kill OBLAREX.exe and CefSharp.BrowserSubprocess.exe
                // 3. Starts the installer
                // 4. Deletes itself
                string batContent = $@"@echo off
REM Wait for 2 seconds to ensure main process starts closing
timeout /t 2 /nobreak >nul

REM Force kill OBLAREX.exe and CefSharp processes
taskkill /F /T /IM OBLAREX.exe >nul 2>&1
taskkill /F /T /IM CefSharp.BrowserSubprocess.exe >nul 2>&1

REM Wait a bit to ensure processes are terminated
timeout /t 1 /nobreak >nul

REM Start installer
start """" ""{installerPath}""

REM Delete this batch file
(goto) 2>nul & del ""%~f0""
";
                // The installer path sits inside doubled quotes within the verbatim string, so the
                // script sees it quoted and paths with spaces still work.
                File.WriteAllText(batPath, batContent);

                // Run bat file hidden
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = batPath,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // UseShellExecute false with CreateNoWindow keeps the console window hidden; the
                // script keeps running after the app process exits.
                Process.Start(psi);
                Serilog.Log.Information("Batch file created and executed: " + batPath);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Failed to create/run batch file: " + ex.Message);
                // Rethrowing lets ShowConfirmDialog skip the shutdown and open Explorer instead.
                throw;
            }
        }
        /// <summary>
        /// Shows a yes/no confirm view on the confirm host and passes the answer to callback. The
        /// callback gets true only when the dialog closes with boolean true; a closed dialog or any
        /// other value gives false. If showing the dialog throws, the exception is swallowed and
        /// the callback never runs.
        /// </summary>
        private async void ShowConfirmDialog(string title, string content, string confirmText, Action<bool> callback)
        {
            try
            {
                var confirmDialog = new CustomConfirmDialogView
                {
                    DataContext = new CustomConfirmDialogViewModel
                    {
                        HeaderText = title,
                        ContentText = content,
                        YesTextButton = confirmText,
                        NoTextButton = StringExtenstions.Translate("Cancel"),
                        isSwicthPositionBtn = true
                    }
                };
                // Completes only when the dialog closes, so callers continue inside their callback
                // rather than after this call.
                var result = await DialogHost.Show(confirmDialog, CONFIRM_DIALOG_HOST);
                // The pattern match turns a null or non-bool result into false.
                callback(result is bool b && b);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Flips the setting in the view first, then stores it in the extra settings of the shared
        /// settings row through SQLiteHelper. If saving fails the error is only logged and the
        /// property keeps its flipped value.
        /// </summary>
        private async void OnToggleNotificationForAppNewVersion()
        {
            try
            {
                EnableNotificationForAppNewVersion = !EnableNotificationForAppNewVersion;
                var solveNorettings = Utility.Instance.SolveNorettings;
                var extraSettings = solveNorettings.ExtraSettingsObj;
                extraSettings.enableNotificationForAppNewVersion = EnableNotificationForAppNewVersion;
                // The modified settings object is assigned back through ExtraSettingsObj before
                // the row is updated.
                solveNorettings.ExtraSettingsObj = extraSettings;
                await SQLiteHelper.Instance.Update(solveNorettings);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Error saving enableNotificationForAppNewVersion: " + ex.Message);
            }
        }
        /// <summary>
        /// Raises RequestClose with Cancel, which the Prism dialog service uses to close this
        /// dialog.
        /// </summary>
        void OnCancel()
        {
            
            RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
        }
        /// <summary>
        /// Sends one App Center Analytics event named for this view, with the action in the
        /// "EventAction" property.
        /// </summary>
        static void SendTrackAnlytics(string eventAction)
        {
            Analytics.TrackEvent("CheckVersionUpdateView", new Dictionary<string, string>
            { { "EventAction", eventAction } });
        }
        static void SendTrackNavigateAnlytics()
        {
            Analytics.TrackEvent("CheckVersionUpdateView", new Dictionary<string, string>
            { { "EventAction", "Navigate" } });
        }

        /// <summary>
        /// Always true, so the dialog service never blocks closing.
        /// </summary>
        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }
        
        /// <summary>
        /// Passed to the repository by loadData; set only from the "status" dialog parameter.
        /// </summary>
        public string Status
        {
            get => _status;
            set { SetProperty(ref _status, value); }
        }

        /// <summary>
        /// Entry point from the Prism dialog service. It takes parameters and settings, sets the
        /// title and labels, and starts the version check, which runs in the background because
        /// loadData is async void.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Serilog.Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            // A missing or blank "status" parameter leaves any earlier Status in place.
            var getStatus = parameters.GetValue<string>("status");
            if (!string.IsNullOrWhiteSpace(getStatus))
            {
                Status = getStatus;
            }

            Title = String.Format(StringExtenstions.Translate("CheckVersionUpdateTitle"), Utility.Instance.Version);
            // Standalone mode swaps the download label for a contact-staff label; the download
            // commands also do nothing in this mode.
            StateDownload = isStandaloanMode ? StringExtenstions.Translate("ContactStaff") : StringExtenstions.Translate("Download");
            // Assumes the shared settings and their extra settings object are loaded; a null here
            // throws out of OnDialogOpened before loadData is called.
            EnableNotificationForAppNewVersion = Utility.Instance.SolveNorettings.ExtraSettingsObj.enableNotificationForAppNewVersion;
            // Not awaited, so the navigation event below is sent while the version check is still
            // running.
            loadData();

            SendTrackNavigateAnlytics();
        }

       

    }
}
