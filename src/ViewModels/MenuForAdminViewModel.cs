/*
 * Runs an admin dialog that turns a private-connection mode on or off and edits that mode's
 * backend, webview and MQTT endpoints. On open, it reads the flag from the shared SolveNorettings
 * object and the endpoints from Settings.Default. Turning the flag on asks for an address and
 * builds two URLs from it. Test calls the repository's version endpoint against the backend URL.
 * Save checks the fields, writes them to settings, the shared object and SQLite, then closes with
 * OK. The toggle writes the flag straight into the shared object, so Cancel has to put back the
 * value captured at open.
 */
using solbeto.Extensions;
using solbeto.Model;
using solbeto.Services;
using Serilog;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.AppCenter.Analytics;
using Prism.Commands;
using Prism.Events;
using solbeto.Helper;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;
using solbeto.Properties;
using solbeto.DatabaseServices;

namespace solbeto.ViewModels
{
   public class MenuForAdminViewModel : BindableBase, IDialogAware
   {
      #region Variables

      private readonly IDialogService _dialogService;
      #endregion

      #region Properties
        private string _title= "";
        public string Title
        {
            get { return _title; }
            set { SetProperty(ref _title, value); }
        }

        /// <summary>
        /// Starts false, so the first assignment of isEnablePrivateConnect only sets this to true.
        /// From then on, each assignment can open the address prompt.
        /// </summary>
        private bool _isInitial;

        public bool isInitial
        {
            get { return _isInitial; }
            set { 
                SetProperty(ref _isInitial, value);
            }
        }

        /// <summary>
        /// The flag as it was when the dialog opened. OnCancel writes it back to the shared object,
        /// undoing any toggles.
        /// </summary>
        private bool _storedEnablePrivateConnect;

        private bool _isEnablePrivateConnect;
        /// <summary>
        /// Assigning true after the first assignment opens the address prompt. Assigning false
        /// never prompts, because ShowIPAddressDialog does nothing then. Every assignment
        /// re-evaluates TestCommand, whose CanExecute depends on this flag.
        /// </summary>
        public bool isEnablePrivateConnect
        {
            get { return _isEnablePrivateConnect; }
            set { 
                SetProperty(ref _isEnablePrivateConnect, value);
                if (isInitial)
                {
                    ShowIPAddressDialog(value);
                }
                else
                {
                    isInitial = true;
                }
                TestCommand.RaiseCanExecuteChanged();
            }
        }

        private string _baseURLPrivateConnect;
        public string BaseURLPrivateConnect
        {
            get { return _baseURLPrivateConnect; }
            set { SetProperty(ref _baseURLPrivateConnect, value); }
        }

        private string _mqttURLPrivateConnect;
        public string MQTTURLPrivateConnect
        {
            get { return _mqttURLPrivateConnect; }
            set { SetProperty(ref _mqttURLPrivateConnect, value); }
        }

        private string _baseUrlWebviewPrivateConnect;
        public string BaseUrlWebviewPrivateConnect
        {
            get { return _baseUrlWebviewPrivateConnect; }
            set { SetProperty(ref _baseUrlWebviewPrivateConnect, value); }
        }

        private string _mqttPORTPrivateConnect;
        public string MqttPORTPrivateConnect
        {
            get { return _mqttPORTPrivateConnect; }
            set { SetProperty(ref _mqttPORTPrivateConnect, value); }
        }

        private bool _isUseTlsPrivateConnect;
        public bool isUseTlsPrivateConnect
        {
            get { return _isUseTlsPrivateConnect; }
            set { SetProperty(ref _isUseTlsPrivateConnect, value); }
        }

        private bool _isFrontendURLError;
        public bool isFrontendURLError
        {
            get { return _isFrontendURLError; }
            set { SetProperty(ref _isFrontendURLError, value); }
        }

        private bool _isBackendURLError;
        public bool isBackendURLError
        {
            get { return _isBackendURLError; }
            set { SetProperty(ref _isBackendURLError, value); }
        }

        private bool _isMQTTURLError;
        public bool isMQTTURLError
        {
            get { return _isMQTTURLError; }
            set { SetProperty(ref _isMQTTURLError, value); }
        }

        private SolveNorettings _solveNorettings;
        public SolveNorettings SolveNorettings
        {
            get { return _solveNorettings; }
            set { SetProperty(ref _solveNorettings, value); }
        }
        #endregion

        #region Commands

   

        private DelegateCommand _toggleEnablePrivateConnectCommand;
        public DelegateCommand ToggleEnablePrivateConnectCommand =>
           _toggleEnablePrivateConnectCommand ?? (_toggleEnablePrivateConnectCommand = new DelegateCommand(OnToggleEnablePrivateConnect));

