/*
 * Backs the About dialog. On construction it gathers the program version, the database name, a
 * session code and a localized update date from Utility.Instance, and it reads the saved
 * software-rendering flag. The UseSoftwareRendering setter writes a changed value to
 * Settings.Default and then offers a restart through ConfirmRestart. That restart starts a new
 * process of the current executable before shutting the application down. Commands open two fixed
 * web pages and the per-user configuration folder, creating that folder first if needed. The Prism
 * dialog hooks only log the opening and always allow closing.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Services.Dialogs;
using Serilog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using solbeto.Extensions;
using solbeto.Helper;
using solbeto.Properties;

namespace solbeto.ViewModels
{
    public class AboutViewModel : BindableBase, IDialogAware
    {
        #region [Properties]

        /// <summary>
        /// Translate can return null, so the fallback keeps Title an empty string rather than null
        /// for binding.
        /// </summary>
        private string _title = "TitleAboutProgram".Translate() ?? "";

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private string _version;

        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        private string _dateUpdateVersion;

        public string DateUpdateVersion
        {
            get => _dateUpdateVersion;
            set => SetProperty(ref _dateUpdateVersion, value);
        }

        private bool _isStandalone;

        public bool isStandalone
        {
            get => _isStandalone;
            set => SetProperty(ref _isStandalone, value);
        }

        private DateTime _maExpireDate;

        public DateTime MAExpireDate
        {
            get => _maExpireDate;
            set => SetProperty(ref _maExpireDate, value);
        }

        private string _configurationFolderPath;

        public string ConfigurationFolderPath
        {
            get => _configurationFolderPath;
            set => SetProperty(ref _configurationFolderPath, value);
        }

        private string _dbName;

        public string DbName
        {
            get => _dbName;
            set => SetProperty(ref _dbName, value);
        }

        private string _sessionCode;

        public string SessionCode
        {
            get => _sessionCode;
            set => SetProperty(ref _sessionCode, value);
        }

        private bool _useSoftwareRendering;

        public bool UseSoftwareRendering
        {
            get => _useSoftwareRendering;
            set
            {
                // SetProperty returns false when the new value equals the stored one, so assigning
                // the same value again neither saves settings nor prompts for a restart.
                if (SetProperty(ref _useSoftwareRendering, value))
                {
                    // The flag is saved before the prompt, so choosing to restart later still
                    // keeps the new value for the next launch.
                    Settings.Default.UseSoftwareRendering = value;
                    Settings.Default.Save();

                    ConfirmRestart();
                }
            }
        }

        private DelegateCommand _goToWebOBLAREXCommand;

        public DelegateCommand GoToWebOBLAREXCommand =>
            _goToWebOBLAREXCommand ?? (_goToWebOBLAREXCommand = new DelegateCommand(OnGoToWebOBLAREX));

        private DelegateCommand _goToFacebookOBLAREXCommand;

        public DelegateCommand GoToFacebookOBLAREXCommand =>
            _goToFacebookOBLAREXCommand ?? (_goToFacebookOBLAREXCommand = new DelegateCommand(OnGoToFacebookOBLAREX));

        private DelegateCommand _openConfigurationFolderCommand;

        public DelegateCommand OpenConfigurationFolderCommand =>
            _openConfigurationFolderCommand ?? (_openConfigurationFolderCommand = new DelegateCommand(OnOpenConfigurationFolder));

        #endregion [Properties]

        #region [Constructors]

        public AboutViewModel()
        {
            // Points under the per-user local application data folder; the folder may not exist
            // yet, and OnOpenConfigurationFolder creates it when asked to open it.
            ConfigurationFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OBLAREX");

            Version = Utility.Instance.Version;

            // DbName falls back to an empty string when SolveNorettings is null.
            DbName = Utility.Instance.SolveNorettings == null ? string.Empty : Utility.Instance.SolveNorettings.DBName;
            SessionCode = Utility.Instance.GetSessionCode();
            // The update date is tried first in the exact dd/MM/yyyy form with invariant culture,
            // then with the current culture's general parsing, and if both fail the raw text is
            // shown unchanged. Parsed dates are formatted with th-TH, whose default calendar is
            // the Thai Buddhist one, so the month name is in Thai and the shown year is the
            // Gregorian year plus 543.
            if (DateTime.TryParseExact(Utility.Instance.DateUpdateVersion, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                DateUpdateVersion = parsed.ToString("dd MMMM yyyy", new CultureInfo("th-TH"));
            }
            else if (DateTime.TryParse(Utility.Instance.DateUpdateVersion, out var parsed2))
            {
                DateUpdateVersion = parsed2.ToString("dd MMMM yyyy", new CultureInfo("th-TH"));
            }
            else
            {
                DateUpdateVersion = Utility.Instance.DateUpdateVersion;
            }

            // Assigned to the field rather than the property, so loading the stored value does not
            // run the setter's save and restart prompt.
            _useSoftwareRendering = Settings.Default.UseSoftwareRendering;
        }

        #endregion [Constructors]

        /// <summary>
        /// Asks the user, in the RootDialogHost dialog host, whether to restart now. On confirm it
        /// launches a fresh copy of the current executable and then shuts this application down; if
        /// the launch throws, the error is logged and shutdown still happens. Declining leaves the
        /// application running and the new setting waiting for the next start.
        /// </summary>
        private void ConfirmRestart()
        {
            Utility.Instance.ShowConfirmDialog(
                header: "การตั้งค่านี้จะมีผลเมื่อเปิดโปรแกรมใหม่",
                content: "ต้องการรีสตาร์ทตอนนี้เลยหรือไม่?",
                yesButton: "รีสตาร์ท",
                noButton: "ภายหลัง",
                identifier: "RootDialogHost",
                callback: confirmed =>
                {
                    if (confirmed)
                    {
                        try
                        {
                            var exePath = Process.GetCurrentProcess().MainModule.FileName;
                            Process.Start(exePath);
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "ConfirmRestart() catch => " + ex.Message + "\n");
                        }

                        Application.Current.Shutdown();
                    }
                }
            );
        }

        #region [Functions]

        private void OnGoToFacebookOBLAREX()
        {
            Utility.OpenUrl("https://www.facebook.com/exampleshop");
        }

        private void OnGoToWebOBLAREX()
        {
            Utility.OpenUrl("https://www.shop.example");
        }

        private void OnOpenConfigurationFolder()
        {
            // Creating the folder first keeps the shell from failing on a missing path; any
            // failure in this block is only logged.
            try
            {
                if (!Directory.Exists(ConfigurationFolderPath))
                {
                    Directory.CreateDirectory(ConfigurationFolderPath);
                }

                // UseShellExecute lets the shell open the folder path in the file browser, since a
                // directory cannot be started as a program.
                var startInfo = new ProcessStartInfo
                {
                    FileName = ConfigurationFolderPath,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "OpenConfigurationFolder failed");
            }
        }

        #endregion [Functions]

        #region [Navigate Functions]

        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            return true;
        }

        public void OnDialogClosed()
        {
        }

        /// <summary>
        /// Logs the method and type name; the dialog parameters are not read.
        /// </summary>
        public void OnDialogOpened(IDialogParameters parameters)
        {
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");
        }

        #endregion [Navigate Functions]
    }
}