        private DelegateCommand _saveCommand;
      public DelegateCommand SaveCommand =>
         _saveCommand ?? (_saveCommand = new DelegateCommand(OnSave));

      private DelegateCommand _cancelCommand;
      public DelegateCommand CancelCommand =>
         _cancelCommand ?? (_cancelCommand = new DelegateCommand(OnCancel));

      /// <summary>
      /// Test is enabled only while private connect is on.
      /// </summary>
      private DelegateCommand _testCommand;
      public DelegateCommand TestCommand =>
         _testCommand ?? (_testCommand = new DelegateCommand(OnTest, () => { return isEnablePrivateConnect; }));
      #endregion

      private readonly IShopsRepository _repository;

      #region Constructor

      public MenuForAdminViewModel(IDialogService dialogService, IShopsRepository repository)
      {
         _dialogService = dialogService;
         _repository = repository;
      }
      #endregion

      #region Methods

        /// <summary>
        /// On OK with an "IPAddress" value, the address gets an http scheme and fixed ports: 22088
        /// for the webview base and 3001 followed by /api/v1 for the backend. Any other result
        /// leaves both URLs unchanged, and the MQTT URL is never set here.
        /// </summary>
        private void ShowIPAddressDialog(bool value)
        {
            if (value)
            {
                _dialogService.ShowDialogSafe("EnterIPAdressView", new DialogParameters(), r => {
                    if (r.Result == ButtonResult.OK && r.Parameters.ContainsKey("IPAddress"))
                    {
                        var address = r.Parameters.GetValue<string>("IPAddress");
                        BaseUrlWebviewPrivateConnect = "http://" + address + ":22088";
                        BaseURLPrivateConnect = "http://" + address + ":3001/api/v1";
                    }
                });
            }
        }

      /// <summary>
      /// The setter runs first, so turning on may prompt for an address. The result is then copied
      /// into SolveNorettings, which is the same object as Utility.Instance.SolveNorettings, so the
      /// change is visible before Save.
      /// </summary>
      private void OnToggleEnablePrivateConnect()
      {
            isEnablePrivateConnect = !isEnablePrivateConnect;
            SolveNorettings.isEnablePrivateConnect = isEnablePrivateConnect;
        }

      private void OnCancel()
      {
          // Only restores the flag when OnDialogOpened managed to load the shared object.
          if (SolveNorettings != null)
          {
              SolveNorettings.isEnablePrivateConnect = _storedEnablePrivateConnect;
          }
          RequestClose?.Invoke(new DialogResult(ButtonResult.Cancel));
      }

      private async void OnTest()
      {
         try
         {
            // Adds a trailing slash when it is missing, so a URL ending in v1 is tested as v1
            // followed by a slash. An empty or null URL throws here and ends in the failure
            // message.
            var lastDigit = BaseURLPrivateConnect.Substring(BaseURLPrivateConnect.Length - 1);
            var testBaseUrl = lastDigit.Equals("/") ? BaseURLPrivateConnect : BaseURLPrivateConnect + "/";

            var result = await _repository.LoadVersionProgramAsync(testBaseUrl, null);

            // Only a non-null response whose success field equals 1 counts. Only then is the
            // slash-normalized URL written back to the property.
            if (result != null && result.success == 1)
            {
               BaseURLPrivateConnect = testBaseUrl;
               MessageBox.Show("สำเร็จ", "ทดสอบการเชื่อมต่อ");
            }
            else
            {
               MessageBox.Show("ไม่สำเร็จ", "ทดสอบการเชื่อมต่อ");
            }

         }
         catch (Exception)
         {
            MessageBox.Show("ไม่สำเร็จ", "ทดสอบการเชื่อมต่อ");
         }
      }


      private async void OnSave()
      {
         try
         {
            // Clears all three error flags so that only the field failing in this run is marked.
            isBackendURLError = false;
            isFrontendURLError = false;
            isMQTTURLError = false;

            // While private connect is on, fields are checked in the order webview, backend, MQTT.
            // The first blank one sets its error flag and stops the save without closing. When the
            // mode is off, blank fields are not checked.
            if (string.IsNullOrWhiteSpace(BaseUrlWebviewPrivateConnect) && isEnablePrivateConnect)
            {
               isFrontendURLError = true;
               return;
            }

            if (string.IsNullOrWhiteSpace(BaseURLPrivateConnect) && isEnablePrivateConnect)
            {
               isBackendURLError = true;
               return;
            }

            if (string.IsNullOrWhiteSpace(MQTTURLPrivateConnect) && isEnablePrivateConnect)
            {
               isMQTTURLError = true;
               return;
            }

            // Split always returns at least one element, so the check below always passes. For a
            // backend URL ending in /api/v1, element 0 is the scheme, host and port, and the image
            // URL becomes that plus /api/v1/images/. Without /api, the whole URL is used as the
            // domain.
            var result = BaseURLPrivateConnect.Split(new string[] { "/api" }, StringSplitOptions.None);

            if (result.Length > 0)
            {
               var mainDomain = result[0];
               Settings.Default.BaseImageURLPrivateConnect = mainDomain + "/api/v1/images/";
            }

            SolveNorettings.isEnablePrivateConnect = isEnablePrivateConnect;

            // Stores the webview base plus a login template with five format placeholders.
            // OnDialogOpened cuts the stored value at "/auth" to show only the base again, so a
            // base that itself contains "/auth" would come back shortened.
            Settings.Default.BaseUrlWebviewPrivateConnect = BaseUrlWebviewPrivateConnect + "/auth/login?token={0}&device={1}&shop={2}{3}{4}";
            Settings.Default.BaseURLPrivateConnect = BaseURLPrivateConnect;
            Settings.Default.MqttURLPrivateConnect = MQTTURLPrivateConnect;
            // A blank port is saved as 1813.
            Settings.Default.MqttPORTPrivateConnect = !string.IsNullOrWhiteSpace(MqttPORTPrivateConnect)? MqttPORTPrivateConnect:  "1813";
            Settings.Default.isUseTlsPrivateConnect = isUseTlsPrivateConnect;
            Settings.Default.Save();

            // Publishes the edited object as the shared instance before persisting the flag to
            // SQLite.
            Utility.Instance.SolveNorettings = SolveNorettings;

            await SQLiteHelper.Instance.UpdateField("isEnablePrivateConnect", isEnablePrivateConnect, null);

            await Task.Delay(200);
            // Closes with OK only after settings and SQLite have both been written. Any exception
            // above instead shows its message and keeps the dialog open.
            RequestClose?.Invoke(new DialogResult(ButtonResult.OK));
         }catch(Exception e)
         {
            MessageBox.Show(e.Message, "DialogConfirmErrorCommonTitle".Translate());
         }
        }

      /// <summary>
      /// Track Navigation
      /// </summary>
      private static void SendTrackNavigateAnlytics()
      {
         // Sends one App Center event named after this view, with EventAction set to Navigate.
         Analytics.TrackEvent("MenuForAdminView", new Dictionary<string, string>() {
            { "EventAction", "Navigate" }
         });
      }

        #endregion

        #region IDialogAware
        public event Action<IDialogResult> RequestClose;

        public bool CanCloseDialog()
        {
            // Always allows closing, so closing is controlled only through RequestClose from Save
            // and Cancel.
            return true;
        }

        public void OnDialogClosed()
        {
        }

        public void OnDialogOpened(IDialogParameters parameters)
        {
            // Logs the method and type name on every open.
            Log.Information(MethodBase.GetCurrentMethod().Name + " " + GetType().Name + "\n");

            try
         {
            SolveNorettings = Utility.Instance.SolveNorettings;
            // SolveNorettings must be assigned before this line reads from it. This assignment is
            // the first one, so no address prompt appears.
            isEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;
            // Captures the opening value used by OnCancel.
            _storedEnablePrivateConnect = SolveNorettings.isEnablePrivateConnect;
            BaseURLPrivateConnect = Settings.Default.BaseURLPrivateConnect;
            MQTTURLPrivateConnect = Settings.Default.MqttURLPrivateConnect;
            MqttPORTPrivateConnect = Settings.Default.MqttPORTPrivateConnect;
            isUseTlsPrivateConnect = Settings.Default.isUseTlsPrivateConnect;

            var baseUrlWebview = Settings.Default.BaseUrlWebviewPrivateConnect;
            // Removes the login template appended by OnSave, keeping only the text before the
            // first "/auth".
            BaseUrlWebviewPrivateConnect = baseUrlWebview.Split(new string[] { "/auth" }, StringSplitOptions.None)[0];

            //Track Navigate Analytics
            SendTrackNavigateAnlytics();

         }
         catch (Exception e)
         {
            // A failure anywhere in loading, such as the shared SolveNorettings being null, shows
            // the message and leaves any fields not yet set unchanged.
            MessageBox.Show(e.Message, "DialogConfirmErrorCommonTitle".Translate());
         }
      }
      #endregion
   }


}
